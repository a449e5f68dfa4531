/*
 * Holds one stores row, with its column names kept in static fields that the properties and Load
 * share.
 */
using System;

namespace Obvirio.Telvivex.DA
{
    public class Store : ObjectBase
    {
        private static String _storeId = "storeId";
        private static String _identityKey = "identityKey";
        private static String _name = "name";

        public string Name
        {
            get { return GetProp(_name, (String)null); }
            set { SetProp(_name, value); }
        }

        public string IdentityKey
        {
            get { return GetProp(_identityKey, (String)null); }
            set { SetProp(_identityKey, value); }
        }

        #region LiteObject
        /// <summary>
        /// Load goes through the property setters, so each column lands under the same key the
        /// getters read; storeId becomes only the OID.
        /// </summary>
        public void Load(RecordReader reader, StoreAccess access)
        {
            OID = reader.Int64(_storeId);
            Name = reader.Text(_name);
            IdentityKey = reader.Text(_identityKey);
        }
        #endregion
    }
}
