/*
 * Reads and writes Windows registry values. A private GetValue calls advapi32 directly with a
 * fixed buffer, and instance methods work over Microsoft.Win32.RegistryKey. EnsurePath and
 * OpenPath walk a backslash-separated path one segment at a time and close each key once its child
 * is obtained, the passed root included, so the caller owns only the returned key. The typed
 * readers go through ReadValue and return null for a missing value or a value of another kind. The
 * writers store booleans as DWORD 0 or 1 and delete a value when given a null string.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Obvirio.Telvivex.Util
{
    class RegistryHelper
    {
        /// <summary>
        /// Caps the size of a value GetValue can read. A larger value makes RegQueryValueEx report
        /// an error, so GetValue returns null.
        /// </summary>
        public const int BufferMaxLength = 2048;

        /// <summary>
        /// Mirrors the Win32 value type codes. Alias names share a code, for example REG_DWORD and
        /// REG_DWORD_LITTLE_ENDIAN.
        /// </summary>
        enum RegType { REG_NONE                   = 0  /*1.0U */ /* No value type */
                , REG_SZ                     = 1  /*1.0U */ /* Unicode nul terminated string */
                , REG_EXPAND_SZ              = 2  /*1.0U */ /* Unicode nul terminated string (with environment variable references) */
                , REG_BINARY                 = 3  /*1.0U */ /* Free form binary */
                , REG_DWORD                  = 4  /*1.0U */ /* 32-bit number */
                , REG_DWORD_LITTLE_ENDIAN    = 4  /*1.0U */ /* 32-bit number (same as REG_DWORD) */
                , REG_DWORD_BIG_ENDIAN       = 5  /*1.0U */ /* 32-bit number */
                , REG_LINK                   = 6  /*1.0U */ /* Symbolic Link (unicode) */
                , REG_MULTI_SZ               = 7  /*1.0U */ /* Multiple Unicode strings */
                , REG_RESOURCE_LIST          = 8  /*1.0U */ /* Resource list in the resource map */
                , REG_FULL_RESOURCE_DESCRIPTOR = 9  /*1.0U */ /* Resource list in the hardware description */
                , REG_RESOURCE_REQUIREMENTS_LIST  = 10
                , REG_QWORD                  = 11 /* 5.0U */ /* QWORD number */
                , REG_QWORD_LITTLE_ENDIAN    = 11 /* 5.0U */ /* QWORD number (same as REG_QWORD) */
                } ;
        public static  int ERROR_SUCCESS = 0;
        public static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001;
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;

        public static  int RRF_RT_REG_DWORD = 0x00000010;
        public static int KEY_QUERY_VALUE = 0x0001;
        /// <summary>
        /// ORed with KEY_READ in GetValue. The WOW64 flags passed as sam pick the 64-bit or 32-bit
        /// registry view.
        /// </summary>
        public static int KEY_READ = 0x00020019;
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;

        /// <summary>
        /// Returns a string for REG_SZ and REG_EXPAND_SZ and an int for REG_DWORD. It returns ""
        /// for any other type, and null when the key cannot be opened or the query fails.
        /// </summary>
        private static object GetValue(UIntPtr root, int sam, string subKey, string valueName)
        {
            long lResult;
            UIntPtr hResult;

            if (ERROR_SUCCESS == RegistryHelper.Native.RegOpenKeyEx(root, subKey, 0, KEY_READ | sam, out hResult))
            {
                try
                {
                    byte[] buffer = new byte[RegistryHelper.BufferMaxLength];
                    uint dwBufferSize = (uint)buffer.Length;
                    uint dwType;

                    lResult = RegistryHelper.Native.RegQueryValueEx(hResult, valueName, IntPtr.Zero,
                               out dwType, buffer, ref dwBufferSize);

                    RegType type = (RegType)dwType;

                    if (lResult == ERROR_SUCCESS)
                    {
                        if (type == RegType.REG_SZ || type == RegType.REG_EXPAND_SZ)
                        {
                            // With no CharSet, the ANSI entry point is bound, and the returned
                            // size includes the trailing nul byte. Subtracting one drops it: the
                            // bytes "abc\0" give a size of 4 and the string "abc".
                            return Encoding.UTF8.GetString(buffer, 0, (int)dwBufferSize - 1);
                        }
                        else if (type == RegType.REG_DWORD)
                        {
                            // The four bytes are read as an unsigned value and cast to int, so
                            // 0xFFFFFFFF comes back as -1.
                            return (int)BitConverter.ToUInt32(buffer, 0);
                        }
                        else
                        {
                            return "";
                        }
                    }

                    return null;
                }
                finally
                {
                    // Runs on every exit once the key is open, so the handle is always released.
                    RegistryHelper.Native.RegCloseKey(hResult);
                }
            }

            return null;
        }

        // Native methods
        static class Native
        {
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegOpenKeyEx(
                  UIntPtr hKey,
                  string subKey,
                  uint options,
                  int sam,
                  out UIntPtr phkResult);

            //RegCloseKey
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegCloseKey(UIntPtr hKey);
            
            //RegQueryValueEx
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegQueryValueEx(  UIntPtr hKey,  string lpValueName,  IntPtr reserved, out uint lpType,  byte[] data,  ref uint lpcbData);

        }

        /// <summary>
        /// Makes sure all nodes in the registry path exist, creating any missing
        /// nodes along the way.
        /// Returns the final node in the path.
        /// </summary>
        public Microsoft.Win32.RegistryKey EnsurePath(Microsoft.Win32.RegistryKey root, string path)
        {
            if (root == null)
                throw new ArgumentNullException("root");

            if (path == null)
                throw new ArgumentNullException("path");

            // Splits on single backslashes, so "A\B" walks A and then B. A doubled or trailing
            // backslash yields an empty segment.
            string[] sub_keys = path.Split(new[] { '\\' });
            Microsoft.Win32.RegistryKey current = root;

            foreach(string segment in sub_keys)
            {
                Microsoft.Win32.RegistryKey sub_key = null;

                try 
                {
                    // If CreateSubKey throws, the finally still closes the current key and the
                    // exception propagates.
                    sub_key = current.CreateSubKey(segment);
                }
                finally
                {
                    // The parent is closed even when it is the caller's root, so the root cannot
                    // be used after this call.
                    current.Close();
                }

                current = sub_key;
            }

            return current;
        }


        /// <summary>
        /// Computes a registry path node all sub keys must exist
        /// </summary>
        public Microsoft.Win32.RegistryKey OpenPath(Microsoft.Win32.RegistryKey root, string path)
        {
            return OpenPath(root, path, false);
        }

        /// <summary>
        /// Computes a registry path node and allows write permission to the last node
        /// all sub keys must exist
        /// </summary>
        public Microsoft.Win32.RegistryKey OpenPath(Microsoft.Win32.RegistryKey root, string path, bool lastIsWritable)
        {
            if (root == null)
                throw new ArgumentNullException("root");

            if (path == null)
                throw new ArgumentNullException("path");

            string[] sub_keys = path.Split(new[] {'\\'});

            Microsoft.Win32.RegistryKey node = root;

            for (int i = 0; i < sub_keys.Length; ++i)
            {
                string key = sub_keys[i];
                Microsoft.Win32.RegistryKey parent = node;                
                Microsoft.Win32.RegistryKey subkey = null;

                try
                {
                    // Only the last segment can be opened for writing. Every intermediate key is
                    // opened read-only.
                    bool isLastKey = ((i == sub_keys.Length - 1)? lastIsWritable: false);

                    subkey = parent.OpenSubKey(key, isLastKey);

                    if (null == subkey)
                    {
                        // A missing segment ends the walk with null. The finally closes the
                        // parent, and the keys before it are already closed.
                        return null;
                    }// else member of path is fine.

                }
                finally
                {
                    parent.Close();
                }

                node = subkey;
            }

            return node;
        }


        public object ReadValue(Microsoft.Win32.RegistryKey node, string key, out Microsoft.Win32.RegistryValueKind kind)
        {
            object value = node.GetValue(key);

            // GetValueKind is only asked about a value that exists. A missing value reports None.
            kind = value != null ? node.GetValueKind(key) : Microsoft.Win32.RegistryValueKind.None;

            return value;

        }
        public bool? ReadBool(Microsoft.Win32.RegistryKey node, string key)
        {
            int? period = ReadDword(node, key);

            // Any nonzero DWORD reads as true: 2 gives true and 0 gives false. A missing or
            // non-DWORD value gives null.
            return (period == null)? (bool?)null: ((((int?)period) != 0)? (bool?)true: (bool?)false);
        }

        public int? ReadDword(Microsoft.Win32.RegistryKey node, string key)
        {
            Microsoft.Win32.RegistryValueKind kind;
            object value = ReadValue(node, key, out kind);
            if (kind == Microsoft.Win32.RegistryValueKind.DWord)
            {
                // A DWord value comes back as a boxed int, so this unboxes it directly.
                return (int?)value;
            }

            return null;
        }

        public string ReadString(Microsoft.Win32.RegistryKey node, string key)
        {
            Microsoft.Win32.RegistryValueKind kind;
            object value = ReadValue(node, key, out kind);
            // RegistryKey.GetValue expands environment references in an ExpandString by default,
            // so the expanded text is returned.
            if (kind == Microsoft.Win32.RegistryValueKind.String || kind == Microsoft.Win32.RegistryValueKind.ExpandString)
            {
                return (string)value;
            }

            return null;
        }

        public void WriteBool(Microsoft.Win32.RegistryKey node, string key, bool value)
        {
            // Stored as a DWORD: true as 1 and false as 0, which ReadBool reads back.
            node.SetValue(key, ((value == false) ? 0 : 1), Microsoft.Win32.RegistryValueKind.DWord);
        }

        public void WriteDword(Microsoft.Win32.RegistryKey node, string key, int value)
        {
            node.SetValue(key, value, Microsoft.Win32.RegistryValueKind.DWord);
        }

        /// <summary>
        /// A null value deletes the entry instead of storing it. The result is false only when
        /// there was no value to delete, because DeleteValue then throws ArgumentException.
        /// </summary>
        public bool WriteString(Microsoft.Win32.RegistryKey node, string key, string value)
        {
            if (null != value)
            {
                node.SetValue(key, value, Microsoft.Win32.RegistryValueKind.String);
                return true;
            }

            // Null value can't be stored
            try 
            {                
                node.DeleteValue(key);
                return true;        
            }
            catch (ArgumentException) 
            {
                
                // Key not found
                return false;
            }
        }
    }
}
