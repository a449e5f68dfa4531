using System;
using System.Linq;
using System.Threading;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Runs the sync cycle on its own timer: every folder with mapped sources is scanned
    /// (PreSync), every mapped source is pushed and pulled (DataSync), and the folders are then
    /// written (PostSync). Outlook work is marshalled by the controllers themselves.
    /// </summary>
    internal class SyncManager
    {
        private static readonly ILogger Log = LogManager.Create(typeof(SyncManager));

        private readonly TimeSpan InitialPollingPeriod = new TimeSpan(0, 0, 30);
        private readonly TimeSpan PollingPeriod = new TimeSpan(0, 5, 0);
        private readonly TimeSpan FastPollingReset = new TimeSpan(0, 0, 5);

        private readonly System.Timers.Timer timer;
        private volatile bool fastQueue;

        private ControllerManager ControllerManager { get { return AddinModule.Active.ControllerManager; } }
        private SchemaSync SchemaSync { get { return AddinModule.Active.SchemaSync; } }
        private IAtomicTxProvider AtxP { get { return AddinModule.Active.AtxP; } }

        public SyncManager()
        {
            timer = new System.Timers.Timer { AutoReset = false, Interval = InitialPollingPeriod.TotalMilliseconds };
            timer.Elapsed += timer_Elapsed;
            ControllerManager.MappingChanged += (sender, args) => QueueSync();
        }

        public void Start()
        {
            timer.Enabled = true;
        }

        /// <summary>
        /// Asks for an early run; a run in progress schedules the next one soon after it ends.
        /// </summary>
        public void QueueSync()
        {
            fastQueue = true;
            if (Monitor.TryEnter(timer))
            {
                try
                {
                    if (timer.Enabled)
                    {
                        fastQueue = false;
                        timer.Enabled = false;
                        timer.Interval = FastPollingReset.TotalMilliseconds;
                        timer.Enabled = true;
                    }
                }
                finally
                {
                    Monitor.Exit(timer);
                }
            }
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (timer)
            {
                try
                {
                    Sync();
                }
                catch (Exception x)
                {
                    Log.Critical(x);
                }
                finally
                {
                    timer.Interval = (fastQueue ? FastPollingReset : PollingPeriod).TotalMilliseconds;
                    fastQueue = false;
                    timer.Enabled = true;
                }
            }
        }

        private void Sync()
        {
            var cm = ControllerManager;
            var folders = cm.FolderControllers
                .Select(fc => new { fc, scs = cm.SourceControllersFor(fc) })
                .Where(f => f.scs.Any())
                .ToList();
            var sources = folders.SelectMany(f => f.scs).Distinct().ToList();
            Log.General("Sync: folders={0} sources={1}", folders.Count, sources.Count);

            foreach (var f in folders)
                Try(() => f.fc.PreSync(f.scs, null), "scan", f.fc);
            foreach (var sc in sources)
                Try(() => SyncSource(sc), "sync", sc);
            foreach (var f in folders)
                Try(() => f.fc.PostSync(f.scs, null), "write", f.fc);
        }

        /// <summary>
        /// Local changes go up first, so the download that follows brings their new versions.
        /// DataSync keys items on the GUID it is given, so it must be the source's own.
        /// </summary>
        private void SyncSource(SourceController sc)
        {
            var downloaded = AtxP.AtomicTx(atx =>
            {
                atx.MustAbort();
                return sc.GetRemoteSchema(atx).DownloadedOnce;
            });
            if (!downloaded)
                SchemaSync.ForceUpdateSchema(sc);

            var ds = new DataSync(sc.SourceGuid);
            if (ds.Upsync(sc).SchemaStale)
            {
                SchemaSync.ForceUpdateSchema(sc);
                ds.Upsync(sc);
            }
            ds.Downsync(sc, true);
            ds.Cleanup(sc);
        }

        private void Try(Action action, string what, object controller)
        {
            try
            {
                action();
            }
            catch (Exception x)
            {
                Log.Critical("Failed to {0}: {1}", x, what, controller);
            }
        }
    }
}
