using System;
using System.Data;

namespace Obvirio.Telvivex.DA {
  /// <summary>
  /// Wraps a data reader and gives typed reads by column name or ordinal, mapping database NULL to
  /// a default or null.
  /// </summary>
  public class RecordReader {
    private IDataReader Reader;

    public RecordReader(IDataReader reader) {
      Reader = reader;
    }

    /// <summary>
    /// Translates the reader's missing-column error into one that names the column, so mapping code
    /// fails with a readable message.
    /// </summary>
    public int Ordinal(string name) {
      try {
        return Reader.GetOrdinal(name);
      } catch (IndexOutOfRangeException) {
        throw new Exception(String.Format("Column not found: name=`{0}`", name));
      }
    }

    /// <summary>
    /// A NULL column reads as 0 here, so callers cannot tell NULL from a stored zero.
    /// </summary>
    public long Int64(int ordinal) {
      return Int64(ordinal, 0L).Value;
    }

    public long? Int64(int ordinal, long? defaultValue) {
      if (Reader.IsDBNull(ordinal))
        return defaultValue;

      return Reader.GetInt64(ordinal);
    }

    public long Int64(string name) {
      return Int64(name, 0L).Value;
    }

    /// <summary>
    /// Any failure, including a missing column or a value that is not an integer, is rethrown with
    /// the column name and the original error as the inner exception.
    /// </summary>
    public long? Int64(string name, long? defaultValue) {
      try {
        var ordinal = Ordinal(name);
        if (Reader.IsDBNull(ordinal))
          return defaultValue;

        return Reader.GetInt64(Ordinal(name));
      } catch(Exception ex) {
        throw new Exception(String.Format("Failed to read int: column=`{0}`", name), ex);
      }
    }

    /// <summary>
    /// NULL comes back as null rather than an empty string.
    /// </summary>
    public string Text(int ordinal) {
      if (Reader.IsDBNull(ordinal))
        return null;

      return Reader.GetString(ordinal);
    }

    public string Text(string name) {
      try {
        var ordinal = Ordinal(name);
        if (Reader.IsDBNull(ordinal))
          return null;

        return Reader.GetString(Ordinal(name));
      } catch(Exception ex) {
        throw new Exception(String.Format("Failed to read text: column=`{0}`", name), ex);
      }
    }

    /// <summary>
    /// Retrieves binary data from the record.
    /// This method will break your abstraction because the database's blob model is D-U-M-B.
    /// We must copy binary data out of the source database into memory and back into the destination database.
    /// Don't even try to close the database before completing all calls to this method.
    /// You've been warned.
    /// </summary>
    public byte[] Blob(int ordinal) {
      // The value is cast from GetValue, so a column holding text or a number throws
      // InvalidCastException instead of being converted.
      if (Reader.IsDBNull(ordinal))
        return null;

      return (byte[]) Reader.GetValue(ordinal);
    }

    /// <summary>
    /// Retrieves binary data from the record.
    /// This method will break your abstraction because the database's blob model is D-U-M-B.
    /// We must copy binary data out of the source database into memory and back into the destination database.
    /// Don't even try to close the database before completing all calls to this method.
    /// You've been warned.
    /// </summary>
    public byte[] Blob(string name) {
      try {
        // The name-based read wraps every failure with the column name, including the cast failure
        // for non-binary values.
        var ordinal = Ordinal(name);
        if (Reader.IsDBNull(ordinal))
          return null;

        return (byte[])Reader.GetValue(ordinal);
      } catch (Exception ex) {
        throw new Exception(String.Format("Failed to read blob: column=`{0}`", name), ex);
      }
    }

    /// <summary>
    /// Retrieves object by name by using the GetValue method.
    /// </summary>
    public object Object(string name) {
      // Returns the provider's own boxed value; NULL becomes null rather than DBNull.
      try {
        var ordinal = Ordinal(name);
        if (Reader.IsDBNull(ordinal))
          return null;

        return Reader.GetValue(ordinal);
      } catch (Exception ex) {
        throw new Exception(String.Format("Failed to read object: column=`{0}`", name), ex);
      }
    }

    /// <summary>
    /// Relies on the provider's GetDateTime conversion; NULL becomes null.
    /// </summary>
    public DateTime? DateTime(string name) {
      try {
        var ordinal = Ordinal(name);
        if (Reader.IsDBNull(ordinal))
          return null;

        return Reader.GetDateTime(Ordinal(name));
      } catch(Exception ex) {
        throw new Exception(String.Format("Failed to read date/time: column=`{0}`", name), ex);
      }
    }
  }
}
