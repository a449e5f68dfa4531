/*
 * Gives extension-method forms of helpers in PropAccess, OutlookFX and RedemptionUtil. Each method
 * only forwards its arguments, so its behaviour and failures are those of the helper it calls.
 */
using System;
using System.Collections.Generic;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex
{
    /// <summary>
    /// Extension forms of the Outlook helpers.
    /// </summary>
    static class OutlookUtil
    {
        public static T GetOrElse<T>(this Outlook.PropertyAccessor accessor, Prop prop)
        {
            // When the property cannot be read, the value falls back to default(T), which is null,
            // zero or false depending on T.
            return PropAccess.GetOrElse(accessor, prop, default(T), false);
        }

        /// <summary>
        /// Forwards storageName, create and func unchanged, and returns what func produced through
        /// OutlookFX.WithStorage.
        /// </summary>
        public static T WithStorage<T>(this Outlook.Folder folder, string storageName, bool create, Func<Outlook.StorageItem, T> func)
        {
            return OutlookFX.WithStorage(folder, storageName, create, func);
        }

        public static IEnumerable<string> SplitCategories(this string categories)
        {
            return OutlookFX.SplitCategories(categories);
        }

        public static string CombineCategories(this IEnumerable<string> categories)
        {
            return OutlookFX.CombineCategories(categories);
        }

        public static byte[] BinaryValueAsByteArray(this object binary)
        {
            return RedemptionUtil.BinaryValueAsByteArray(binary);
        }
    }
}
