/*
 * Maps one Properties row (propId, name, type, value) onto ObjectBase values and keeps the value
 * column as text: the setter converts objects to strings with TypeDescriptor, and GetValue<T>
 * converts that text back to T.
 */
using System;
using System.ComponentModel;

namespace Obvirio.Telvivex.DA
{
    public class DbProperty : ObjectBase
    {
        public static String VersionProp = "schema_version";

        public string name
        {
            get { return GetProp<string>("name", null); }
            set { SetProp<string>("name", value); }
        }
        public string type
        {
            get { return GetProp<string>("type", null); }
            set { SetProp<string>("type", value); }
        }
        public object value
        {
            get { return GetProp<object>("value", null); }
            set 
            {
                // Setting 5 stores the text "5", so the value getter then returns that string
                // rather than the original object.
                var converted = TypeDescriptor.GetConverter(value).ConvertToString(value);
                SetProp("value", converted);
            }
        }

        public T GetValue<T>()
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(GetProp("value", ""));
        }

        /// <summary>
        /// Any conversion failure, such as stored text that T's converter cannot parse, returns
        /// defaultValue instead.
        /// </summary>
        public T GetValue<T>(T defaultValue)
        {
            try
            {
                return GetValue<T>();
            }
            catch
            {
                return defaultValue;
            }
        }

        public void Load(RecordReader reader)
        {
            OID = reader.Int64("propId");
            name = reader.Text("name");
            type = reader.Text("type");
            // Bypasses the value setter, so the column text is stored exactly as read.
            SetProp("value", reader.Text("value"));
        }
    }
}
