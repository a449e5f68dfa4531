/*
 * Writes component-tagged trace lines through a tree of loggers in which only a root, built from a
 * name alone, owns a TraceSource. A child filters each event by its own Level and forwards the
 * already formatted text to its parent. Forwarding repeats up the chain until a root writes the
 * text to its listeners. Each line is prefixed with every named component from the root down, with
 * that component's event count, the calling method and the thread id.
 */
namespace Obvirio.Telvivex.Util {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using Microsoft.VisualBasic.Logging;

	public class Logger : ILogger {
		private readonly Logger parent;
		private readonly string componentName;
		private readonly TraceSource tracer;

		/// <summary>
		/// On a root the setter also moves the TraceSource switch, while on a child it only changes
		/// the filter applied before forwarding.
		/// </summary>
		public SourceLevels Level {
			get { return traceLevel; }
			set {
				traceLevel = value;
				if (tracer != null) {
					tracer.Switch.Level = traceLevel;
				}
			}
		}

		private SourceLevels traceLevel = SourceLevels.All;

		public Logger(Logger parent, string componentName) {
			if (parent == null) {
				throw new ArgumentNullException("parent");
			}
			this.parent = parent;
			this.componentName = componentName;
			this.TraceChain = this.ComputeTraceChain();
		}

		/// <summary>
		/// The switch starts Off, so a root writes nothing until Level is set.
		/// </summary>
		public Logger(string componentName) {
			this.componentName = componentName;
			this.TraceChain = this.ComputeTraceChain();

			this.tracer = new TraceSource(componentName);
			this.tracer.Switch.Level = SourceLevels.Off;
		}

		/// <summary>
		/// Walks parent links up to the root and reverses the list, so the root comes first and
		/// this logger last.
		/// </summary>
		private IList<Logger> ComputeTraceChain() {
			List<Logger> loggers = new List<Logger>();

			Logger log = this;
			while (log != null) {
				loggers.Add(log);
				log = log.parent;
			}

			return loggers.Reverse<Logger>().ToList();
		}

		public IList<Logger> TraceChain { get; private set; }

		public void AddFileTrace(string traceName, string baseFilename) {
			if (this.tracer == null) {
				throw new InvalidOperationException("no tracer for this logger");
			}

			var logTraceListener = new FileLogTraceListener(traceName);
			logTraceListener.BaseFileName = baseFilename;
			logTraceListener.Location = LogFileLocation.TempDirectory;
			logTraceListener.AutoFlush = true;
			logTraceListener.LogFileCreationSchedule = LogFileCreationScheduleOption.Daily;
			this.tracer.Listeners.Add(logTraceListener);
		}

		public void AddTraceListener(TraceListener listener) {
			if (this.tracer == null) {
				throw new InvalidOperationException("no tracer for this logger");
			}
			this.tracer.Listeners.Add(listener);
		}

		/// <summary>
		/// Example: root "Sync" with count 5, child "Folder" with count 2, caller Run on thread 7
		/// and message x give "Sync/5: Folder/2: Run#7: x". Loggers with empty names are left out.
		/// Each count is read before TraceEvent increments it for this message.
		/// </summary>
		public string FormatStructure(string caller, string message) {
			var threadId = Thread.CurrentThread.ManagedThreadId;
			List<string> tracechain = new List<string>();
			foreach (Logger log in this.TraceChain) {
				if (!string.IsNullOrEmpty(log.componentName)) {
					tracechain.Add(string.Format("{0}/{1}", log.componentName, log.eventNum));
				}
			}
			string componentStr = string.Join(": ", tracechain.ToArray());
			return string.Format("{0}: {1}#{2}: {3}", componentStr, caller, threadId, message);
		}

		/// <summary>
		/// string.Format runs only when arguments are passed, so a message with literal braces and
		/// no arguments is kept as is. A bad format string is kept, with the error appended,
		/// instead of throwing.
		/// </summary>
		public string Format(string callerName, string message, Exception ex, params object[] msgParams) {
			if (msgParams.Length > 0) {
				try {
					message = string.Format(message ?? "", msgParams);
				}
				catch (Exception fex) {
					message = message + " (format error: " + fex.Message + ")";
				}
			}
			if (ex != null) {
				message = message + ":\n\t" + ex.Message + "\n\t" + ex;
			}

			return FormatStructure(callerName, message);
		}

		int eventNum;

		/// <summary>
		/// Every logger the event passes through increments its own count, so a parent's count
		/// includes events forwarded by its children.
		/// </summary>
		public void TraceEvent(TraceEventType type, string message) {
			this.eventNum++;

			if (tracer != null) {
				tracer.TraceEvent(type, this.eventNum, message);
			}
			else if (parent != null) {
				// SourceLevels.All is negative as an int, so it is tested separately. Other levels
				// compare as masks: Level Warning (7) passes Error (2) and Warning (4) but drops
				// Information (8).
				if (this.Level == SourceLevels.All || (int)type <= (int)this.Level) {
					parent.TraceEvent(type, message);
				}
			}
		}

		/// <summary>
		/// Frame 0 is this method and frame 1 the Critical, Warning, General or Verbose overload,
		/// so frame 2 is the method that called the logger.
		/// </summary>
		private string GetNameOfCaller() {
			return new StackTrace().GetFrame(2).GetMethod().Name;
		}

		public void Critical(string message, Exception ex, params object[] obj) {
			TraceEvent(TraceEventType.Error, Format(GetNameOfCaller(), message, ex, obj));
		}

		public void Critical(Exception ex) {
			TraceEvent(TraceEventType.Error, Format(GetNameOfCaller(), null, ex));
		}

		public void Critical(string message, params object[] obj) {
			TraceEvent(TraceEventType.Error, Format(GetNameOfCaller(), message, null, obj));
		}

		public void Warning(string message, params object[] obj) {
			TraceEvent(TraceEventType.Warning, Format(GetNameOfCaller(), message, null, obj));
		}

		public void Warning(string message, Exception ex, params object[] obj) {
			TraceEvent(TraceEventType.Warning, Format(GetNameOfCaller(), message, ex, obj));
		}
		public void Warning(Exception ex) {
			TraceEvent(TraceEventType.Warning, Format(GetNameOfCaller(), null, ex));
		}

		public void General(string message, params object[] obj) {
			TraceEvent(TraceEventType.Information, Format(GetNameOfCaller(), message, null, obj));
		}

		public void Verbose(string message, params object[] obj) {
			TraceEvent(TraceEventType.Verbose, Format(GetNameOfCaller(), message, null, obj));
		}
	}
}
