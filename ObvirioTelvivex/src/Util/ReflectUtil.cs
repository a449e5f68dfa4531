/*
 * Reads a named property from an object through late-bound reflection on its runtime type. A null
 * target throws NullReferenceException.
 */
namespace Obvirio.Telvivex.Util
{
    using System;
    using System.Reflection;

    public class ReflectUtil
    {
        public static object GetProperty(object target, string property)
        {
            Type t = target.GetType();

            return t.InvokeMember(property
                , BindingFlags.GetProperty
                , null
                , target
                , null
                );
        }


    }
}
