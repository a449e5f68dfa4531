/*
 * Holds shared message strings, such as the cross-thread error text.
 */
namespace Obvirio.Telvivex
{
    class Common
    {
        public static readonly string InternalError = "Internal Error";
        public static readonly string CrossThread = "cross-thread";
    }
}
