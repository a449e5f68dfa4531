/*
 * Keeps a registry of folder controllers keyed by folder entry ID, source controllers keyed by
 * source ID, and a list of folder–source pairs that links them many-to-many, with one lock
 * guarding all three. The Ensure methods return a registered controller or create one, call Init
 * with the caller's transaction and register it. The Remove methods rebuild a dictionary without
 * the controller and drop every pair that references it, without raising an event. AddMapping and
 * RemoveMapping change the pair list and raise MappingChanged while the lock is held. Readers get
 * list copies taken under the lock, and static helpers index a set of source controllers by ID,
 * GUID or list GUID string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using Outlook = Microsoft.Office.Interop.Outlook;


namespace Obvirio.Telvivex.SmrtSync
{
    internal class ControllerManager
    {
        #region Fields

        private readonly ILogger log = LogManager.Create(typeof (ControllerManager));

        /// <summary>
        /// Keyed by folder entry ID; a controller is stored under its own FolderId.EntryId once
        /// created.
        /// </summary>
        private Dictionary<string, FolderController> folderControllers = new Dictionary<string, FolderController>();
        /// <summary>
        /// Keyed by SourceId, but lookups by web URL and list GUID, or by source GUID, scan every
        /// value linearly.
        /// </summary>
        private Dictionary<long, SourceController> sourceControllers = new Dictionary<long, SourceController>();
        /// <summary>
        /// Each change assigns a new list instead of mutating this one in place; reads still happen
        /// only under the lock.
        /// </summary>
        private IList<ControllerPair> mapping = new List<ControllerPair>();

        /// <summary>
        /// Guards folderControllers, sourceControllers and mapping together, so a removal and the
        /// pruning of its pairs happen as one step.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        #region Private members


        private ILogger Log
        {
            get { return this.log; }
        }

        #endregion

        #region Events

        public delegate void MappingChangedHandler(ControllerManager sender,
                                                   MappingChangedEventArgs args);
        public event MappingChangedHandler MappingChanged;

        public class MappingChangedEventArgs
        {
            public enum ChangeTypes
            {
                SourceMappedToFolder = 1,
                SourceUnmappedFromFolder = 2,
            }

            public ChangeTypes ChangeType;
            public SourceController SourceController;
            public FolderController FolderController;
        }

        /// <summary>
        /// Called from AddMapping with _lock held, so handlers run under the lock; a handler that
        /// waits for another thread that needs this manager will block.
        /// </summary>
        private void FireMappingChanged_SourceAdded(SourceController sc, FolderController fc)
        {
            MappingChangedHandler handler = this.MappingChanged;
            if (handler != null)
            {
                var args = new MappingChangedEventArgs()
                {
                    ChangeType = MappingChangedEventArgs.ChangeTypes.SourceMappedToFolder,
                    SourceController = sc,
                    FolderController = fc
                };
                this.MappingChanged(this, args);
            }
        }

        private void FireMappingChanged_SourceRemoved(SourceController sc, FolderController fc)
        {
            MappingChangedHandler handler = this.MappingChanged;
            if (handler != null)
            {
                var args = new MappingChangedEventArgs()
                {
                    ChangeType = MappingChangedEventArgs.ChangeTypes.SourceUnmappedFromFolder,
                    SourceController = sc,
                    FolderController = fc
                };
                this.MappingChanged(this, args);
            }
        }

        #endregion

        #region Public members?

        /// <summary>
        /// Copies the values under the lock so callers can enumerate while other threads add or
        /// remove controllers.
        /// </summary>
        public IEnumerable<FolderController> FolderControllers
        {
            get
            {
                var rv = new List<FolderController>();
                lock (this._lock)
                {
                    rv.AddRange(this.folderControllers.Values);
                }
                return rv;
            }
        }

        public IEnumerable<SourceController> SourceControllers
        {
            get
            {
                var rv = new List<SourceController>();
                lock (this._lock)
                {
                    rv.AddRange(this.sourceControllers.Values);
                }
                return rv;
            }
        }

        /// <summary>
        /// Throws on a null folder; otherwise looks the folder up by its EntryID and creates,
        /// initializes and registers a controller only on a miss.
        /// </summary>
        public FolderController EnsureFolderController(IAtomicTx atx,
                                                       Outlook.Folder folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            FolderController rv;
            lock (this._lock)
            {
                // The path is read only for the log messages below.
                var path = OutlookFX.GetFolderPath(folder);
                var entryId = folder.EntryID;
                if (!this.folderControllers.TryGetValue(entryId, out rv))
                {
                    this.Log.Verbose("Creating folder controller: {0}", path);
                    rv = new FolderController(folder);
                    rv.Init(atx);
                    // Init runs before the controller is added, so other callers never see an
                    // uninitialized controller in the dictionary.
                    this.folderControllers[rv.FolderId.EntryId] = rv;
                }
                else
                {
                    this.Log.Verbose("Reusing folder controller: {0}", path);
                }
            }

            return rv;
        }

        public FolderController GetFolderController(string folderEntryId)
        {
            FolderController rv;
            lock (this._lock)
            {
                if (this.folderControllers.TryGetValue(folderEntryId, out rv))
                    return rv;
            }
            return null;
        }

        /// <summary>
        /// Rejects a null URL or an empty list GUID, then matches on both URL and list GUID; Uri's
        /// == operator compares by value, not by reference.
        /// </summary>
        public SourceController EnsureSourceController(IAtomicTx atx,
                                                       Uri webUrl,
                                                       Guid listGuid)
        {
            if (webUrl == null)
                throw new ArgumentNullException("webUrl");

            if (listGuid == Guid.Empty)
                throw new ArgumentException("listGuid");

            SourceController rv;
            lock (this._lock)
            {
                IEnumerable<SourceController> sourceList = this.sourceControllers.Select(pair => pair.Value);
                rv = sourceList.FirstOrDefault(s => s.WebUrl == webUrl && s.ListId == listGuid);
                if (rv == null)
                {
                    rv = new SourceController(webUrl, listGuid);
                    rv.Init(atx);
                    // Called only when a new source controller is created, so reusing an existing
                    // one leaves the transaction's commit state unchanged.
                    atx.MustCommit();
                    // SourceId is read after Init, so the key is whatever Init leaves there.
                    this.sourceControllers[rv.SourceId] = rv;
                    this.Log.Verbose("Created source controller: {0}", rv);
                }
                else
                {
                    this.Log.Verbose("Reusing source controller: {0}", rv);
                }
            }
            return rv;
        }

        /// <summary>
        /// Returns null when no controller has both the URL and the list GUID.
        /// </summary>
        public SourceController GetSourceController(Uri webUrl, Guid listGuid)
        {
            lock (this._lock)
            {
                return this.sourceControllers
                    .Select(pair => pair.Value)
                       .FirstOrDefault(sc => sc.WebUrl == webUrl && sc.ListId == listGuid);
            }
        }

        /// <summary>
        /// Returns null when no controller has this source GUID.
        /// </summary>
        public SourceController GetSourceController(Guid sourceGuid)
        {
            lock (this._lock)
            {
                return this.sourceControllers
                    .Select(pair => pair.Value)
                       .FirstOrDefault(sc => sc.SourceGuid == sourceGuid);
            }
        }

        /// <summary>
        /// Removes every entry whose value equals fc and returns true only if the count fell; for
        /// example, 3 entries with one equal to fc gives 2 and true, and an unknown fc gives false.
        /// </summary>
        public bool RemoveFolderController(FolderController fc)
        {
            int n;
            lock (this._lock)
            {
                n = this.folderControllers.Count;
                this.folderControllers = this.folderControllers
                    .Where(p => !p.Value.Equals(fc))
                       .ToDictionary(p => p.Key, p => p.Value);

                // Now cut the dangling mappings.
                this.mapping = this.mapping.Where(m => !m.FolderController.Equals(fc)).ToList();

                return this.folderControllers.Count != n;
            }
        }

        public bool RemoveSourceController(SourceController sc)
        {
            int n;
            lock (this._lock)
            {
                n = this.sourceControllers.Count;
                this.sourceControllers = this.sourceControllers
                    .Where(p => !p.Value.Equals(sc))
                       .ToDictionary(p => p.Key, p => p.Value);

                // Now cut the dangling mappings.
                this.mapping = this.mapping.Where(m => !m.SourceController.Equals(sc)).ToList();

                return this.sourceControllers.Count != n;
            }
        }

        /// <summary>
        /// A pair already present returns false with no event; otherwise it is added and
        /// SourceMappedToFolder fires. For example, with [(A,X)], AddMapping(A,Y) gives
        /// [(A,X),(A,Y)] and true, and repeating it gives false.
        /// </summary>
        public bool AddMapping(FolderController fc, SourceController sc)
        {
            var pair = new ControllerPair(fc, sc);
            lock (this._lock)
            {
                if (!this.mapping.Any(m => m.Equals(pair)))
                {
                    this.Log.Verbose("Refreshing mapping: fc={0} sc={1}", fc.FolderPath, sc);
                    // No equal pair exists here, so the filter removes nothing and the effect is
                    // an append.
                    this.mapping = this.mapping.Where(m => !m.Equals(pair)).Concat(new[] {pair}).ToList();
                    this.FireMappingChanged_SourceAdded(sc, fc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false and raises no event when the pair is absent; otherwise removes it and
        /// fires SourceUnmappedFromFolder.
        /// </summary>
        public bool RemoveMapping(FolderController fc, SourceController sc)
        {
            var pair = new ControllerPair(fc, sc);
            lock (this._lock)
            {
                if (this.mapping.Any(m => m.Equals(pair)))
                {
                    this.mapping = this.mapping.Where(m => !m.Equals(pair)).ToList();
                    this.FireMappingChanged_SourceRemoved(sc, fc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copied list, empty when fc has no mappings.
        /// </summary>
        public IEnumerable<SourceController> SourceControllersFor(FolderController fc)
        {
            IEnumerable<SourceController> rv;
            lock (this._lock)
            {
                rv = this.mapping.Where(m => m.FolderController.Equals(fc)).Select(m => m.SourceController).ToList();
            }
            return rv;
        }

        /// <summary>
        /// Returns a copied list, empty when sc has no mappings.
        /// </summary>
        public IEnumerable<FolderController> FolderControllersFor(SourceController sc)
        {
            IEnumerable<FolderController> rv;
            lock (this._lock)
            {
                rv = this.mapping.Where(m => m.SourceController.Equals(sc)).Select(m => m.FolderController).ToList();
            }

            return rv;
        }

        #endregion

        #region Private helper types

        /// <summary>
        /// Identifies a mapping by its two controllers; two instances are equal when both
        /// controllers are equal by their own Equals.
        /// </summary>
        private class ControllerPair
        {
            public readonly FolderController FolderController;
            public readonly SourceController SourceController;

            public ControllerPair(FolderController fc, SourceController sc)
            {
                this.FolderController = fc;
                this.SourceController = sc;
            }

            public override bool Equals(object obj)
            {
                var other = obj as ControllerPair;
                return other != null && this.Equals(other);
            }

            public bool Equals(ControllerPair other)
            {
                return this.FolderController.Equals(other.FolderController) &&
                       this.SourceController.Equals(other.SourceController);
            }

            public override int GetHashCode()
            {
                // Multiplying the folder hash by 31 makes the pair order count, so (fc, sc) and a
                // pair with the two hashes swapped usually hash differently.
                return this.FolderController.GetHashCode()*31 + this.SourceController.GetHashCode();
            }
        }

        #endregion

        #region SourceController indices

        /// <summary>
        /// Builds a new dictionary each call; ToDictionary throws ArgumentException if two
        /// controllers share a key.
        /// </summary>
        public static IDictionary<long, SourceController> SourceControllerIdMap(
            IEnumerable<SourceController> scs)
        {
            return scs.ToDictionary(sc => sc.SourceId, sc => sc);
        }

        public static IDictionary<Guid, SourceController> SourceControllerGuidMap(
            IEnumerable<SourceController> scs)
        {
            return scs.ToDictionary(sc => sc.SourceGuid, sc => sc);
        }

        public static IDictionary<string, SourceController> SourceControllerListIdMap(
            IEnumerable<SourceController> scs)
        {
            // The "B" format writes the GUID as 32 hex digits with hyphens inside braces, so look
            // up with the same braced form.
            return scs.ToDictionary(sc => sc.ListId.ToString("B"), sc => sc);
        }

        #endregion

    }
}
