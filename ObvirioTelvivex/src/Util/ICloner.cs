/*
 * Generic clone of a value of type T.
 */
namespace Obvirio.Telvivex.Util
{
    interface ICloner
    {
        T Clone<T>(T source);
    }
}
