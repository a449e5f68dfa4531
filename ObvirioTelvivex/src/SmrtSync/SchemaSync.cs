/*
 * Runs a timer-driven background poll that refreshes stored remote list schemas and lookup value
 * sets. Each tick calls Sync, which first resolves and caches a site URL for every source
 * controller. It then downloads and stores schemas that are stale or flagged, for controllers that
 * have folders, and refetches lookup value sets whose status isn't Good. Network calls run outside
 * atomic transactions: reads use aborting transactions and writes use committing ones. QueueSync
 * shortens the next wait to 15 seconds, and Start must be called before any tick happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obvirio.Telvivex;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;

namespace Obvirio.Telvivex.SmrtSync {
  /// <summary>
  /// Periodically polls remote lists to check if the schemas or lookup values need updating.
  /// </summary>
  internal class SchemaSync {
    private ConnAgent ConnectionAgent {
      get {
        return AddinModule.Active.ConnectionAgent;
      }
    }

    private ControllerManager ControllerManager {
      get {
        return AddinModule.Active.ControllerManager;
      }
    }

    private IAtomicTxProvider AtxP {
      get {
        return AddinModule.Active.AtxP;
      }
    }

    private ISyncContext OutlookContext {
      get {
        return AddinModule.Active.OutlookContext;
      }
    }

    private Obvirio.Telvivex.Util.ILogger Log = LogManager.Create(typeof(SchemaSync));

    /// <summary>
    /// The first tick comes one minute after Start; later ticks are one hour apart, or 15 seconds
    /// after a fast request.
    /// </summary>
    private readonly TimeSpan InitialPollingPeriod = new TimeSpan(0, 1, 0);
    private readonly TimeSpan MaxPollingPeriod = new TimeSpan(1, 0, 0);
    private readonly TimeSpan FastPollingReset = new TimeSpan(0, 0, 15);
    private readonly TimeSpan MaxSchemaAge = new TimeSpan(4, 0, 0);

    /// <summary>
    /// Filled by GetSiteForController and never cleared, so each controller's site is looked up on
    /// the server at most once while it succeeds.
    /// </summary>
    private IDictionary<SourceController, Uri> siteUrlsForScs = new Dictionary<SourceController, Uri>();

    public SchemaSync() {
      timer = new System.Timers.Timer();
      timer.Elapsed += timer_Elapsed;
      timer.Interval = InitialPollingPeriod.TotalMilliseconds;
    }

    public void Start() {
      timer.Enabled = true;
    }

    private System.Timers.Timer timer;
    private volatile bool fastQueue = false;

    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
      // The lock serializes ticks, and QueueSync tries to take the same lock to detect a tick in
      // progress.
      lock (timer) {
        // Should be unnecessary, but semantics are murky when a thread is
        // currently executing this method and sets the timer interval.
        timer.Enabled = false;

        try {
          Sync();
        } catch (Exception x) {
          Log.Critical(x);
        } finally {
          // fastQueue is still set here only when QueueSync ran during this tick and couldn't take
          // the lock, so the next tick comes in 15 seconds rather than an hour.
          if (fastQueue) {
            timer.Interval = FastPollingReset.TotalMilliseconds;
            fastQueue = false;
          } else {
            timer.Interval = MaxPollingPeriod.TotalMilliseconds;
          }
          timer.Enabled = true;
        }
      }
    }

    public void QueueSync() {
      Log.Verbose("Fast Schema sync triggered");

      // Set before trying the lock so that a tick holding it picks up the request in its finally
      // block.
      fastQueue = true;
      // Try to avoid resuming the thread that's currently calling timer_Elapsed. We'll get checked again
      // when that's done. Only a running timer is rescheduled: one never started stays stopped.
      if (timer.Enabled && Monitor.TryEnter(timer)) {
        // Cleared because this call reschedules the timer itself.
        fastQueue = false;
        try {
          timer.Enabled = false;
          // Maybe a little jarring, but set this to a short interval suitable for
          // immediately after an SP edit
          timer.Interval = FastPollingReset.TotalMilliseconds;

          timer.Enabled = true;
        } finally {
          Monitor.Exit(timer);
        }
      }
    }

    public void ForceUpdateSchema(SourceController sc) {
      UpdateSchema(sc);
    }

    /// <summary>
    /// Outdated means never downloaded (null becomes MinValue, a huge age), last downloaded over 24
    /// hours ago, or flagged by IsSchemaUpdateRequired. For example, a download 25 hours ago adds
    /// the controller without consulting the flag.
    /// </summary>
    private IList<SourceController> SchemasNeedingUpdate(IAtomicTx atx, IEnumerable<SourceController> scs) {
      List<SourceController> outdated = new List<SourceController>();

      foreach (var sc in scs) {
        var lastSchema = sc.GetRemoteSchema(atx);
        DateTime lastDownload = lastSchema.LastSuccesfulDownloadTime ?? DateTime.MinValue;
        if ((DateTime.UtcNow - lastDownload).TotalHours > 24) {
          outdated.Add(sc);
          continue;
        }

        if (sc.IsSchemaUpdateRequired(atx)) {
          outdated.Add(sc);
        }
      }

      return outdated;
    }

    /// <summary>
    /// The schema is fetched over the network before the transaction opens, so the committing
    /// transaction only does the store.
    /// </summary>
    private Obvirio.Telvivex.Schema.SP.RemoteSchema UpdateSchema(SourceController sc) {
      Log.General("Updating schema {0}/{1}", sc.WebUrl, sc.ListId);
      ItemAccess itemAccess = new ItemAccess(ConnectionAgent);

      var connInfo = ConnectionInfo.ListInfoWithoutSite(sc.WebUrl, sc.ListId);
      RemoteSchemaHelper remote = new RemoteSchemaHelper();
      var newSchema = remote.GetRemoteSchema(connInfo, itemAccess);
      AtxP.AtomicTx(atx => {
        atx.MustCommit();
        sc.SetRemoteSchema(atx, newSchema);
      });

      return newSchema;
    }

    public void ForceUpdateLookup(SourceController sc) {
      if (sc == null)
        throw new ArgumentNullException("sc");

      // Exceptions are not caught, so a failing lookup stops the ones after it.
      var schema = AtxP.AtomicTx(atx => sc.GetRemoteSchema(atx));

      var lookupFields = schema.CustomItems.OfType<Schema.SP.ItemSchema.Lookup>();

      var valueSetIds = lookupFields.Select(ValueSetIdFromLookupField);
      foreach (var valueSetId in valueSetIds) {
        UpdateLookup(new LookupInfo { SourceController = sc, ValueSetId = valueSetId });
      }
    }

    private LookupValueAccess.ValueSetId ValueSetIdFromLookupField(Schema.SP.ItemSchema.Lookup field) {
      return new LookupValueAccess.ValueSetId(
       null,
       field.SourceWeb,
       field.SourceList,
       field.SourceField);
    }

    private IEnumerable<LookupValueAccess.ValueSetId> LookupsForSchema(Obvirio.Telvivex.Schema.SP.RemoteSchema schema) {
      return schema.CustomItems
         .OfType<Schema.SP.ItemSchema.Lookup>()
         .Select(ValueSetIdFromLookupField)
         .ToList();
    }

    /// <summary>
    /// With resolve false it returns the cached URL or null on a miss. With true, a miss queries
    /// the server and caches the answer, and server errors reach the caller.
    /// </summary>
    private Uri GetSiteForController(SourceController sc, bool resolve) {
      Uri cachedValue;
      if (siteUrlsForScs.TryGetValue(sc, out cachedValue) || !resolve) {
        return cachedValue;
      }
      var sa = new SiteAccess(ConnectionAgent);
      var info = sa.GetSiteInfo(sc.WebUrl);
      siteUrlsForScs[sc] = info.SiteUrl;
      return info.SiteUrl;
    }

    /// <summary>
    /// Returns the lookup sets that should be updated based on the source lists' schemas.
    /// </summary>
    private HashSet<LookupInfo> LookupsNeedingUpdate(IEnumerable<SourceController> scs) {
      var targets = new HashSet<LookupInfo>();
      LookupValueAccess lv = new LookupValueAccess();

      foreach (var sc in scs) {
        try {
          // This has to be resolved outside the atomic transaction, since we
          // could contact the server.
          var siteUrl = GetSiteForController(sc, true);

          AtxP.AtomicTx(atx => {
            var schema = sc.GetRemoteSchema(atx);
            // We won't make any changes to the database
            atx.MustAbort();
            var fieldValueSets = LookupsForSchema(schema);
            foreach (var fvId in fieldValueSets) {
              var status = lv.GetStatus(atx, siteUrl, fvId);
              // Every status other than Good, whatever its reason, queues a refetch.
              if (status != LookupValueAccess.UpdateStatus.Good) {
                targets.Add(new LookupInfo { SourceController = sc, ValueSetId = fvId });
              }
            }
          });
        } catch (Exception t) {
          Log.Critical("Failed to resolve lookups: sc={0}", t, sc);
        }
      }
      return targets;
    }

    private class LookupInfo {
      public SourceController SourceController;
      public LookupValueAccess.ValueSetId ValueSetId;
    }

    private void UpdateLookup(LookupInfo lookup) {
      var vsId = lookup.ValueSetId;
      Log.General("Updating lookup: web={0} list={1} field={2} sc={3}", vsId.WebUrl, vsId.ListName, vsId.FieldName, lookup.SourceController);

      ItemAccess sp = new ItemAccess(ConnectionAgent);
      LookupValueAccess lvAccess = new LookupValueAccess();

      var siteUrl = GetSiteForController(lookup.SourceController, true);
      // The list name must parse as a Guid; otherwise the constructor throws, and Sync logs it and
      // moves on.
      var listGuid = new Guid(vsId.ListName);
      var connInfo = ConnectionInfo.ListInfoWithoutSite(siteUrl, listGuid);
      var values = sp.GetLookupValues(connInfo, vsId.FieldName, int.MaxValue);

      Log.Verbose("Found lookup values: count={0}", values.Count());
      // Values are fetched before the committing transaction, which only stores them under the
      // site URL and value set id.
      AtxP.AtomicTx(atx => {
        atx.MustCommit();
        lvAccess.SetValues(atx, siteUrl, vsId, values);
      });
    }

    private void Sync() {
      Log.General("Processing schema updates");

      // The same controller list feeds all three passes below.
      var scs = ControllerManager.SourceControllers;

      // This makes it easier to debug since you don't have to cross the AtomicTx / AddinExpress transition.
      foreach (var sc in scs) {
        try {
          // A failure is only logged; later steps call GetSiteForController again and retry the
          // lookup.
          GetSiteForController(sc, true);
        } catch (Exception q) {
          Log.Critical("Failed to resolve site URL: sc={0}", q, sc);
        }
      }

      var outOfDate = AtxP.AtomicTx(atx => {
        atx.MustAbort();
        return SchemasNeedingUpdate(atx, scs)
          // Only update sp list schemas if there are folders to be shown
          .Where(sc => ControllerManager.FolderControllersFor(sc).Any())
          .ToList();
      });

      // Each update is isolated, so one failing list doesn't block the others or the lookup pass.
      foreach (var sc in outOfDate) {
        try {
          UpdateSchema(sc);
        } catch (Exception x) {
          Log.Critical("Failed to update schema", x);
        }
      }

      Log.General("Processing lookup updates");
      // Lookups are checked against the schemas just stored, so new lookup fields are picked up in
      // the same tick.
      var toUpdate = LookupsNeedingUpdate(scs);

      foreach (var lookup in toUpdate) {
        try {
          UpdateLookup(lookup);
        } catch (Exception x) {
          Log.Critical("Failed to update lookup", x);
        }
      }
    }
  }
}
