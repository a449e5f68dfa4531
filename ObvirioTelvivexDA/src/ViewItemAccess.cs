/*
 * Binds ViewItem to the ViewItems table through SimpleTableAccess, and builds each item by having
 * it load itself from the current record.
 */
using System.Data;
using System.Data.SQLite;
using System.Data.Common;

namespace Obvirio.Telvivex.DA {
  public class ViewItemAccess : SimpleTableAccess<ViewItem> {
    public ViewItemAccess() : base("ViewItems") { }

    public override void Init(IDataReader reader) {
    }

    public override ViewItem Create(RecordReader reader) {
      var item = new ViewItem();
      item.Load(reader, this);
      return item;

    }
  }
}
