using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Obvirio.Telvivex;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    /// <summary>
    /// Starts the add-in the way the stand-in host does: an STA thread with a message loop, the
    /// stand-in Outlook over a temporary store, the module registered in COMAddIns, then
    /// AddinInitialize. Work is run on that thread through Ui().
    /// </summary>
    public sealed class AddinHost : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "telvivex-host-" + Guid.NewGuid().ToString("N"));
        public Outlook.Application Outlook { get; private set; }
        public AddinModule Module { get; private set; }
        // One UI thread for the whole test run: Mono's WindowsFormsSynchronizationContext posts to
        // the thread that first created it.
        static Form window;

        static void StartUiThread()
        {
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                window = new Form { ShowInTaskbar = false };
                var handle = window.Handle;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
        }

        public AddinHost(Action<AddinHost> beforeStart = null)
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            lock (typeof(AddinHost))
                if (window == null) StartUiThread();
            Ui(() =>
            {
                Outlook = new Outlook.Application(Path.Combine(Folder, "store.xml"));
                Module = new AddinModule();
                Module.HostApplication = Outlook;
                Outlook.COMAddIns.Add("Obvirio.ProperSync", Module);
                beforeStart?.Invoke(this);
                Module.RaiseAddinInitialize();
            });
        }

        // The add-in's own sync engine; the tests queue its early run as a mapping change does.
        internal Obvirio.Telvivex.SmrtSync.SyncManager SyncManager
        {
            get { return Answers.Field<Obvirio.Telvivex.SmrtSync.SyncManager>(Module, "syncManager"); }
        }

        public string DataFolder { get { return Path.Combine(Folder, "data", "Obvirio", "ProperSync"); } }

        public T Ui<T>(Func<T> work) { return (T)window.Invoke(work); }

        public void Ui(Action work) { window.Invoke(work); }

        public void Dispose()
        {
            // The add-in has no shutdown of its own and its engines work on AddinModule.Active: they are stopped, so
            // that they do not run into the next test's add-in.
            foreach (var name in new[] { "syncManager", "schemaSync" })
            {
                var engine = Module == null ? null : Answers.Field<object>(Module, name);
                var timer = engine == null ? null : Answers.Field<System.Timers.Timer>(engine, "timer");
                if (timer != null) lock (timer) timer.Enabled = false;
            }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
