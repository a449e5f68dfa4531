/*
 * Keeps settings for general, folder, source and folder-source scopes in an in-memory cache, a
 * database row per key and a storage item in an Outlook folder. SyncFromOutlook reads the Outlook
 * copies into a BatchUpdates list and applies it inside an atomic transaction. ApplyBatch writes
 * each entry's database row, then after a successful commit refreshes the cache, saves each entry
 * back to Outlook storage and raises SettingModified on the Outlook context. Readers use
 * GetSettings and its typed wrappers, which return clones of cached values; every cache access is
 * guarded by _settingCacheLock.
 */
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.SmrtSync
{
  /// <summary>CRUD accessor for all our shared settings.</summary>
  internal class SharedSettingsManager: IDisposable
  {
    #region Fields
    readonly ILogger log = LogManager.Create(typeof(SharedSettingsManager));
    #endregion

    #region Properties
    ILogger Log
    {
      get { return log; }
    }

    /// <summary>
    /// Resolved through AddinModule.Active on every access, so it reflects whichever add-in
    /// instance is current at call time.
    /// </summary>
    Outlook.NameSpace Session
    {
      get { return AddinModule.Active.Session; }
    }

    IAtomicTxProvider AtxP
    {
      get { return AddinModule.Active.AtxP; }
    }

    ISyncContext OutlookContext
    {
      get { return AddinModule.Active.OutlookContext; }
    }

    ICloner Cloner
    {
      // Each access builds a new Cloner, so no cloner state is shared between calls.
      get { return new Cloner(); }
    }
    #endregion

    #region Lifecycle implementation
    /// <summary>
    /// Nothing is held that needs releasing; Dispose and the finalizer both route here.
    /// </summary>
    void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~SharedSettingsManager()
    {
      Dispose(false);
    }
    #endregion

    #region Public interface

    #region Event details
    /// <summary>Event arguments describing a settings modification.</summary>
    public class SettingModifiedEventArgs
    {
      /// <summary>The settings that was modified.</summary>
      public SettingKey Key;
    }
    #endregion
    #region Event details
    /// <summary>Signature of the event for settings modifications.</summary>
    public delegate void SettingModifiedEvent(
      SharedSettingsManager sm, SettingModifiedEventArgs args);
    #endregion

    /// <summary>Notification of a setting modification.</summary>
    public event SettingModifiedEvent SettingModified;

    void FireSettingModified(SettingKey key)
    {
      // Copying the delegate first means a handler removed on another thread between the check and
      // the call cannot make the invocation hit null.
      var settingModified = SettingModified;
      if (settingModified != null)
      {
        settingModified(this, new SettingModifiedEventArgs {
          Key = key,
        });
      }
    }

    /// <summary>Update all settings from the Outlook component.</summary>
    public void SyncFromOutlook()
    {
      // Reads every scope from Outlook into one batch so that all of them are applied in a single
      // transaction.
      var batch = StartBatch();

      // Several folders can link the same source, so this set makes the shared source settings
      // enter the batch only once per sync.
      var settingsSyncedFromOutlook = new HashSet<Guid>();

      // Update general settings
      var generalKey = new SettingKey(null, null, null);
      var generalSettings = LoadOutlookSettings<ProperSyncSettings>(generalKey);
      // A missing or unreadable general record falls back to a default instance, so the folder
      // loop below still runs, over that default's KnownFolderPaths.
      if (generalSettings == null)
      {
        Log.Warning("Could not load general settings");
        generalSettings = new ProperSyncSettings();
      }
      batch.SetGeneralSettings(generalSettings);

      // Update source-folder configurations
      foreach (var folderPath in generalSettings.KnownFolderPaths)
      {
        using (var folder = OutlookFX.GetFolderFromPath(Session, folderPath))
        {
          // A path that no longer resolves gives a null RCW and is logged and skipped rather than
          // aborting the whole sync.
          var folderRCW = (Outlook.Folder) folder.RCW;
          if (folderRCW != null)
          {
            var folderId = new OutlookId(folderRCW);

            // Attempt to load folder settings from Outlook
            var folderKey = new SettingKey(folderId, null, null);
            var folderSettings = LoadOutlookSettings<FolderSettings>(folderKey);
            if (folderSettings == null)
            {
              Log.Verbose("No folder settings for path?");
              // A folder without stored settings is skipped along with all of its source links.
              continue;
            }
            batch.SetFolderSettings(folderId, folderSettings);

            // Process each source referenced in the folder
            foreach (var sourceLink in folderSettings.SourceLinks)
            {
              var sourceGuid = sourceLink.SourceGuid;
              var sourceKey = new SettingKey(null, sourceGuid, null);
              var folderSourceKey = new SettingKey(folderId, sourceGuid, null);

              // Attempt to load shared-source settings from Outlook
              var sourceSettings = LoadOutlookSettings<SourceSettings>(sourceKey);
              // Folder-source settings are only looked up when the shared source settings loaded;
              // otherwise both are skipped and logged.
              if (sourceSettings != null)
              {
                // Global source settings
                if (!settingsSyncedFromOutlook.Contains(sourceGuid))
                {
                  batch.SetSourceSettings(sourceGuid, sourceSettings);
                  settingsSyncedFromOutlook.Add(sourceGuid);
                }

                // Attempt to load folder-source settings from Outlook
                var folderSourceSettings = LoadOutlookSettings<FolderSourceSettings>(folderSourceKey);
                if(folderSourceSettings != null)
                {
                  // Store resolved settings
                  batch.SetFolderSourceSettings(folderId, sourceGuid, folderSourceSettings);
                }
                else
                {
                  Log.Warning("Could not load folder-source settings");
                }
              }
              else
              {
                Log.Warning("Could not load source settings");
              }
            }
          }
          else
          {
            Log.Verbose("Could not find folder: path={0}", folderPath);
          }
        }
      }

      // ApplyBatch also queues a write back to Outlook storage for each entry, so the values just
      // read are saved again after the commit succeeds.
      AtxP.AtomicTx(atx => {
        ApplyBatch(atx, batch);
      });
    }

    /// <summary>Retrieve desired settings potentially overridden by Outlook.</summary>
    public T GetSettings<T>(
      OutlookId? folderId, Guid? sourceGuid, string type) where T: class
    {
      // Reads only the cache; a key that was never applied returns null without touching Outlook.
      var didKey = new SettingKey(folderId, sourceGuid, type);
      lock (_settingCacheLock)
      {
        object setting;
        if (settingCache.TryGetValue(didKey, out setting))
        {
          // A clone is returned so that callers who change the result do not alter the cached
          // instance.
          var dupedSetting = Cloner.Clone(setting);
          return (T) dupedSetting;
        }

        return null;
      }
    }
    /// <summary>Retrieve desired settings potentially overridden by Outlook.</summary>
    [Obsolete("Update design")]
    public T GetSettingsReadthrough<T>(
      OutlookId? folderId, Guid? sourceGuid, string type) where T: class
    {
      var didKey = new SettingKey(folderId, sourceGuid, type);
      lock (_settingCacheLock)
      {
        object setting;
        if (settingCache.TryGetValue(didKey, out setting))
        {
          var dupedSetting = Cloner.Clone(setting);
          return (T) dupedSetting;
        }

        // On a cache miss the value is read from Outlook storage and cached; a null result is not
        // cached, so the next call tries Outlook again.
        setting = LoadOutlookSettings<T>(didKey);
        if (setting != null)
        {
          settingCache[didKey] = setting;
          return (T) setting;
        }

        return null;
      }
    }

    /// <summary>Get the general settings after Outlook overrides.</summary>
    public ProperSyncSettings GetGeneralSettings()
    {
      var generalSettings = GetSettings<ProperSyncSettings>(null, null, null);
      return generalSettings;
    }

    /// <summary>Get the folder settings after Outlook overrides.</summary>
    public FolderSettings GetFolderSettings(
      OutlookId folderId)
    {
      var resolvedFolderSettings = GetSettings<FolderSettings>(folderId, null, null);
      if (resolvedFolderSettings != null)
      {
        // The clone is stamped with the key's folder id before it is returned.
        resolvedFolderSettings.FolderId = folderId;  // Clarify folderId
      }
      return resolvedFolderSettings;
    }

    /// <summary>Get the generalized source settings after Outlook overrides.</summary>
    public SourceSettings GetSourceSettings(
      Guid sourceGuid)
    {
      var resolvedSourceSettings = GetSettings<SourceSettings>(null, sourceGuid, null);
      return resolvedSourceSettings;
    }

    /// <summary>Get the folder/source settings after Outlook overrides.</summary>
    public FolderSourceSettings GetFolderSourceSettings(
      OutlookId folderId, Guid sourceGuid)
    {
      var resolvedFolderSourceSettings = GetSettings<FolderSourceSettings>(
        folderId, sourceGuid, null);
      if (resolvedFolderSourceSettings != null)
      {
        resolvedFolderSourceSettings.FolderId = folderId;  // Clarify folderId
        resolvedFolderSourceSettings.SourceGuid = sourceGuid;  // Clarify sourceGuid
      }
      return resolvedFolderSourceSettings;
    }

    /// <summary>Classifications used to segregate/partition settings during batch updates.</summary>
    internal enum Classifications
    {
      General,
      Folder,
      Source,
      FolderSource,
    }

    /// <summary>
    /// Identifies one setting by folder, source and type; any of the three may be null, and the
    /// null pattern of folder and source picks the scope.
    /// </summary>
    internal class SettingKey: IEquatable<SettingKey>
    {
      public OutlookId? FolderId { get; private set; }
      public Guid? SourceGuid { get; private set; }
      public string SettingType { get; private set; }
      readonly int hashCode;
      public SettingKey(
        OutlookId? folderId, Guid? sourceGuid, string settingType)
      {
        FolderId = folderId;
        SourceGuid = sourceGuid;
        SettingType = settingType;
        // The hash is computed once from the formatted parts; a null SourceGuid is formatted as
        // Guid.Empty, and a null FolderId or type formats as an empty string, e.g. (null, null,
        // null) hashes the string "::" with the empty GUID between the colons.
        hashCode = string.Format(
          "{0}:{1}:{2}", FolderId, SourceGuid ?? Guid.Empty, SettingType).GetHashCode();
      }

      /// <summary>
      /// SettingType plays no part here; only whether FolderId and SourceGuid are set decides the
      /// class.
      /// </summary>
      public Classifications Classify()
      {
        if (FolderId == null)
        {
          if (SourceGuid == null)
          {
            // General <=> folderId = null, sourceGuid = null
            return Classifications.General;
          }
          else
          {
            // Source <=> folderId = null, sourceGuid = ???
            return Classifications.Source;
          }
        }
        else
        {
          if (SourceGuid == null)
          {
            // Folder <=> folderId = ???, sourceGuid = null
            return Classifications.Folder;
          }
          else
          {
            // FolderSource <=> folderId = ???, sourceGuid = ???
            return Classifications.FolderSource;
          }
        }
      }

      public override int GetHashCode()
      {
        return hashCode;
      }

      public bool Equals(SettingKey other)
      {
        // Nullable equality treats two nulls as equal, so two general keys built separately match
        // the same cache entry.
        return FolderId == other.FolderId
          && SourceGuid == other.SourceGuid
          && SettingType == other.SettingType;
      }

      public override bool Equals(object obj)
      {
        var other = obj as SettingKey;
        return other != null && Equals(other);
      }
    }

    internal class BatchUpdate
    {
      internal SettingKey SettingKey;
      public object SettingData;
    }

    /// <summary>Context which accumulates settings update to apply atomically.</summary>
    public class BatchUpdates
    {
      /// <summary>Settings updates in application order.</summary>
      internal IEnumerable<BatchUpdate> BatchedSettings { get { return batched; } }
      /// <summary>
      /// Entries are kept in call order, duplicates included; ApplyBatch writes database rows in
      /// this order.
      /// </summary>
      readonly List<BatchUpdate> batched = new List<BatchUpdate>();

      /// <summary>Batch setting update to take effect when committed.</summary>
      public void SetGeneralSettings(
        ProperSyncSettings settings)
      {
        batched.Add(new BatchUpdate { SettingKey = new SettingKey(null, null, null), SettingData = settings, });
      }

      /// <summary>Batch setting update to take effect when committed.</summary>
      public void SetSettings<T>(
        OutlookId? folderId, string type, T setting) where T: class
      {
        // Only this overload rejects a null setting; it also places the type in the key and leaves
        // the source empty.
        if (setting == null) { throw new ArgumentNullException("setting"); }
        batched.Add(new BatchUpdate { SettingKey = new SettingKey(folderId, null, type), SettingData = setting, });
      }

      /// <summary>Batch setting update to take effect when committed.</summary>
      public void SetFolderSettings(
        OutlookId? folderId, FolderSettings settings)
      {
        batched.Add(new BatchUpdate { SettingKey = new SettingKey(folderId, null, null), SettingData = settings, });
      }

      /// <summary>Batch setting update to take effect when committed.</summary>
      public void SetSourceSettings(
        Guid sourceGuid, SourceSettings settings)
      {
        batched.Add(new BatchUpdate { SettingKey = new SettingKey(null, sourceGuid, null), SettingData = settings, });
      }

      /// <summary>Batch setting update to take effect when committed.</summary>
      public void SetFolderSourceSettings(
        OutlookId? folderId, Guid sourceGuid, FolderSourceSettings settings)
      {
        batched.Add(new BatchUpdate { SettingKey = new SettingKey(folderId, sourceGuid, null), SettingData = settings, });
      }
    }

    public BatchUpdates StartBatch()
    {
      return new BatchUpdates();
    }

    public void ApplyBatch(IAtomicTx atx, BatchUpdates batch)
    {
      var emptyGroup = new BatchUpdate[0];
      // Grouping lets the cache refresh and notifications run in a fixed scope order, whatever
      // order the entries were batched in.
      var classifiedBy = batch.BatchedSettings.GroupBy(s => s.SettingKey.Classify());
      Func<Classifications, IEnumerable<BatchUpdate>> groupOf = c =>
        (IEnumerable<BatchUpdate>) classifiedBy.FirstOrDefault(cb => cb.Key == c) ?? emptyGroup;
      var general = groupOf(Classifications.General);
      var folder = groupOf(Classifications.Folder);
      var source = groupOf(Classifications.Source);
      var folderSource = groupOf(Classifications.FolderSource);

      // Database rows are written in batch order inside the caller's transaction; each write also
      // queues its own save to Outlook storage for after the commit.
      foreach (var setting in batch.BatchedSettings)
      {
        SetSettings(atx, setting.SettingKey, setting.SettingData);
      }

      // The cache is changed only after a successful commit, so a rolled-back batch leaves readers
      // seeing the previous values.
      atx.MustCommit((args) => {
        if (args.Success)
        {
          // Order is general, source, folder, then folder-source; for a batch of one folder entry
          // and one general entry, the general entry is cached and announced first.
          var settingsInApplicationOrder = general.Concat(source).Concat(folder).Concat(folderSource);

          // When one key appears more than once in the batch, the later entry in its group
          // overwrites the earlier one in the cache.
          lock (_settingCacheLock)
          {
            foreach (var setting in settingsInApplicationOrder)
            {
              settingCache[setting.SettingKey] = setting.SettingData;
            }
          }

          // Events are raised on the Outlook context rather than on the committing thread, in the
          // same order as the cache refresh.
          OutlookContext.Post(() => {
            foreach (var setting in settingsInApplicationOrder)
            {
              FireSettingModified(setting.SettingKey);
            }
          });
        }
      });
    }

    void SetSettings<T>(
      IAtomicTx atx, SettingKey key, T settings) where T: class
    {
      // Rows are matched on folder entry id, source GUID and type, with a null type stored as an
      // empty string, so keys with null and empty types share one row.
      string folderEntryId = key.FolderId.HasValue ? key.FolderId.Value.EntryId : null;
      var managedSetting = atx.Oh.Ensure(new ManagedSetting {
        FolderEntryId = folderEntryId,
        SourceGuid = key.SourceGuid,
        SettingType = key.SettingType ?? "",
      });
      // Serializing by runtime type keeps any subclass fields of the setting in the blob.
      managedSetting.TargetSettings = XmlUtil.SerializeAsBlob(settings.GetType(), settings);
      atx.Oh.Update(managedSetting);

      // Update Outlook settings after transaction commit
      atx.MustCommit((args) => {
        if (args.Success)
        {
          OutlookContext.Post(() => {
            SaveOutlookSettings(key, settings);
          });
        }
      });
    }

    /// <summary>
    /// Reads the AppliedSettings blob, which is kept apart from the TargetSettings blob that
    /// ApplyBatch writes; a missing row or blob returns null.
    /// </summary>
    public T FetchAppliedSettings<T>(IAtomicTx atx, SettingKey key) where T: class
    {
      string folderEntryId = key.FolderId.HasValue ? key.FolderId.Value.EntryId : null;
      var managedSetting = atx.Oh.FindSingle(new ManagedSetting {
        FolderEntryId = folderEntryId,
        SourceGuid = key.SourceGuid,
        SettingType = key.SettingType ?? "",
      });
      if (managedSetting != null && managedSetting.AppliedSettings != null)
      {
        return XmlUtil.DeserializeBlob<T>(managedSetting.AppliedSettings);
      }
      return default(T);
    }

    public void UpdateAppliedSettings<T>(
      IAtomicTx atx, SettingKey key, T settings) where T: class
    {
      string folderEntryId = key.FolderId.HasValue ? key.FolderId.Value.EntryId : null;
      // Creates the row if needed and replaces only AppliedSettings, leaving TargetSettings as it
      // was.
      var managedSetting = atx.Oh.Ensure(new ManagedSetting {
        FolderEntryId = folderEntryId,
        SourceGuid = key.SourceGuid,
        SettingType = key.SettingType ?? "",
      });

      managedSetting.AppliedSettings = XmlUtil.SerializeAsBlob(settings);
      atx.Oh.Update(managedSetting);
      atx.MustCommit();
    }
    #endregion

    #region Internals

    /// <summary>Write lock for our settings cache.</summary>
    readonly object _settingCacheLock = new object();

    /// <summary>
    /// Holds the committed value for each key; the cached objects are never handed out directly by
    /// GetSettings, which clones them.
    /// </summary>
    readonly IDictionary<SettingKey, object> settingCache = new Dictionary<SettingKey, object>();

    /// <summary>Creation time of the core settings storage, created if missing.</summary>
    public DateTime EnsureCoreSettingStorage()
    {
      // With no source and no type the key is "propersync:Config", which is the same storage item
      // that holds the general settings.
      var dateKey = MakeStorageKey(null, null);
      using (var defaultInbox = OutlookFX.GetDefaultInbox(Session))
      {
        // Passes true for create, and the creation time of that storage item in the default inbox
        // is returned.
        return WithFolderStorage(
          defaultInbox.RCW, dateKey, true,
          (storage) => storage.CreationTime
        );
      }
    }

    T WithFolderStorage<T>(Outlook.Folder folder, string storageKey, bool create, Func<Outlook.StorageItem, T> storageFn)
    {
      return OutlookFX.WithStorage(folder, storageKey, create, storageFn);
    }

    /// <summary>
    /// The folder is not part of the key; it is chosen by whose folder's storage is opened. For
    /// example, source {…} with a null type gives "propersync:{guid}:Config", while no source with
    /// type "Foo" gives "propersync:Foo".
    /// </summary>
    string MakeStorageKey(
      Guid? sourceGuid, string type)
    {
      string myType = string.IsNullOrEmpty(type) ? "Config" : type;
      if (sourceGuid != null)
      {
        return string.Format(
          "propersync:{0}:{1}",
          sourceGuid.Value.ToString("B"),
          myType);
      }
      return string.Format(
        "propersync:{0}",
        myType);
    }

    /// <summary>Retrieve general settings from Outlook.</summary>
    public T LoadOutlookSettings<T>(
      SettingKey key) where T: class
    {
      Outlook.Folder folderRCW = null;
      try
      {
        if (key.FolderId != null)
        {
          var folderId = key.FolderId.Value;
          // Folder keys open that folder by entry and store id; keys without a folder use the
          // default inbox.
          folderRCW = (Outlook.Folder) Session.GetFolderFromID(folderId.EntryId, folderId.StoreId);
        }
        else
        {
          folderRCW = OutlookFX.GetDefaultInbox(Session).DetachRCW();
        }

        if (folderRCW != null)
        {
          var storageKey = MakeStorageKey(key.SourceGuid, key.SettingType);

          // Create is passed as true, so loading goes through the same call that can create the
          // storage item.
          var settings = WithFolderStorage(
            folderRCW, storageKey, true,
            (storage) => {
              try
              {
                // ProperSyncSettings is passed as an extra known type for deserialization.
                return XmlUtil.Deserialize<T>(
                  storage.Body,
                  new[] {typeof(ProperSyncSettings),}
                );
              }
              catch (Exception x)
              {
                // A body that cannot be deserialized is logged and read as null, so callers handle
                // it like missing settings.
                Log.Critical("Could not restore settings", x);
                return default(T);
              }
            }
          );

          return settings;
        }
        else
        {
          Log.Warning("failed to open folder");
          return default(T);
        }

      }
      finally
      {
        // Runs on every path, including exceptions, so the folder RCW obtained above is released;
        // it may still be null here.
        ComUtil.ComRelease(ref folderRCW);
      }
    }

    public void SaveOutlookSettings<T>(
      SettingKey key, T settings) where T: class
    {
      Outlook.Folder folderRCW = null;
      try
      {
        if (key.FolderId != null)
        {
          var folderId = key.FolderId.Value;
          // Folder choice matches LoadOutlookSettings, so a save and a later load with the same
          // key reach the same storage item.
          folderRCW = (Outlook.Folder) Session.GetFolderFromID(folderId.EntryId, folderId.StoreId);
        }
        else
        {
          folderRCW = OutlookFX.GetDefaultInbox(Session).DetachRCW();
        }

        if (folderRCW != null)
        {
          var storageKey = MakeStorageKey(key.SourceGuid, key.SettingType);

          WithFolderStorage<object>(
            folderRCW, storageKey, true,
            (storage) => {
              // The body is replaced with the serialized runtime type and saved at once; the null
              // return only satisfies the generic callback.
              storage.Body = XmlUtil.Serialize(settings.GetType(), settings);
              storage.Save();
              return null;
            }
          );
        }
        else
        {
          Log.Warning("failed to open folder");
        }

      }
      finally
      {
        ComUtil.ComRelease(ref folderRCW);
      }
    }
    #endregion
  }
}
