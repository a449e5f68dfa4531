/*
 * Shows the items of one Outlook folder in a Telerik grid, backed by a DataTable whose rows come
 * from the folder's Outlook table and are then filled with sync data from the sources mapped to
 * that folder. Each row holds hidden bookkeeping columns (Outlook id, record key, data item id),
 * fixed Outlook property columns chosen by the folder's item type, and one column per default view
 * field of the current remote schema. Change notices from Outlook and from source controllers are
 * queued under one lock and drained by ProcessUpdates, which is posted to the Outlook context.
 * Schema, mapping and filter changes trigger a full LoadData. Grid edits record row positions, and
 * CommitChanges writes those rows back through each linked source's schema when a row is validated
 * or the view is deactivated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Telerik.WinControls.UI;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.OutlookSupport;
using System.Runtime.Serialization;
using System.Resources;
using Outlook = Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.DA;
using System.Text.RegularExpressions;
using System.Collections;
using System.Windows.Forms.VisualStyles;
using Telerik.WinControls;

namespace Obvirio.Telvivex
{
  /// <summary>
  /// Owns event subscriptions on the Outlook Items collection, the controller manager and each
  /// hooked source controller. Dispose(true) removes those handlers, so an instance should be
  /// disposed when its grid goes away.
  /// </summary>
  class FolderGridSource : IDisposable
  {
    private ILogger Log;
    private readonly ModelAccess ModelAccess;

    private bool disposed = false;
    private RadGridView view;

    /// <summary>
    /// Remote schema of the first hooked source (empty when none). It decides the schema columns in
    /// both the DataTable and the grid, and it is replaced whenever any hooked source raises
    /// SchemaChanged.
    /// </summary>
    private RemoteSchema schema;
    private readonly ParseUtils parseUtils;

    private FolderController fc;
    /// <summary>
    /// Default item type of the folder; StandardColumns uses it to pick the contact columns, the
    /// task columns or none.
    /// </summary>
    private Outlook.OlItemType itemType;
    /// <summary>
    /// Entry ids in hex form; an empty sequence means every item in the folder is shown.
    /// </summary>
    private IEnumerable<string> itemIdFilter;
    /// <summary>
    /// Replaced by LimitToSources; a change in its contents triggers a reload.
    /// </summary>
    private IList<Guid> sourceIdFilter;

    private ParseUtils ParseUtils
    {
      get { return parseUtils; }
    }

    /// <summary>
    /// These properties read from AddinModule.Active on every access instead of caching the value
    /// in a field.
    /// </summary>
    private Microsoft.Office.Interop.Outlook.NameSpace Session
    {
      get { return AddinModule.Active.Session; }
    }

    private ControllerManager ControllerManager
    {
      get { return AddinModule.Active.ControllerManager; }
    }

    private IAtomicTxProvider AtxP
    {
      get { return AddinModule.Active.AtxP; }
    }

    private ISyncContext OutlookContext
    {
      get { return AddinModule.Active.OutlookContext; }
    }

    /// <summary>
    /// Names of the bookkeeping columns. InitDataColumns adds OutlookId, RecordKey and DataId to
    /// the table, and InitViewColumns binds the pinned status column to State.
    /// </summary>
    static class Keys
    {
      public const string OutlookId = "\x01olId";
      public const string DataId = "\u01DAtaId";
      public const string RecordKey = "\x01recordKey";
      public const string State = "\x01state";
    }
    /// <summary>
    /// Bound as the grid's DataSource; row positions in it double as the grid row indexes used by
    /// modifiedRows and OutlookIdAtIndex.
    /// </summary>
    private DataTable backing;
    /// <summary>
    /// Held in a field so the same collection that ItemChange was attached to can be detached in
    /// Dispose.
    /// </summary>
    private Outlook.Items outlookItems;
    private List<SourceController> hookedSources;

    /// <summary>
    /// Binds the folder's items to the grid with the schema of the folder's first source, hooks
    /// the grid, the controllers and the folder's item changes, then loads the rows.
    /// </summary>
    public FolderGridSource(RadGridView view, FolderController fc)
    {
      this.Log = LogManager.Create(typeof(FolderGridSource));
      this.ModelAccess = new ModelAccess();
      this.parseUtils = new ParseUtils();
      this.view = view;
      this.fc = fc;
      this.backing = new DataTable();
      this.updatedOutlookIds = new Queue<OutlookId>();
      this.updatedDataItemIds = new Queue<long>();
      this.modifiedRows = new HashSet<int>();
      this.itemIdFilter = new List<string>();
      this.sourceIdFilter = new List<Guid>();
      // categoryColumn is one static instance shared by both lists and by every FolderGridSource.
      this.standardTaskCols = new List<StandardColumn> {
        new StandardColumn { Title = "Subject", DataType = typeof(string), Property = Props.PrSubject },
        new StandardColumn { Title = "Due Date", DataType = typeof(DateTime), Property = Props.PidLidTaskEndDate, FormatString = "{0:d}" },
        categoryColumn };
      this.standardContactCols = new List<StandardColumn> {
        new StandardColumn { Title = "First Name", DataType = typeof(string), Property = Props.PrGivenName },
        new StandardColumn { Title = "Last Name", DataType = typeof(string), Property = Props.PrSurName },
        new StandardColumn { Title = "Company", DataType = typeof(string), Property = Props.PrCompanyName },
        new StandardColumn { Title = "E-mail", DataType = typeof(string), Property = Props.PidLidEmail1EmailAddress },
        categoryColumn };

      // The folder wrapper is disposed once the item type and Items collection are read; only
      // Items is kept.
      using (var folder = OutlookFX.GetFolder(Session, fc.FolderId))
      {
        this.itemType = folder.RCW.DefaultItemType;
        this.outlookItems = folder.RCW.Items;
      }
      this.outlookItems.ItemChange += outlookItems_ItemChange;

      this.hookedSources = ControllerManager.SourceControllersFor(fc).ToList();
      // Only the first source's schema is used, read inside a transaction; a folder with no
      // sources gets an empty RemoteSchema and therefore no schema columns.
      this.schema = AtxP.AtomicTx<RemoteSchema>(atx => hookedSources.Any() ? hookedSources.First().GetRemoteSchema(atx) : new RemoteSchema());
      foreach (var sc in hookedSources)
      {
        sc.SchemaChanged += this.sc_SchemaChanged;
        sc.ItemsChanged += this.sc_ItemsChanged;
      }
      ControllerManager.MappingChanged += cm_MappingChanged;

      // Bound before LoadData so that the layout extraction and column rebuild in LoadData act on
      // the live binding.
      view.DataSource = backing;
      view.QueryContinueDrag += view_QueryContinueDrag;
      view.GroupByChanged += view_GroupByChanged;
      view.CellEndEdit += view_CellEndEdit;
      view.CreateCell += view_CreateCell;
      view.CustomFiltering += view_CustomFiltering;
      view.CellValueChanged += view_CellValueChanged;
      view.RowValidated += view_RowValidated;

      LoadData();
    }

    /// <summary>
    /// Sets Continue whatever keys are pressed, so a drag started from the grid is not cancelled by
    /// the default Escape handling.
    /// </summary>
    private void view_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
    {
      e.Action = DragAction.Continue;
    }

    private void view_GroupByChanged(object sender, GridViewCollectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Guards both update queues; handlers on other threads enqueue while ProcessUpdates dequeues
    /// on the Outlook context.
    /// </summary>
    private object _lock_rowUpdates = new object();
    private Queue<OutlookId> updatedOutlookIds;
    private Queue<long> updatedDataItemIds;

    /// <summary>
    /// Builds an OutlookId from the changed item's entry and store ids and queues it.
    /// ProcessUpdates is posted only when the queue goes from empty to non-empty, so a burst of
    /// changes leads to one post until the queue is drained.
    /// </summary>
    private void outlookItems_ItemChange(object _item)
    {
      using (IOutlookItem item = OutlookItem.Take(_item))
      {
        var outlookId = new OutlookId(item.EntryID, item.StoreID);
        lock (_lock_rowUpdates)
        {
          var q = updatedOutlookIds;
          bool initiate_update = q.Count == 0;
          q.Enqueue(outlookId);
          if (initiate_update && q.Count > 0)
          {
            OutlookContext.Post(new Action(ProcessUpdates));
          }
        }
      }
    }

    /// <summary>
    /// Runs on the Outlook context and ignores notices for other folders and change types other
    /// than map and unmap. hookedSources keeps the list built in the constructor.
    /// </summary>
    private void cm_MappingChanged(ControllerManager sender, ControllerManager.MappingChangedEventArgs args)
    {
      OutlookContext.Post(new Action(() =>
      {
        if (args.FolderController == fc)
        {
          var sc = args.SourceController;
          switch (args.ChangeType)
          {
            case ControllerManager.MappingChangedEventArgs.ChangeTypes.SourceMappedToFolder:
              sc.SchemaChanged += this.sc_SchemaChanged;
              sc.ItemsChanged += this.sc_ItemsChanged;
              break;
            case ControllerManager.MappingChangedEventArgs.ChangeTypes.SourceUnmappedFromFolder:
              sc.SchemaChanged -= this.sc_SchemaChanged;
              sc.ItemsChanged -= this.sc_ItemsChanged;
              break;
          }
        }
      }));
    }

    /// <summary>
    /// The schema is taken from whichever source raised the event, not necessarily the first one,
    /// and the whole table and grid are then rebuilt.
    /// </summary>
    private void sc_SchemaChanged(SourceController sender, SourceController.SchemaChangedEventArgs args)
    {
      OutlookContext.Post(new Action(delegate
      {
        AtxP.AtomicTx(delegate(IAtomicTx atx)
        {
          this.schema = sender.GetRemoteSchema(atx);
        });
        LoadData();
      }));
    }

    /// <summary>
    /// Queues every modified data item id. The Count check matters here: an event with no ids
    /// leaves an empty queue unposted. Because each queue posts on its own empty-to-non-empty
    /// transition, ProcessUpdates can run twice, and the second run finds both queues drained.
    /// </summary>
    private void sc_ItemsChanged(SourceController sender, SourceController.ItemsChangedEventArgs args)
    {
      lock (_lock_rowUpdates)
      {
        var q = updatedDataItemIds;
        bool should_request = q.Count == 0;
        foreach (var di in args.ModifiedDataItems)
        {
          q.Enqueue(di);
        }
        if (should_request && q.Count > 0)
        {
          OutlookContext.Post(new Action(ProcessUpdates));
        }
      }
    }

    /// <summary>
    /// Empty out the changed values queue and then update all the rows as a unit, in one transaction.
    /// </summary>
    private void ProcessUpdates()
    {
      // Outlook changes are drained before data item changes. Any exception is logged instead of
      // being thrown into the posting context.
      try
      {
        ProcessOutlookItemUpdates();
        ProcessDataItemUpdates();
      }
      catch (Exception ex)
      {
        Log.Critical("Internal error", ex);
      }
    }

    /// <summary>
    /// Linear scan that returns the first row whose OutlookId compares equal, or null.
    /// </summary>
    private DataRow FindRowForOutlookId(OutlookId outlookId)
    {
      DataRow found = null;
      foreach (DataRow row in this.backing.Rows)
      {
        OutlookId outlookColumnId = (OutlookId)row[Keys.OutlookId];
        if (outlookId == outlookColumnId)
        {
          found = row;
          break;
        }
      }
      return found;
    }

    /// <summary>
    /// Rows without sync data hold DBNull in DataId and are skipped before the cast.
    /// </summary>
    private DataRow FindRowFromDataId(long targetDataId)
    {
      DataRow found = null;
      foreach (DataRow row in this.backing.Rows)
      {
        object idObject = row[Keys.DataId];
        if (idObject != DBNull.Value)
        {
          long id = (long)idObject;
          if (id == targetDataId)
          {
            found = row;
            break;
          }
        }
      }
      return found;
    }

    /// <summary>
    /// Takes one id at a time, holding the lock only for the dequeue, so change handlers can keep
    /// enqueueing while rows are looked up.
    /// </summary>
    private void ProcessOutlookItemUpdates()
    {
      // Returns null once the queue is empty, which ends the while loop.
      Func<OutlookId?> TakeChangedId = () =>
      {
        lock (_lock_rowUpdates)
        {
          if (updatedOutlookIds.Any())
            return updatedOutlookIds.Dequeue();
          else
            return null;
        }
      };
      OutlookId? maybeId;
      while ((maybeId = TakeChangedId()).HasValue)
      {
        OutlookId id = maybeId.Value;
        DataRow row = FindRowForOutlookId(id);
      }
    }

    private void ProcessDataItemUpdates()
    {
      // The map from source guid to controller is built once per drain from the sources currently
      // mapped to the folder.
      var sourceMap = ControllerManager.SourceControllerGuidMap(ControllerManager.SourceControllersFor(fc));
      while (true)
      {
        long updateId;
        lock (_lock_rowUpdates)
        {
          if (this.updatedDataItemIds.Count > 0)
          {
            updateId = this.updatedDataItemIds.Dequeue();
          }
          else
          {
            // Leaves the while loop; the lock is released on the way out.
            break;
          }
        }
        bool updated = false;
        DataRow row = FindRowFromDataId(updateId);
        // Ids with no matching row, such as filtered-out items, are dropped.
        if (row != null)
        {
          AtxP.AtomicTx(delegate(IAtomicTx atx)
          {
            // Called before any read, the same pattern LoadProperSyncData uses.
            atx.MustAbort();
            var dataItem = atx.Oh.FindById<DataItem>(updateId);
            SourceController sc;
            if (dataItem != null && sourceMap.TryGetValue(dataItem.SourceGuid, out sc))
            {
              RemoteSchema ts = sc.GetRemoteSchema(atx);
              // Remote and local serialized data are merged by DictionaryHelper.MergeLeft, then
              // typed by the item's own source schema, not this.schema.
              Dictionary<string, string> data = DictionaryHelper.MergeLeft(SourceController.DeserializeData(dataItem.RemoteData),
                                                                           SourceController.DeserializeData(dataItem.LocalData));
              IDictionary<string, object> results = SchemaHelper.ImportData(ts, data);
              // PopulateRow ignores keys that have no column in backing.
              PopulateRow(row, results);
              updated = true;
            }
          });
        }
        if (updated) continue; // We took an update, so go back for more.
      }
    }

    /// <summary>
    /// Grid row indexes, used directly as positions in backing.Rows; the set ignores repeated edits
    /// to the same row.
    /// </summary>
    private HashSet<int> modifiedRows; // Modified since last commit
    /// <summary>
    /// Commits every pending row, then starts a new set. If CommitItem throws, the set is not
    /// replaced, and the same indexes are tried again on the next commit.
    /// </summary>
    private void CommitChanges()
    {
      foreach (int index in modifiedRows)
      {
        var row = this.backing.Rows[index];
        OutlookId outlookId = (OutlookId)row[Keys.OutlookId];
        byte[] recordKey = (byte[])row[Keys.RecordKey];

        CommitItem(outlookId, recordKey, row);
      }
      modifiedRows = new HashSet<int>();
    }

    /// <summary>
    /// Finds the view item for the row by the folder's parent id and the record key, then writes
    /// the row to every active linked data item. For example, a row linked to items from two
    /// sources produces two UpdateData calls, each exported with that source's schema.
    /// </summary>
    private void CommitItem(OutlookId id, byte[] recordKey, DataRow row)
    {
      var scMap = ControllerManager.SourceControllerGuidMap(ControllerManager.SourceControllersFor(fc));
      AtxP.AtomicTx(delegate(IAtomicTx atx)
      {
        ViewItem vi = atx.Oh.FindFirst<ViewItem>(new ViewItem { ParentId = this.fc.ParentId, RecordKey = recordKey });
        if (vi != null)
        {
          IList<DataItemViewItem> dims = atx.Oh.Find<DataItemViewItem>(new DataItemViewItem { ViewItemId = vi.OID, LinkState = DataItemViewItem.LinkStates.Active });
          // Now we have the view item
          foreach (var dim in dims)
          {
            var di = atx.Oh.FindById<DataItem>(dim.DataItemId);
            SourceController sc;
            if (scMap.TryGetValue(di.SourceGuid, out sc))
            {
              RemoteSchema ts = sc.GetRemoteSchema(atx);
              // Get a value dictionary out of the data row.
              var data = ExtractRow(row, ts.DefaultViewFieldNames);
              var raw = SchemaHelper.ExportData(ts, data);

              this.ModelAccess.UpdateData(atx, sc, vi, di, raw, "");
            }
            else
            {
              // The linked item's source is not among the controllers currently mapped to this
              // folder, so that item is skipped.
              Log.Warning("No SC?");
            }
          }
        }
        else
        {
          Log.Warning("Could not find VI");
        }
      });
    }
    private void view_CellEndEdit(object sender, GridViewCellEventArgs e)
    {
      try
      {
        var editor = this.view.ActiveEditor as RadDateTimeEditorElement;
        if (editor != null)
        {
          var dt = editor.Value;
        }
      }
      catch (Exception ex)
      {
        Log.Critical(ex);
      }
    }

    private void view_CreateCell(object sender, GridViewCreateCellEventArgs e)
    {
    }

    private void view_CustomFiltering(object sender, GridViewCustomFilteringEventArgs e)
    {
    }

    /// <summary>
    /// Negative indexes, which do not belong to a data row, are not recorded.
    /// </summary>
    private void view_CellValueChanged(object sender, GridViewCellEventArgs e)
    {
      try
      {
        int rowIndex = e.RowIndex;
        if (rowIndex > -1)
        {
          modifiedRows.Add(rowIndex);
        }
      }
      catch (Exception ex)
      {
        Log.Critical("Internal error", ex);
      }
    }

    /// <summary>
    /// Commits all pending rows, not only the one just validated.
    /// </summary>
    private void view_RowValidated(object sender, RowValidatedEventArgs e)
    {
      try
      {
        CommitChanges();
      }
      catch (Exception ex)
      {
        Log.Critical("Internal error", ex);
      }
    }

    /// <summary>
    /// Lets the owner flush pending edits when the view loses focus; errors are logged, not thrown.
    /// </summary>
    public void ViewDeactivated()
    {
      try
      {
        CommitChanges();
      }
      catch (Exception ex)
      {
        Log.Critical("Internal error", ex);
      }
    }

    /// <summary>
    /// A null argument becomes an empty list. The data is reloaded only when
    /// EnumerableUtil.DataEquals reports a difference.
    /// </summary>
    public void LimitToSources(IEnumerable<Guid> sourceIds)
    {
      if (sourceIds == null) sourceIds = new List<Guid>();
      bool equal = EnumerableUtil.DataEquals(sourceIds, sourceIdFilter);
      if (!equal)
      {
        this.sourceIdFilter = sourceIds.ToList();
        LoadData();
      }
    }

    public void LimitToItems(IEnumerable<string> entryIds)
    {
      // Order-insensitive comparison: a filter of "B","A" followed by a call with "A","B" sorts
      // both to "A","B", so nothing reloads. A null argument always counts as different, so it
      // reloads with an empty filter.
      bool equal = itemIdFilter != null && entryIds != null && itemIdFilter.OrderBy(x => x).SequenceEqual(entryIds.OrderBy(x => x));
      if (!equal) {
        this.itemIdFilter = entryIds ?? new List<string>();
        LoadData();
      }
    }

    /// <summary>
    /// Returns null for an index outside backing.Rows, for example -1 or Rows.Count.
    /// </summary>
    public OutlookId? OutlookIdAtIndex(int index)
    {
      if (index >= 0 && index < backing.Rows.Count)
      {
        DataRow row = this.backing.Rows[index];
        return (OutlookId)row[Keys.OutlookId];
      }
      else
        return null;
    }

    private bool ShouldShowEntryId(string entryId)
    {
      // An empty filter shows every item; otherwise the hex entry id must appear in the filter
      // exactly.
      if (itemIdFilter.Count() == 0)
        return true;

      return itemIdFilter.Contains(entryId);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~FolderGridSource()
    {
      Dispose(false);
    }

    /// <summary>
    /// The disposed flag makes repeated calls no-ops. Handlers are removed only when called from
    /// Dispose(); the finalizer path only sets the flag.
    /// </summary>
    protected void Dispose(bool disposing)
    {
      // Check to see if Dispose has already been called.
      if (!this.disposed)
      {
        if (disposing)
        {
          outlookItems.ItemChange -= outlookItems_ItemChange;
          ControllerManager.MappingChanged -= cm_MappingChanged;
          foreach (var sc in hookedSources)
          {
            sc.SchemaChanged -= this.sc_SchemaChanged;
            sc.ItemsChanged -= this.sc_ItemsChanged;
          }
        }
        // Note disposing has been done.
        disposed = true;
      }
    }

    /// <summary>
    /// Disables the filter cell of combo box columns and re-enables it for other columns each time
    /// the cell element is attached to a column.
    /// </summary>
    public class MyFilterCell : Telerik.WinControls.UI.GridFilterCellElement
    {
      public MyFilterCell(Telerik.WinControls.UI.GridViewDataColumn column, Telerik.WinControls.UI.GridRowElement row)
        : base(column, row)
      {
      }
      public override void Attach(Telerik.WinControls.UI.GridViewColumn data, object context)
      {
        base.Attach(data, context);

        if(data is Telerik.WinControls.UI.GridViewComboBoxColumn)
        {
          this.Enabled = false;
        }
        else
        {
          this.Enabled = true;
        }
      }
    }

    private class StandardColumn
    {
      public string Title { get; set; }
      public string ColumnName
      {
        get
        {
          // Prefixes an underscore and strips every non-word character, so "Due Date" becomes
          // "_DueDate" and "E-mail" becomes "_Email".
          return "_" + Regex.Replace(this.Title, "\\W", "");
        }
      }
      public Prop Property { get; set; }
      public Type DataType { get; set; }
      public string FormatString { get; set; }
      public Func<object, object> Converter
      {
        get { return Converter_; }
        set { Converter_ = value; }
      }
      /// <summary>
      /// Identity by default, so a column's raw Outlook value goes into the DataTable unchanged.
      /// </summary>
      Func<object, object> Converter_ = (x) => x;
    }

    /// <summary>
    /// Keywords arrive as a string or a string array. An array is sorted and joined, so
    /// {"Work","Blue"} becomes "Blue, Work", and any other value, including null or DBNull, becomes
    /// "".
    /// </summary>
    private static StandardColumn categoryColumn =
      new StandardColumn {
        Title = "Categories",
        DataType = typeof(string),
        Converter = (data) =>
          {
            if (data is string)
              return data;
            else if (data is string[])
            {
              List<string> l = new List<string>(data as string[]);
              l.Sort();
              return string.Join(", ", l.ToArray());
            }
            else
              return "";
          },
        Property = Obvirio.Telvivex.OutlookSupport.Props.Keywords
      };

    private List<StandardColumn> standardContactCols;
    private List<StandardColumn> standardTaskCols;
    /// <summary>
    /// Contact and task folders get their fixed lists; any other item type gets a new empty list,
    /// so only bookkeeping and schema columns appear.
    /// </summary>
    private List<StandardColumn> StandardColumns
    {
      get
      {
        switch (itemType)
        {
          case Outlook.OlItemType.olContactItem:
            return standardContactCols;
          case Outlook.OlItemType.olTaskItem:
            return standardTaskCols;
          default:
            return new List<StandardColumn>();
        }
      }
    }

    /// <summary>
    /// Rebuilds the table's columns in a fixed order: bookkeeping, then standard, then schema
    /// fields. A schema internal name that repeats an earlier column name makes
    /// DataColumnCollection.Add throw a DuplicateNameException.
    /// </summary>
    public void InitDataColumns(DataTable data)
    {
      data.Columns.Clear();
      Tuple<string, Type>[] requiredColumns = {
        Tuple.Create(Keys.OutlookId, typeof(OutlookId)),
        Tuple.Create(Keys.RecordKey, typeof(byte[])),
        Tuple.Create(Keys.DataId, typeof(long)),
      };
      foreach (var rc in requiredColumns)
      {
        data.Columns.Add(new DataColumn()
        {
          Caption = rc.Item1,
          ColumnName = rc.Item1,
          DataType = rc.Item2
        });
      }
      foreach (var sc in StandardColumns)
      {
        data.Columns.Add(new DataColumn()
        {
          Caption = sc.Title,
          ColumnName = sc.ColumnName,
          DataType = sc.DataType
        });
      }
      foreach (IItemSchema iis in schema.DefaultViewFields)
      {
        if (iis is ItemSchema.UserGroup)
        {
          // Just never populate it.
          data.Columns.Add(new DataColumn()
          {
            Caption = iis.DisplayName,
            ColumnName = iis.InternalName,
            DataType = typeof(string)
          });
        }
        else
        {
          // ItemSchemaMapper chooses the CLR type for the field, which must match the values
          // PopulateRow stores.
          data.Columns.Add(new DataColumn()
          {
            Caption = iis.DisplayName,
            ColumnName = iis.InternalName,
            DataType = ItemSchemaMapper.GetInternalType(iis)
          });
        }
      }
    }

    // Initializes columns to default view
    private void InitViewColumns()
    {
      // The status column is pinned first, the standard columns are read-only, and each schema
      // column's grid type comes from CreateColumn. BestFit runs after each column has been added
      // to the grid.
      view.Columns.Clear();

      var synchColumn = new GridViewTextBoxColumn
        {
          AutoSizeMode = BestFitColumnMode.DisplayedDataCells,
          HeaderText = "S",
          Name = Keys.State.ToString(),
          FieldName = Keys.State.ToString(),
          IsPinned = true,
          AllowFiltering = true
        };
      view.Columns.Add(synchColumn);
      synchColumn.BestFit();

      foreach (StandardColumn sc in StandardColumns)
      {
        // Read-only because commits export only schema fields, never these Outlook properties.
        var gvc = new GridViewTextBoxColumn
        {
          AutoSizeMode = (BestFitColumnMode.DisplayedCells),
          HeaderText = sc.Title,
          Name = sc.ColumnName,
          FieldName = sc.ColumnName,
          FormatString = sc.FormatString,
          ReadOnly = true,
          AllowFiltering = true
        };
        view.Columns.Add(gvc);

        gvc.BestFit();
      }

      foreach (IItemSchema defaultView in schema.DefaultViewFields)
      {
        // CreateColumn picks the column class and editor type; header, name and field binding are
        // then set the same way for every field type.
        var gvc = CreateColumn(defaultView);

        gvc.AutoSizeMode = BestFitColumnMode.DisplayedCells;
        gvc.HeaderText = defaultView.DisplayName;
        gvc.Name = defaultView.InternalName;
        gvc.FieldName = defaultView.InternalName;

        view.Columns.Add(gvc);

        gvc.BestFit();
      }
    }

    // Mapping from a DataRow of the right columns to a dictionary of the raw, write-allowed values of a schema.
    private Dictionary<string, object> ExtractRow(DataRow row, IEnumerable<string> columnNames)
    {
      // Names with no column in the table are skipped. DBNull becomes null, and a field not found
      // in this.schema passes its value through unchanged.
      var result = new Dictionary<string, object>();
      var cols = row.Table.Columns;
      foreach (var name in columnNames)
      {
        int index = cols.IndexOf(name);
        if (index >= 0)
        {
          var col = cols[index];
          var value = row[name];
          var f = (this.schema.DefaultViewFields.FirstOrDefault(fm => fm.InternalName == name));
          if (f is ItemSchema.DateTime)
          {
            // For example, a stored 10:00 local time in a UTC+2 zone is sent as 08:00 UTC.
            DateTime? stored_time = value == DBNull.Value ? null : (DateTime?)value;
            // Row contains times in local-time, need to go to UTC.
            if (stored_time != null)
              result[name] = stored_time.Value.ToUniversalTime();
            else
              result[name] = null;
          }
          else if (!(f is ItemSchema.UserGroup)) // Never send it as it isn't writable.
            result[name] = value == DBNull.Value ? null : value;
        }
      }
      return result;
    }

    // Mapping to row from dictionary of raw values.
    private void PopulateRow(DataRow row, IDictionary<string, object> typed)
    {
      // Inverse of ExtractRow. Each field is written in its own try, so one bad value is logged
      // and leaves that cell unchanged while the other fields are still filled.
      foreach (var kvpField in typed)
      {
        int index = backing.Columns.IndexOf(kvpField.Key);
        if (index >= 0)
        {
          var col = backing.Columns[index];
          try
          {
            var f = (this.schema.DefaultViewFields.FirstOrDefault(fm => fm.InternalName == kvpField.Key));
            // The greedy pattern removes everything up to the last ";#", so "a;#b;#c" shows "c",
            // and a null value becomes "".
            if (f != null && f is ItemSchema.Calculated)
            {
              // Calculated values carry a ";#"-delimited prefix; only the part after the last one is shown.
              row[index] = Regex.Replace(kvpField.Value + "", @".*;#", "");
            }
            else if (f != null && f is ItemSchema.DateTime)
            {
              DateTime? utc = (DateTime?)kvpField.Value;
              // UTC values are shown in local time, and null becomes DBNull; a value that is not a
              // DateTime fails the cast and is logged.
              row[index] = utc != null ? (object)((DateTime)utc).ToLocalTime() : DBNull.Value;
            }
            else
            {
              row[index] = kvpField.Value ?? DBNull.Value;
            }
          }
          catch (Exception ex)
          {
            Log.Warning("Failed up populate row", ex);
          }
        }
      }
    }

    /// <summary>
    /// Loads the building blocks for the view (symbolic names based on column titles) for local uses.
    /// </summary>
    public void LoadData()
    {
      try
      {
        this.view.Enabled = false;

        // The layout is captured before Reset and reapplied after the columns are rebuilt, so the
        // user's column arrangement survives a reload.
        var layout = this.view.ExtractLayout();
        this.view.Reset();
        this.view.BeginUpdate();
        this.view.CloseEditor();
        // Clearing rows before InitDataColumns also removes the rows that modifiedRows and the
        // update lookups refer to.
        this.backing.Clear();
        InitDataColumns(backing);

        // Outlook rows must come first, because the sync data lookup keys on the record keys they
        // store.
        this.LoadOutlookData();
        this.LoadProperSyncData();

        InitViewColumns();
        this.view.ApplyLayout(layout);
      }
      finally
      {
        // Runs even if loading throws, so the grid is not left disabled; the exception still
        // reaches the caller.
        this.view.EndUpdate();
        this.view.Enabled = true;
      }

    }

    /// <summary>
    /// Returns null for an out-of-range index. The caller receives the IOutlookItem wrapper and
    /// must dispose it.
    /// </summary>
    public IOutlookItem ItemForRow(int index)
    {
      OutlookId? id = OutlookIdAtIndex(index);
      if (id.HasValue)
        return OutlookItem.Take(OutlookFX.GetItem(Session, id.Value));
      return null;
    }

    private void LoadOutlookData()
    {
      // Both the folder wrapper and the transient table wrapper are released when the load
      // finishes.
      using (var item = OutlookFX.GetFolder(Session, fc.FolderId))
      {
        var folder = item.RCW;
        using (var t = folder.GetTable().Transient())
        {
          LoadOutlookData(t.RCW);
        }
      }
    }

    private void LoadOutlookData(Outlook.Table table)
    {

      string entryIdName = Props.PrEntryId.Dasl;
      string syncIdName = Props.StsId.Dasl;
      string recordKeyName = Props.PrRecordKey.Dasl;
      string searchKeyName = Props.PrSearchKey.Dasl;
      // For a task folder the columns are the four base properties at 0 to 3, then Subject at 4,
      // Due Date at 5 and Categories at 6.
      List<string> baseDasls = new List<string> { entryIdName, syncIdName, recordKeyName, searchKeyName };

      IEnumerable<string> stdDasls = StandardColumns.Select(c => c.Property.Dasl);

      List<string> columnDasls = baseDasls.Concat(stdDasls).ToList();
      int entryIdInt = columnDasls.IndexOf(entryIdName);
      int syncIdInt = columnDasls.IndexOf(syncIdName);
      int recordKeyInt = columnDasls.IndexOf(recordKeyName);
      int searchKeyInt = columnDasls.IndexOf(searchKeyName);
      // A deferred query, so it is re-evaluated for every row the loop visits.
      var mappedStandards = StandardColumns.Select(c => new { ColInfo = c, Index = columnDasls.IndexOf(c.Property.Dasl) });
      using (var ct = table.Columns.Transient())
      {
        var columns = ct.RCW;
        // The table's columns are replaced with exactly these properties in this order, so the
        // second dimension of GetArray matches the positions in columnDasls.
        columns.RemoveAll();
        foreach (string dasl in columnDasls)
          columns.Add(dasl);
      }
      // An empty folder returns before GetArray and leaves the table with no rows.
      if (table.GetRowCount() == 0)
      {
        return;
      }

      var array = (Array)table.GetArray(table.GetRowCount());
      // GetArray returns a two-dimensional array of rows by columns, so the upper bound of
      // dimension 0 plus one is the number of rows returned.
      int rowLength = array.GetUpperBound(0) + 1;
      for (int i = 0; i < rowLength; i++)
      {
        byte[] entryId = (byte[])array.GetValue(i, entryIdInt);
        // Hex entry ids are compared with itemIdFilter, so filter entries must use the same hex
        // form.
        if (!ShouldShowEntryId(entryId.AsHexString()))
          continue;
        DataRow col = this.backing.NewRow();
        // The store id is left null for rows loaded from the table.
        col[Keys.OutlookId] = new OutlookId(entryId, null);
        col[Keys.RecordKey] = (byte[])array.GetValue(i, recordKeyInt);
        // A converter or type failure stops filling the remaining standard columns of that row,
        // but the row is still added.
        try
        {
          foreach (var stand in mappedStandards)
          {
            var info = stand.ColInfo;
            var value = array.GetValue(i, stand.Index);
            col[info.ColumnName] = info.Converter(value) ?? DBNull.Value;
          }
        }
        catch (Exception ex)
        {
          Log.Warning("Incomplete load of common values", ex);
        }
        this.backing.Rows.Add(col);
      }
    }

    /// <summary>
    /// For each row, finds the view item by parent id and record key and takes the first linked
    /// data item, with no LinkState filter. The row's DataId is set only when that item's source is
    /// mapped to the folder; other rows keep DBNull and are ignored by FindRowFromDataId.
    /// </summary>
    private void LoadProperSyncData()
    {
      var sourceMap = ControllerManager.SourceControllerGuidMap(ControllerManager.SourceControllersFor(fc));

      AtxP.AtomicTx(delegate(IAtomicTx atx)
      {
        atx.MustAbort();
        foreach (DataRow row in this.backing.Rows)
        {
          byte[] recordKey = (byte[])row[Keys.RecordKey];
          ViewItem vi = atx.Oh.FindFirst<ViewItem>(new ViewItem { ParentId = this.fc.ParentId, RecordKey = recordKey });
          if (vi != null)
          {
            var dataItems = atx.Oh.Find<DataItemViewItem>(new DataItemViewItem { ViewItemId = vi.OID });
            if (dataItems.Any())
            {
              var di = atx.Oh.FindById<DataItem>(dataItems.First().DataItemId);
              if (di != null)
              {
                SourceController sc;
                if (sourceMap.TryGetValue(di.SourceGuid, out sc))
                {
                  RemoteSchema ts = sc.GetRemoteSchema(atx);
                  Dictionary<string, string> data = DictionaryHelper.MergeLeft(SourceController.DeserializeData(di.RemoteData),
                                                                               SourceController.DeserializeData(di.LocalData));
                  IDictionary<string, object> results = SchemaHelper.ImportData(ts, data);
                  row[Keys.DataId] = di.OID;
                  PopulateRow(row, results);
                }
                else
                {
                  Log.Warning(String.Format("Unbound source ID: {0}", di.SourceGuid));
                }
              }
            }
          }
        }
      });
    }

    /// <summary>
    /// Grid combo box column that gives its cells the CustomComboBoxEditor.
    /// </summary>
    class CustomComboBoxColumn : Telerik.WinControls.UI.GridViewComboBoxColumn
    {
      public override Telerik.WinControls.UI.IInputEditor GetDefaultEditor()
      {
        return new CustomComboBoxEditor();
      }

      public override Type GetDefaultEditorType()
      {
        return typeof(CustomComboBoxEditor);
      }
    }

    /// <summary>
    /// Shows values with every ";" replaced by "---", so "a;b" is displayed as "a---b"; the getter
    /// returns the stored, replaced text.
    /// </summary>
    class CalculatedCell : Telerik.WinControls.UI.GridDataCellElement
    {
      public CalculatedCell(Telerik.WinControls.UI.GridViewColumn column, Telerik.WinControls.UI.GridRowElement row) :
          base(column, row)
      {
      }

      public override object Value
      {
        get
        {
          return base.Value;
        }
        set
        {
          string str = (string)value;
          base.Value = str.Replace(";", "---");
        }
      }
    }
    /// <summary>
    /// Separate type for Calculated fields; otherwise it behaves as a plain text box column.
    /// </summary>
    class CalculatedColumn : Telerik.WinControls.UI.GridViewTextBoxColumn
    {
    }

    /// <summary>
    /// The editor's value is the text of its editor element rather than the selected item, and
    /// EndEdit copies that text back into the base value after the base commit.
    /// </summary>
    class CustomComboBoxEditor : Telerik.WinControls.UI.RadDropDownListEditor
    {
      private RadDropDownListEditorElement EditorElement
      {
        get { return base.EditorElement as RadDropDownListEditorElement; }
      }

      private CustomComboBoxColumn ColumnInfo
      {
        get
        {
          GridCellElement cell = this.OwnerElement as GridCellElement;
          return cell.ColumnInfo as CustomComboBoxColumn;
        }
      }

      public override void Initialize(object owner, object value)
      {
        base.Initialize(owner, value);

        // Concatenating with "" turns a null value into empty text.
        EditorElement.Text = "" + value;
      }

      public override void BeginEdit()
      {
        base.BeginEdit();
        // The style is set after base.BeginEdit, and DropDownList limits entry to the listed
        // options; the text is then reloaded from the current value.
        DropDownStyle = RadDropDownStyle.DropDownList;
        this.EditorElement.AutoCompleteMode = AutoCompleteMode.Suggest;
        DropDownSizingMode = SizingMode.RightBottom;
        EditorElement.Text = base.Value + "";
      }

      public override bool EndEdit()
      {

        bool result = base.EndEdit();

        base.Value = EditorElement.Text;
        return result;
      }

      public override object Value
      {
        get
        {
          return EditorElement.Text;
        }
        set
        {
          base.Value = value;
        }
      }
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Boolean item)
    {
      var newCol = new GridViewCheckBoxColumn();
      newCol.DataType = typeof(bool);

      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Number item)
    {
      var newCol = new GridViewDecimalColumn();
      newCol.DataType = typeof(decimal);
      string formatString = ParseUtils.DecimalToFixedFormat(item.DecimalPlaces, false);
      // " %" sits outside the braces as literal text, so the number is shown unscaled with a
      // percent sign after it, not multiplied by 100.
      if (item.IsPercent)
        newCol.FormatString = "{0:" + formatString + "} %";
      else
        newCol.FormatString = "{0:" + formatString + "}";

      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Text item)
    {
      var newCol = new GridViewTextBoxColumn();
      newCol.DataType = typeof(string);
      newCol.AllowFiltering = true;
      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Note item)
    {
      var newCol = new GridViewTextBoxColumn();
      newCol.DataType = typeof(string);
      newCol.AllowFiltering = true;
      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Choice item)
    {
      GridViewComboBoxColumn newCol = new GridViewComboBoxColumn();
      newCol.DataType = typeof(ChoiceValue);
      newCol.DataTypeConverter = new TypeInterop.ChoiceValueConverter();
      newCol.DataSource = item.Options ?? new List<string>();
      // Filtering is off, matching MyFilterCell, which disables filter cells for combo box
      // columns.
      newCol.AllowFiltering = false;
      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.Lookup item)
    {
      GridViewComboBoxColumn newCol = new GridViewComboBoxColumn();
      // Read-only with no option list, so lookup values are only displayed through
      // LookupValueConverter.
      newCol.ReadOnly = true;
      newCol.DataType = typeof(string);
      newCol.DataTypeConverter = new TypeInterop.LookupValueConverter();
      newCol.AllowFiltering = false;
      return newCol;
    }

    private GridViewDataColumn _CreateColumn(ItemSchema.DateTime item)
    {
      var newCol = new GridViewDateTimeColumn();
      newCol.DataType = typeof(DateTime);
      // The pattern comes from the thread culture at column creation; under en-US a date-and-time
      // column uses "M/d/yyyy h:mm tt".
      var cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
      var format = cultureInfo.DateTimeFormat;
      if (item.DateOnly)
      {
        newCol.Format = DateTimePickerFormat.Custom;
        newCol.CustomFormat = format.ShortDatePattern;
      }
      else
      {
        newCol.Format = DateTimePickerFormat.Custom;
        newCol.CustomFormat = format.ShortDatePattern + " " + format.ShortTimePattern;
      }
      newCol.AllowFiltering = true;
      return newCol;
    }
    private GridViewDataColumn _CreateColumn(ItemSchema.UserGroup item)
    {
      var newCol = new GridViewTextBoxColumn();
      newCol.DataType = typeof(string);
      // Read-only, in line with ExtractRow never sending UserGroup values back.
      newCol.ReadOnly = true;
      newCol.AllowFiltering = true;
      return newCol;
    }
    private GridViewDataColumn _CreateColumn(ItemSchema.Calculated item)
    {
      CalculatedColumn newCol = new CalculatedColumn();
      newCol.DataType = typeof(string);
      newCol.ReadOnly = true;
      newCol.AllowFiltering = true;
      return newCol;
    }

    private GridViewDataColumn CreateColumn(IItemSchema item)
    {
      // The first matching type test wins. An unrecognized field type gets a plain string text box
      // column.
      if (item is ItemSchema.Text) return _CreateColumn((ItemSchema.Text)item);
      else if (item is ItemSchema.Note) return _CreateColumn((ItemSchema.Note)item);
      else if (item is ItemSchema.Boolean) return _CreateColumn((ItemSchema.Boolean)item);
      else if (item is ItemSchema.Choice) return _CreateColumn((ItemSchema.Choice)item);
      else if (item is ItemSchema.Lookup) return _CreateColumn((ItemSchema.Lookup)item);
      else if (item is ItemSchema.Number) return _CreateColumn((ItemSchema.Number)item);
      else if (item is ItemSchema.DateTime) return _CreateColumn((ItemSchema.DateTime)item);
      else if (item is ItemSchema.UserGroup) return _CreateColumn((ItemSchema.UserGroup)item);
      else if (item is ItemSchema.Calculated) return _CreateColumn((ItemSchema.Calculated)item);
      else return new GridViewTextBoxColumn { DataType = typeof(string) };
    }
  }
}
