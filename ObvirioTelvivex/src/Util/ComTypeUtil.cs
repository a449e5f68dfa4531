/*
 * Reads the COM type GUID of a runtime-callable wrapper by calling IDispatch, getting its first
 * ITypeInfo and copying the TYPEATTR out of it. When no type info or attribute is available, it
 * returns Guid.Empty.
 */
using System;
using System.Runtime.InteropServices;

namespace Obvirio.Telvivex.Util
{
    class ComTypeUtil
    {
        /// <summary>
        /// IUnknown-based layout maps the methods to vtable slots in declaration order, so the stub
        /// keeps Invoke in its proper slot even though GetIDsOfNames is never called.
        /// </summary>
        [ComImport]
        [Guid("00020400-0000-0000-c000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDispatch
        {
            void GetTypeInfoCount(out uint pctinfo);
            void GetTypeInfo(
                uint itinfo, uint lcid, out IntPtr pptinfo);
            void stub_GetIDsOfNames();
            void Invoke(int dispIdMember, ref Guid riid, uint lcid,
                UInt16 dwFlags, ref System.Runtime.InteropServices.ComTypes.DISPPARAMS pDispParams,
                ref object pVarResult, ref IntPtr pExcepInfo, ref uint pArgErr);
        }

        public static System.Runtime.InteropServices.ComTypes.ITypeInfo GetTypeInfo(object rcw)
        {
            // The cast queries the wrapper for IDispatch and throws InvalidCastException if the
            // object does not implement it.
            IDispatch d = (IDispatch)rcw;

            uint infoCount;
            d.GetTypeInfoCount(out infoCount);
            if (infoCount < 1) return null;

            IntPtr pTypeInfo;
            d.GetTypeInfo(0, 0, out pTypeInfo);
            if (pTypeInfo == IntPtr.Zero) return null;
            try
            {
                return (System.Runtime.InteropServices.ComTypes.ITypeInfo)Marshal.GetTypedObjectForIUnknown(
                    pTypeInfo, typeof(System.Runtime.InteropServices.ComTypes.ITypeInfo));
            }
            finally
            {
                // The wrapper created above holds its own reference, so the raw pointer's
                // reference is released here.
                Marshal.Release(pTypeInfo);
            }
        }

        public static System.Runtime.InteropServices.ComTypes.TYPEATTR? GetTypeAttr(
            System.Runtime.InteropServices.ComTypes.ITypeInfo info)
        {
            IntPtr pTypeAttr;
            info.GetTypeAttr(out pTypeAttr);
            if (pTypeAttr == IntPtr.Zero) return null;
            try
            {
                // The structure is copied into managed memory before ReleaseTypeAttr frees the
                // native block.
                return (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(
                    pTypeAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
            }
            finally
            {
                info.ReleaseTypeAttr(pTypeAttr);
            }
        }

        public static Guid GetComTypeGuid(object rcw)
        {
            System.Runtime.InteropServices.ComTypes.ITypeInfo info = GetTypeInfo(rcw);
            if (info == null)
                return Guid.Empty;
            try
            {
                System.Runtime.InteropServices.ComTypes.TYPEATTR? attr =
                    GetTypeAttr(info);
                return attr.HasValue ? (Guid)attr.Value.guid : Guid.Empty;
            }
            finally
            {
                // Releases the ITypeInfo wrapper created by GetTypeInfo once the GUID has been
                // read.
                Marshal.ReleaseComObject(info);
            }
        }
    }
}
