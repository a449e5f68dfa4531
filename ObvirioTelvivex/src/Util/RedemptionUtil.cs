using System.Linq;

namespace Obvirio.Telvivex.Util
{
    class RedemptionUtil
    {
        // this appears to fix a bug talking to Redemption.dll where typed
        // arrays look like arrays of object instead of having their
        // own type,
        public static byte[] BinaryValueAsByteArray(object binary)
        {
            // A real byte[] passes through; any other input that is not object[] yields null. Each
            // element must be a boxed byte, or Cast throws.
            if (binary is byte[]) return (byte[])binary;
            var objects = binary as object[];
            if (null != objects)
            {
                return objects.Cast<byte>().ToArray();
            }
            return null;
        }
    }
}
