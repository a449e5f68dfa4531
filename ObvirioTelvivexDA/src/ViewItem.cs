/*
 * Holds one ViewItems row as an ObjectBase property bag keyed by the column-name strings below.
 * Load copies each column from a RecordReader into the bag and OID, and the properties then turn
 * stored integers into bools, flags and UTC DateTimes, with 0 standing for an absent date.
 */
using System;

namespace Obvirio.Telvivex.DA {
  public class ViewItem : ObjectBase {
    /// <summary>
    /// Each string is both the bag key and the column name Load reads, so it must match the
    /// ViewItems column exactly.
    /// </summary>
    private static readonly string _viewItemId      = "viewItemId";
    private static readonly string _parentId        = "parentId";
    private static readonly string _recordKey       = "recordKey";
    private static readonly string _assocKey        = "assocKey";
    private static readonly string _syncInfo        = "syncInfo";
    private static readonly string _outlookLastModAt = "outlookLastmodAt";
    private static readonly string _manifestSig     = "manifestSig";
    private static readonly string _updateItem      = "updateItem";
    private static readonly string _updateModel     = "updateModel";
    private static readonly string _seriesItemId    = "seriesItemId";
    private static readonly string _exceptionDate   = "exceptionDate";

    /// <summary>
    /// Flags combine: CreatedFromRemote | AssignedToOther is 12. Created is an alias with the same
    /// value, 1, as CreatedLocally.
    /// </summary>
    [Flags] public enum SyncInfoFlags : long {
      CreatedLocally =   1,
      CreatedFromEvidence = 2,
      CreatedFromRemote = 4,
      AssignedToOther = 8,
      Created = CreatedLocally,
    };

    public long ParentId {
      get { return GetProp<long>(_parentId); }
      set { SetProp<long>(_parentId, value); }
    }

    public byte[] RecordKey {
      get { return GetProp<byte[]>(_recordKey); }
      set { SetProp<byte[]>(_recordKey, value); }
    }

    public byte[] AssocKey {
      get { return GetProp<byte[]>(_assocKey); }
      set { SetProp<byte[]>(_assocKey, value); }
    }

    /// <summary>
    /// Reads true only for a stored 1; any other number, such as 2, reads false.
    /// </summary>
    public bool UpdateItem {
      get { return GetProp<long>(_updateItem) == 1; }
      set { SetProp<long>(_updateItem, value ? 1 : 0); }
    }

    public bool UpdateModel {
      get { return GetProp<long>(_updateModel) == 1; }
      set { SetProp<long>(_updateModel, value ? 1 : 0); }
    }

    /// <summary>
    /// Stored as UTC ticks, with 0 meaning no value; the setter converts local times to UTC first.
    /// </summary>
    public DateTime? OutlookLastModAt {
      get {
        var encoded = GetProp<long>(_outlookLastModAt);
        if (encoded == 0)
          return null;

        return new DateTime(encoded, DateTimeKind.Utc);
      }

      set { SetProp<long>(_outlookLastModAt, value.HasValue ? value.Value.ToUniversalTime().Ticks : 0); }
    }

    public byte[] ManifestSignature {
      get { return GetProp<byte[]>(_manifestSig); }
      set { SetProp<byte[]>(_manifestSig, value); }
    }

    /// <summary>
    /// Backed by seriesItemId and kept nullable, unlike the dates, which store 0 for absent.
    /// </summary>
    public long? MasterViewItemId {
      get { return GetProp<long?>(_seriesItemId); }
      set { SetProp<long?>(_seriesItemId, value); }
    }

    public DateTime? ExceptionDate {
      get {
        long encoded = GetProp<long>(_exceptionDate);
        if (encoded <= 0)
          return null;

        return new DateTime(encoded, DateTimeKind.Utc);
      }

      set {
        if (value.HasValue) {
          var date = value.Value;
          if (date.Kind != DateTimeKind.Utc)
            throw new ArgumentException("not UTC");

          // Drops the time of day: 15:30 UTC is stored as the ticks of 00:00 UTC on that day.
          DateTime ofcCanonicalDateTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
          SetProp<long>(_exceptionDate, ofcCanonicalDateTime.Ticks);
        } else
          SetProp<long>(_exceptionDate, 0);
      }
    }

    public SyncInfoFlags SyncInfo {
      get { return (SyncInfoFlags)GetProp<long>(_syncInfo); }
      set { SetProp<long>(_syncInfo, (long)value); }
    }

    /// <summary>
    /// RecordReader.Int64 without a default turns NULL into 0, so NULL dates load as 0 and read as
    /// null; only seriesItemId passes null to keep NULL.
    /// </summary>
    public void Load(RecordReader reader, ViewItemAccess access) {
      OID = reader.Int64(_viewItemId);
      SetProp<long>(_parentId, reader.Int64(_parentId));
      SetProp<byte[]>(_recordKey, reader.Blob(_recordKey));
      SetProp<byte[]>(_assocKey, reader.Blob(_assocKey));
      SetProp<long>(_updateItem, reader.Int64(_updateItem));
      SetProp<long>(_updateModel, reader.Int64(_updateModel));
      SetProp<long>(_outlookLastModAt, reader.Int64(_outlookLastModAt));
      SetProp<byte[]>(_manifestSig, reader.Blob(_manifestSig));
      SetProp<long>(_syncInfo, reader.Int64(_syncInfo));
      SetProp<long?>(_seriesItemId, reader.Int64(_seriesItemId, null));
      SetProp<long>(_exceptionDate, reader.Int64(_exceptionDate));
    }
  }
}
