/*
 * Lists the database's schema changes as an ordered sequence and holds the SQLite DDL each one
 * runs. GetSchemaUpdates lazily yields SchemaUpdate values. Each pairs a GUID string and a
 * description with a delegate bound to one method of a private SchemaSupport instance. Each such
 * method receives the entry and a LiteOh, builds commands through its CreateTableCommand,
 * AddColumnCommand or NewCommand, and runs them with ExecuteNonQuery. The yield order is what
 * counts: later entries alter tables, columns and indexes made by earlier ones, while the order of
 * methods inside SchemaSupport has no effect.
 */
using System.Data.SQLite;
using System.Collections.Generic;

using SchemaUpdateInfo = Obvirio.Telvivex.DA.SchemaUpdater.SchemaUpdate;

namespace Obvirio.Telvivex.DA {
  public class SchemaUpdaters {
    /// <summary>
    /// As an iterator, this body runs only when the sequence is enumerated, and each enumeration
    /// builds a new SchemaSupport. Entries come out in the order written, and several need objects
    /// that earlier entries create, so an entry moved ahead of its prerequisites would run DDL
    /// against a table, column or index that does not exist yet.
    /// </summary>
    public static IEnumerable<SchemaUpdateInfo> GetSchemaUpdates() {
      // SchemaSupport keeps no fields, so this one instance backs every delegate below.
      var Updaters = new SchemaSupport();

      yield return new SchemaUpdateInfo("{9C2C1CA4-C5C4-4317-862B-A151EE8A6A24}", "create CoreState",
        new SchemaUpdater.UpdateDelegate(Updaters.CoreState_CreateTable));

      // 1.1 data:
      yield return new SchemaUpdateInfo("{EE644069-6268-42FA-8836-287684812158}", "create Stores",
        new SchemaUpdater.UpdateDelegate(Updaters.Stores_CreateTable));

      yield return new SchemaUpdateInfo("{63814692-446D-4C56-BB81-11FA8C14DBAA}", "create Parents",
        new SchemaUpdater.UpdateDelegate(Updaters.Parents_CreateTable));

      // Must follow create Parents, the table it indexes.
      yield return new SchemaUpdateInfo("{CDD547BB-4003-4DFF-96AE-0A8F84B71A11}", "add Parents index (store,identity)",
        new SchemaUpdater.UpdateDelegate(Updaters.Parents_StoreIdentityIndex));

      yield return new SchemaUpdateInfo("{17976B77-83FD-4448-A6AD-1B5DB29F90DB}", "create ManagedSettings",
        new SchemaUpdater.UpdateDelegate(Updaters.ManagedSettings_CreateTable));

      // Must follow create ManagedSettings, whose two nullable columns it indexes.
      yield return new SchemaUpdateInfo("{796730C8-B42F-437E-82B6-F9D53F7F7ECB}", "add ManagedSettings index (parent,source)",
        new SchemaUpdater.UpdateDelegate(Updaters.ManagedSettings_ParentSourceIndex));

      // 1.2 data:
      yield return new SchemaUpdateInfo("{0F0C1947-D503-4F1F-91C9-3606F19D06FC}", "create Groups",
        new SchemaUpdater.UpdateDelegate(Updaters.Groups_CreateTable));

      yield return new SchemaUpdateInfo("{FCEB0134-3BAA-44E5-891A-9EAE97FD3464}", "create Users",
        new SchemaUpdater.UpdateDelegate(Updaters.Users_CreateTable));

      yield return new SchemaUpdateInfo("{0C8A530B-604A-4523-9C6F-B867075208DC}", "create GroupsUsers",
        new SchemaUpdater.UpdateDelegate(Updaters.GroupsUsers_CreateTable));

      yield return new SchemaUpdateInfo("{1255D7ED-1869-41A9-93E9-F32F96D12FF0}", "create LookupValues",
        new SchemaUpdater.UpdateDelegate(Updaters.LookupValues_CreateTable));

      // 1.3 data:
      yield return new SchemaUpdateInfo("{7B83A684-0716-4D8C-940C-D126901DB4C4}", "create Sources",
        new SchemaUpdater.UpdateDelegate(Updaters.Sources_CreateTable));

      yield return new SchemaUpdateInfo("{1DC94C48-94C3-46D4-BCF3-A7605B8B2FA3}", "create Parents_Sources",
        new SchemaUpdater.UpdateDelegate(Updaters.Parents_Sources_CreateTable));

      yield return new SchemaUpdateInfo("{08999230-3B62-4CCB-8A26-54A2287DE7D7}", "create Views",
        new SchemaUpdater.UpdateDelegate(Updaters.Views_CreateTable));

      yield return new SchemaUpdateInfo("{AE4F2EB2-55BF-482D-AFF0-C9B1E1D11682}", "create ViewItems",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_CreateTable));

      // Must follow create ViewItems; the 1.4 entry further down drops and rebuilds this same
      // index.
      yield return new SchemaUpdateInfo("{832A924C-3D81-4371-9AD7-92AF45A4C314}", "create ViewItems index (parent, record)",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_ParentRecordIndex));

      yield return new SchemaUpdateInfo("{5FD19C55-30DC-44F1-9DE4-B4756D1D0C23}", "add ViewItems sync columns",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_AddSyncColumns));

      yield return new SchemaUpdateInfo("{38C3E75B-E6D1-4A77-ACAF-6269D204855B}", "create ViewItems_Views",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_Views_CreateTable));
      
      yield return new SchemaUpdateInfo("{2E0324E5-87B0-4456-91D5-B345701ED59B}", "create DataItems",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_CreateTable));

      // Adds columns to the table created just above, so it has to stay after create DataItems.
      yield return new SchemaUpdateInfo("{67E78CBF-8313-47be-A4CC-3D6280D99819}", "alter DataItems attachments",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_AddAttachmentColumns));

      yield return new SchemaUpdateInfo("{81EA3DA8-BCAD-44B1-A25A-0F1D95AEF9F7}", "create DataItems_ViewItems",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_ViewItems_CreateTable));

      // Needs both create DataItems_ViewItems and create ViewItems first: it rebuilds the former
      // and fills its new parentId column by joining the old rows to ViewItems.
      yield return new SchemaUpdateInfo("{A7312068-DBD8-4CF6-9C30-F20451352B5A}", "alter DataItems_ViewItems 1.3.4",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_ViewItems_AlterTable));

      yield return new SchemaUpdateInfo("{375CF2A6-D1A6-4509-BAFD-25AE29E15552}", "add DataItems index (source,id)",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_SourceItemIndex));

      yield return new SchemaUpdateInfo("{816EFB55-FA23-4D11-B59B-78390E4BCA0B}", "create DataItems_Views",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_Views_CreateTable));

      yield return new SchemaUpdateInfo("{E18CCC32-C7A6-4CAF-93B6-64DE324BB3BC}", "create SyncStates",
        new SchemaUpdater.UpdateDelegate(Updaters.SyncStates_CreateTable));

      yield return new SchemaUpdateInfo("{575074E8-B267-4A12-B5F8-524887D8BC36}", "create SourceSchemas",
        new SchemaUpdater.UpdateDelegate(Updaters.SourceSchemas_CreateTable));

      // 1.4 data:
      yield return new SchemaUpdateInfo("{707DF699-E202-4494-9914-A68D926F3E05}", "add ViewItems recurrence exception columns",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_AddRecurenceColumns));

      // Depends on the entry just above, which adds the exceptionDate column this rebuilt index
      // names.
      yield return new SchemaUpdateInfo("{7482E5A4-3D57-4A6C-9C20-AB5A14446B5C}", "alter ViewItems index (parent, record, exception)",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_AlterParentRecordIndex));

      yield return new SchemaUpdateInfo("{32808653-F5CB-4407-A44F-FA8904EFF44D}", "add DataItems master item column",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_AddMasterDataItemColumn));

      yield return new SchemaUpdateInfo("{9009B9C5-F8FC-44E0-9EAC-59454DC3D233}", "add DataItems recurrence exception column",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_AddExceptionDateColumn));

      // Needs seriesItemId and exceptionDate, both added by the recurrence-columns entry above.
      yield return new SchemaUpdateInfo("{E9CAA8DC-0518-4F43-8E37-1A33D87FFDF4}", "add ViewItems series index",
        new SchemaUpdater.UpdateDelegate(Updaters.ViewItems_AddSeriesItemsIndex));

      // Indexes parentId, a column DataItems_ViewItems has only after the alter
      // DataItems_ViewItems 1.3.4 entry.
      yield return new SchemaUpdateInfo("{628EE3BC-D2A5-487C-BF71-92CEEBC87B1B}", "add DataItems_ViewItems DataItems/Parents index",
        new SchemaUpdater.UpdateDelegate(Updaters.DataItems_ViewItems_DataItemPerParentIndex));

      // hook:
      yield return new SchemaUpdateInfo("{9FE0FCE5-D9DB-4DA5-B7D6-8CB156238802}", "hook-point 1.3.3-release",
        new SchemaUpdater.UpdateDelegate(Updaters.UpdateHookPoint));
    }

    /// <summary>
    /// Table methods pass CreateTableCommand the table name followed by one string per column
    /// definition or table constraint, such as unique (...) or primary key (...).
    /// </summary>
    private class SchemaSupport {
      public void CoreState_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // In SQLite an integer primary key autoincrement column aliases the rowid and never reuses
        // an id, even after the highest row is deleted.
        var cmd = oh.CreateTableCommand("CoreState",
          "coreStateId integer primary key autoincrement",
          "name text not null",
          "value blob");
        cmd.ExecuteNonQuery();
      }

      // 1.2 schema:

      public void Groups_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("sp_groups",
          "group_oid integer primary key autoincrement",
          "site_oid integer not null",
          "sp_group_id integer not null",
          "group_name text not null",
          "last_group_fetch real",
          "group_fetch_status text");
        cmd.ExecuteNonQuery();
      }

      public void Users_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("sp_users",
          "user_oid integer primary key autoincrement",
          "sp_user_id integer not null",
          "display_name text not null",
          "email text not null");
        cmd.ExecuteNonQuery();
      }

      public void GroupsUsers_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // The unique (group_oid, user_oid) constraint allows each group and user pairing once;
        // inserting the same pair again fails with a constraint error.
        var cmd = oh.CreateTableCommand("sp_groups_users",
          "group_user_oid integer primary key autoincrement",
          "group_oid integer not null",
          "user_oid integer not null",
          "unique (group_oid, user_oid)");
        cmd.ExecuteNonQuery();
      }

      public void LookupValues_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // Rows need only sourceId and fieldName; updatePeriod takes its default when an insert
        // leaves it out.
        var cmd = oh.CreateTableCommand("LookupValues",
          "lookupId integer primary key autoincrement",
          "sourceId int not null",
          "fieldName text not null",
          "updateToken text",
          "updatePeriod int not null default 86400000",
          "lastUpdatedAt int",
          "data blob");
        cmd.ExecuteNonQuery();
      }

      public void Stores_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // identityKey is unique across the whole table, unlike Parents, where the index below
        // makes it unique only per store.
        var cmd = oh.CreateTableCommand("Stores",
          "storeId integer primary key autoincrement",
          "name text not null",
          "identityKey text not null unique");
        cmd.ExecuteNonQuery();
      }

      public void Parents_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("Parents",
          "parentId integer primary key autoincrement",
          "storeId int not null",
          "identityKey text not null",
          "path text not null");
        cmd.ExecuteNonQuery();
      }

      public void Parents_StoreIdentityIndex(SchemaUpdateInfo info, LiteOh oh) {
        // Uniqueness is per (storeId, identityKey) pair: rows (1, 'a') and (2, 'a') coexist, but a
        // second (1, 'a') fails. Building the index on a table that already holds such a duplicate
        // fails too.
        var cmd = oh.NewCommand("create unique index idx_Parents_StoreIdentity on Parents (storeId asc, identityKey asc)");
        cmd.ExecuteNonQuery();
      }

      public void ManagedSettings_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("ManagedSettings",
          "settingId integer primary key autoincrement",
          "folderEntryId text",
          "sourceGuid text",
          "settingType text not null",
          "appliedSettings blob",
          "appliedHash blob",
          "targetSettings blob",
          "targetHash blob",
          "settingState int not null default 0");
        cmd.ExecuteNonQuery();
      }

      public void ManagedSettings_ParentSourceIndex(SchemaUpdateInfo info, LiteOh oh) {
        // SQLite treats NULLs as distinct in a unique index, so only rows where both folderEntryId
        // and sourceGuid are non-null are limited to one per pair.
        var cmd = oh.NewCommand("create unique index idx_ManagedSettings_ParentSource on ManagedSettings (folderEntryId, sourceGuid)");
        cmd.ExecuteNonQuery();
      }

      // 1.3 schema:

      public void Sources_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("Sources",
          "sourceId integer primary key autoincrement",
          "sourceGuid blob not null",
          "provider text not null",
          "source text not null",
          "identifier text not null");
        cmd.ExecuteNonQuery();
      }

      public void Parents_Sources_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // isActive and actions default to 0 when an insert leaves them out.
        var cmd = oh.CreateTableCommand("Parents_Sources",
          "parentSourceId integer primary key autoincrement",
          "parentId int not null",
          "sourceGuid blob not null",
          "isActive int not null default 0",
          "actions int not null default 0");
        cmd.ExecuteNonQuery();
      }

      public void Views_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("Views",
          "viewId integer primary key autoincrement",
          "sourceId int not null",
          "identifier text not null");
        cmd.ExecuteNonQuery();
      }

      public void ViewItems_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // recordKey, assocKey, outlookLastmodAt and manifestSig are nullable; ViewItem.Load reads
        // a NULL outlookLastmodAt as 0.
        var cmd = oh.CreateTableCommand("ViewItems",
          "viewItemId integer primary key autoincrement",
          "parentId int not null",
          "recordKey blob null",
          "assocKey blob null",
          "outlookLastmodAt int null",
          "manifestSig blob null",
          "syncInfo int not null default 0");
        cmd.ExecuteNonQuery();
      }

      // 13.3 change 1:
      public void ViewItems_ParentRecordIndex(SchemaUpdateInfo info, LiteOh oh) {
        // Because recordKey is nullable and NULLs count as distinct, any number of rows under one
        // parentId may lack a recordKey; non-null keys must be unique per parent.
        var cmd = oh.NewCommand("create unique index idx_ViewItems_Parent on ViewItems (parentId, recordKey)");
        cmd.ExecuteNonQuery();
      }

      // 14 change 1:
      public void ViewItems_AlterParentRecordIndex(SchemaUpdateInfo info, LiteOh oh) {
        // The drop comes first because the replacement reuses the name idx_ViewItems_Parent, and
        // index names must be unique within a SQLite database.
        oh.NewCommand("drop index idx_ViewItems_Parent").ExecuteNonQuery();
        // With exceptionDate added, one parentId and recordKey may appear on several rows that
        // differ only in exceptionDate; a row whose exceptionDate is NULL is never rejected by
        // this index.
        oh.NewCommand("create unique index idx_ViewItems_Parent on ViewItems (parentId, recordKey, exceptionDate)").ExecuteNonQuery();
      }

      // 13.3 change 2:
      public void ViewItems_AddSyncColumns(SchemaUpdateInfo info, LiteOh oh) {
        // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given; existing
        // rows take 0.
        oh.AddColumnCommand("ViewItems", "updateItem int not null default 0").ExecuteNonQuery();

        oh.AddColumnCommand("ViewItems", "updateModel int not null default 0").ExecuteNonQuery();
      }

      // 14 change 2:
      public void ViewItems_AddRecurenceColumns(SchemaUpdateInfo info, LiteOh oh) {
        // Both columns are nullable, so rows already in ViewItems get NULL for them.
        oh.AddColumnCommand("ViewItems", "seriesItemId int null").ExecuteNonQuery();

        oh.AddColumnCommand("ViewItems", "exceptionDate int null").ExecuteNonQuery();
      }

      // 14 change 3:
      public void ViewItems_AddSeriesItemsIndex(SchemaUpdateInfo info, LiteOh oh) {
        // Rows with a NULL seriesItemId or exceptionDate are not constrained; otherwise each
        // exceptionDate may appear once per seriesItemId.
        oh.NewCommand("create unique index idx_ViewItems_SeriesItems on ViewItems (seriesItemId, exceptionDate)").ExecuteNonQuery();
      }

      public void ViewItems_Views_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // The composite primary key stores each viewItemId and viewId pair once, with no separate
        // id column.
        var cmd = oh.CreateTableCommand("ViewItems_Views",
          "viewItemId int not null",
          "viewId int not null",
          "viewState int not null",
          "primary key (viewItemId, viewId)");
        cmd.ExecuteNonQuery();
      }

      public void DataItems_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // sourceGuid is required and remoteId is optional; the version, timestamp, actions and
        // issues columns default to 0.
        var cmd = oh.CreateTableCommand("DataItems",
          "dataItemId integer primary key autoincrement",
          "sourceGuid blob not null",
          "remoteId int",
          "remoteData blob",
          "remoteVer int not null default 0",
          "localData blob",
          "localVer int not null default 0",
          "lastDownsyncAt int not null default 0",
          "lastUpsyncAt int not null default 0",
          "actions int not null default 0",
          "issues int not null default 0");
        cmd.ExecuteNonQuery();
      }

      public void DataItems_AddAttachmentColumns(SchemaUpdateInfo info, LiteOh oh) {
        // Separate statements, since SQLite's ADD COLUMN adds a single column per ALTER TABLE.
        oh.AddColumnCommand("DataItems", "attachmentsInfo text").ExecuteNonQuery();

        oh.AddColumnCommand("DataItems", "attUpsyncData text").ExecuteNonQuery();

        oh.AddColumnCommand("DataItems", "attDownSyncData text").ExecuteNonQuery();
      }

      public void DataItems_AddSyncInfoColumn(SchemaUpdateInfo info, LiteOh oh) {
        oh.AddColumnCommand("DataItems", "syncInfo int not null default 0").ExecuteNonQuery();
      }

      public void DataItems_SourceItemIndex(SchemaUpdateInfo info, LiteOh oh) {
        // Rows with a NULL remoteId never collide here; rows that have a remoteId must be unique
        // per sourceGuid.
        var cmd = oh.NewCommand("create unique index idx_DataItems_SourceItem on DataItems (sourceGuid, remoteId)");
        cmd.ExecuteNonQuery();
      }

      // 14 change 4:
      public void DataItems_AddMasterDataItemColumn(SchemaUpdateInfo info, LiteOh oh) {
        oh.AddColumnCommand("DataItems", "masterItemId int null").ExecuteNonQuery();
      }

      // 14 change 5:
      public void DataItems_AddExceptionDateColumn(SchemaUpdateInfo info, LiteOh oh) {
        // Unlike ViewItems.exceptionDate, this column is NOT NULL, so existing DataItems rows take
        // 0.
        oh.AddColumnCommand("DataItems", "exceptionDate int not null default 0").ExecuteNonQuery();
      }

      public void DataItems_ViewItems_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // isConnected has no default, so every insert must supply it.
        var cmd = oh.CreateTableCommand("DataItems_ViewItems",
          "dvItemId integer primary key autoincrement",
          "dataItemId int not null",
          "viewItemId int not null",
          "isConnected int not null",
          "dataItemSyncedAt int not null default 0",
          "state int not null default 0");
        cmd.ExecuteNonQuery();
      }

      public void DataItems_ViewItems_AlterTable(SchemaUpdateInfo info, LiteOh oh) {
        // Renaming first frees the name DataItems_ViewItems for the new table while keeping the
        // old rows readable for the copy, so these four steps must run in this order.
        oh.NewCommand("ALTER TABLE DataItems_ViewItems RENAME TO OLD_DataItems_ViewItems").ExecuteNonQuery();

        // The new layout makes viewItemId nullable, adds a required parentId, and renames
        // isConnected to linkState and dataItemSyncedAt to daSyncedAt.
        oh.CreateTableCommand("DataItems_ViewItems",
          "dvItemId integer primary key autoincrement",
          "dataItemId int not null",
          "viewItemId int null",
          "parentId int not null",
          "linkState int not null default 0",
          "daSyncedAt int not null default 0",
          "state int not null default 0").ExecuteNonQuery();

        // dvItemId is copied explicitly so existing ids survive. The inner JOIN takes parentId
        // from each row's ViewItems entry: an old row with viewItemId 7 gets the parentId of
        // ViewItems row 7. An old row with no matching ViewItems row is not copied and is gone
        // once the old table is dropped.
        var migrateSql = "\r\nINSERT INTO DataItems_ViewItems\r\n" +
          "      (dvItemId,    dataItemId,    viewItemId,    parentId,    linkState,   daSyncedAt,       state)\r\n" +
          "SELECT DV.dvItemId, DV.dataItemId, DV.viewItemId, VI.parentId, isConnected, dataItemSyncedAt, state\r\n" +
          " FROM OLD_DataItems_ViewItems DV\r\n" +
          " JOIN ViewItems VI\r\n" +
          "   ON VI.viewItemId = DV.viewItemId";

        oh.NewCommand(migrateSql).ExecuteNonQuery();

        // Runs only after the copy, as the last step.
        oh.NewCommand("DROP TABLE OLD_DataItems_ViewItems").ExecuteNonQuery();
      }

      // 14 change 6:
      public void DataItems_ViewItems_DataItemPerParentIndex(SchemaUpdateInfo info, LiteOh oh) {
        // Allows one link per dataItemId within each parentId; it relies on the migration above
        // having filled parentId.
        oh.NewCommand("CREATE UNIQUE INDEX idx_DataItems_ViewItems_DataItemPerParent ON DataItems_ViewItems (parentId, dataItemId)").ExecuteNonQuery();
      }

      public void DataItems_Views_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        // Every column is NOT NULL with no default, so inserts must supply all six values.
        var cmd = oh.CreateTableCommand("DataItems_Views",
          "dataItemId int not null",
          "viewId int not null",
          "conflictState int not null",
          "syncState int not null",
          "actionState int not null",
          "lastDownsyncAt int not null",
          "primary key (dataItemId, viewId)");
        cmd.ExecuteNonQuery();
      }

      public void SyncStates_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("SyncStates",
          "syncState_id integer primary key autoincrement",
          "sourceId int not null",
          "lastDownsyncAt int",
          "lastUpsyncAt int",
          "lastChangeToken text");
        cmd.ExecuteNonQuery();
      }

      // 14 change 7:
      public void Schemas_DropTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.NewCommand("drop table Schemas");
        cmd.ExecuteNonQuery();
      }

      // 14 change 8:
      public void SourceSchemas_CreateTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.CreateTableCommand("SourceSchemas",
          "schemaId integer primary key autoincrement",
          "sourceId int not null",
          "schema blob",
          "status int not null default 0");
        cmd.ExecuteNonQuery();
      }

      // 14 release change
      public void LookupValues_AlterTable(SchemaUpdateInfo info, LiteOh oh) {
        var cmd = oh.NewCommand("drop table lookup_values");
        cmd.ExecuteNonQuery();

        // attempt to recreate the table in case deployments were not upgraded:
        var createCmd = oh.CreateTableCommand("LookupValues",
          "lookupId integer primary key autoincrement",
          "sourceId int not null",
          "fieldName text not null",
          "updateToken text",
          "updatePeriod int not null default 86400000",
          "lastUpdatedAt int",
          "data blob");
        createCmd.ExecuteNonQuery();
      }

      /// <summary>
      /// Does no work; its entry only holds a fixed place in the update sequence.
      /// </summary>
      public void UpdateHookPoint(SchemaUpdateInfo info, LiteOh oh) {
        // for hard release schemas
      }
    }
  }
}
