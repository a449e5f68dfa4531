/*
 * Deep-copies an object by writing it with DataContractSerializer to a memory stream and reading
 * it back. It returns default for null and rejects types not marked serializable.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.Util {
    class Cloner : ICloner {
        public T Clone<T>(T source) {
            if (Object.ReferenceEquals(source, null)) {
                return default(T);
            }
            if (!source.GetType().IsSerializable) {
                throw new ArgumentException(
                    string.Format("The type must be serializable: type={0}", source.GetType()),
                    "source");
            }

            // Uses the runtime type rather than T, and preserveObjectReferences set to true keeps
            // shared references and cycles intact in the copy.
            var serializer = new DataContractSerializer(source.GetType(), null, int.MaxValue, false, true, null);
            using (Stream stream = new MemoryStream()) {
                serializer.WriteObject(stream, source);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
