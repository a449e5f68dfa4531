using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Obvirio.Telvivex.Util.Credential
{
   /// <summary>
   /// Thin P/Invoke wrapper over the Windows credential manager for generic credentials.
   /// </summary>
   internal class CredMan
   {
      /// <summary>
      /// Values match the native CRED_TYPE_* constants and are passed to the API unchanged.
      /// </summary>
      public enum CRED_TYPE : uint
      {
         /// <summary>
         /// CRED_TYPE_GENERIC - Generic credential
         /// </summary>
         GENERIC = 1,
         /// <summary>
         /// CRED_TYPE_DOMAIN_PASSWORD - Password credential
         /// </summary>
         DOMAIN_PASSWORD = 2,
         /// <summary>
         /// CRED_TYPE_DOMAIN_CERTIFICATE - Certificate based credential
         /// </summary>
         DOMAIN_CERTIFICATE = 3,
         /// <summary>
         /// CRED_TYPE_DOMAIN_VISIBLE_PASSWORD - Password
         /// </summary>
         DOMAIN_VISIBLE_PASSWORD = 4,
      }

      public enum CRED_PERSIST : uint
      {
         /// <summary>
         /// Session (CRED_PERSIST_SESSION)
         /// </summary>
         SESSION = 1,
         /// <summary>
         /// Local Machine (CRED_PERSIST_LOCAL_MACHINE)
         /// </summary>
         LOCAL_MACHINE = 2,
         /// <summary>
         /// Enterprise (CRED_PERSIST_ENTERPRISE) - Available in Vista, Win7
         /// </summary>
         ENTERPRISE = 3,
      }

      //----
      // http://msdn.microsoft.com/en-us/library/windows/desktop/aa374804(v=vs.85).aspx
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      private struct NativeCredential
      {
         /// <summary>
         /// Flags (DWORD) - Flags that control credential operations.
         /// </summary>
         public uint Flags;
         /// <summary>
         /// Type (DWORD) - Defines the type of the credential.
         /// </summary>
         public CRED_TYPE Type;
         /// <summary>
         /// TargetName (LPTSTR) - Name of the target for the credential. CertCredential targets are identified by their SHA-1 thumbprint hash.
         /// </summary>
         public IntPtr TargetName;
         /// <summary>
         /// Comment (LPTSTR) - Null-terminated comment string. This member data structure may not exceed 256 characters, including the terminating null character.
         /// </summary>
         public IntPtr Comment;
         /// <summary>
         /// LastWritten (FILETIME) - Time the credential was last written, in UTC.
         /// </summary>
         public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten; //FILETIME (length = 2 x 4bytes).
         /// <summary>
         /// CredentialBlobSize (DWORD) - Size in bytes of the CredentialBlob data structure in this structure. This member data structure may not exceed CRED_MAX_CREDENTIAL_BLOB_SIZE (512) bytes.
         /// </summary>
         public uint CredentialBlobSize;
         /// <summary>
         /// CredentialBlob (LPBYTE) - Arbitrary data used by authentication packages. Second struct elem is credBlobSize. If entirely printable, a password is usually stored as is; otherwise, it can be base 64 encoded. Output functions output a non-printable password in base 64 with suffix “_BASE64_:”
         /// </summary>
         public IntPtr CredentialBlob;
         /// <summary>
         /// Persist (DWORD) - Defines the persistence of this credential. Enterprise is available from Vista onwards.
         /// </summary>
         public uint Persist;
         /// <summary>
         /// AttributeCount (DWORD) - Number of application-defined attributes to be saved with the credential. This member data structure may not exceed 64.
         /// </summary>
         public uint AttributeCount;
         /// <summary>
         /// Attributes (PCREDENTIAL_ATTRIBUTE) - Application-defined attribute POINTER.
         /// </summary>
         public IntPtr Attributes; //PCREDENTIAL_ATTRIBUTE pointer.
         /// <summary>
         /// TargetAlias (LPTSTR) - Alias for the TargetName.
         /// </summary>
         public IntPtr TargetAlias;
         /// <summary>
         /// UserName (LPTSTR) - Username under which this credential can be authenticated. 
         /// </summary>
         public IntPtr UserName;
      }

      //----
      // http://msdn.microsoft.com/en-us/library/windows/desktop/aa374804(v=vs.85).aspx
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct Credential
      {
         /// <summary>
         /// Flags (DWORD) - Flags that control credential operations.
         /// </summary>         
         public uint Flags;
         /// <summary>
         /// Type (DWORD) - Defines the type of the credential.
         /// </summary>
         public CRED_TYPE Type;
         /// <summary>
         /// TargetName (LPTSTR) - Name of the target for the credential. CertCredential targets are identified by their SHA-1 thumbprint hash.
         /// </summary>
         public string TargetName;
         /// <summary>
         /// Comment (LPTSTR) - Null-terminated comment string. This member data structure may not exceed 256 characters, including the terminating null character.
         /// </summary>
         public string Comment;
         /// <summary>
         /// LastWritten (FILETIME) - Time the credential was last written, in UTC. 
         /// </summary>
         public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten; //FILETIME (length = 2 x 4bytes).
         /// <summary>
         /// CredentialBlob (LPBYTE) - Arbitrary data used by authentication packages. Its size is taken as the native CredentialBlobSize.
         /// </summary>
         public byte[] CredentialBlob;
         /// <summary>
         /// Persist (DWORD) - Defines the persistence of this credential. Enterprise is available from Vista onwards.
         /// </summary>
         public CRED_PERSIST Persist;
         /// <summary>
         /// Attributes (PCREDENTIAL_ATTRIBUTE) - Application-defined attributes.
         /// </summary>
         public List<object> Attributes;
         /// <summary>
         /// TargetAlias (LPTSTR) - Alias for the TargetName.
         /// </summary>
         public string TargetAlias;
         /// <summary>
         /// UserName (LPTSTR) - Username under which this credential can be authenticated.
         /// </summary>
         public string UserName;

         /// <summary>
         /// Stores the text as UTF-16, so the blob holds two bytes per character. A null value
         /// throws.
         /// </summary>
         public string TextCredential {
            get {
               if(CredentialBlob != null) {
                  return System.Text.Encoding.Unicode.GetString(CredentialBlob);
               } 
               return null;
            }
            set {
               CredentialBlob = System.Text.Encoding.Unicode.GetBytes(value);
            }
         }
      }

      /// <summary>
      /// The strings and the blob are allocated with CoTaskMem. This method does not free them
      /// after the write.
      /// </summary>
      static NativeCredential GetNativeCredential(Credential cred)
      {
         var ncred = new NativeCredential();
         ncred.Type              = cred.Type;
         ncred.TargetName        = Marshal.StringToCoTaskMemUni(cred.TargetName);
         ncred.Comment           = Marshal.StringToCoTaskMemUni(cred.Comment);

         // A null CredentialBlob throws here, so the blob must be set before writing.
         var s                   = cred.CredentialBlob.Length;
         var ptr                 = Marshal.AllocCoTaskMem(s);
         Marshal.Copy(cred.CredentialBlob, 0, ptr, s);
         ncred.CredentialBlobSize = (uint)s;
         ncred.CredentialBlob     = ptr;

         ncred.Persist           = (uint)cred.Persist;
         // Attributes and alias are never written, and they are read back as an empty list.
         ncred.AttributeCount    = 0;
         ncred.Attributes        = IntPtr.Zero;
         ncred.TargetAlias       = IntPtr.Zero;
         ncred.UserName          = Marshal.StringToCoTaskMemUni(cred.UserName);
         return ncred;
      }

      //----
      static Credential GetCredential(NativeCredential ncred)
      {
         var cred    = new Credential();
         cred.Flags           = ncred.Flags;
         cred.Type            = ncred.Type;
         cred.TargetName      = Marshal.PtrToStringUni(ncred.TargetName);
         cred.Comment         = Marshal.PtrToStringUni(ncred.Comment);
         uint cbBlob          = ncred.CredentialBlobSize;
         // The blob is copied into managed memory, so it stays valid after CredFree releases the
         // native buffer.
         var blob             = new byte[cbBlob];
         {
            Marshal.Copy(ncred.CredentialBlob, blob, 0, (int)cbBlob);   
         }
         cred.CredentialBlob  = blob;
         cred.Persist         = (CRED_PERSIST)ncred.Persist;
         cred.Attributes      = new List<object>();
         cred.TargetAlias     = Marshal.PtrToStringUni(ncred.TargetAlias);
         cred.UserName        = Marshal.PtrToStringUni(ncred.UserName);
         return cred;
      }

      [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
      static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out System.IntPtr CredentialPtr);

      [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
      static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

      [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
      static extern bool CredFree([In] System.IntPtr cred);

      public static bool WriteCredential(Credential cred)
      {
         var   ncred    = GetNativeCredential(cred);
         // Flags are 0. Failure is turned into an exception that carries the Win32 code and its
         // text.
         if(CredWrite(ref ncred, 0)) {
            return true;
         }
         var lastError = Marshal.GetLastWin32Error();
         var desc      = new Win32Exception(lastError).Message;
         throw new Exception(string.Format("Failed to write credential: code={0} message='{1}'", lastError, desc));
      }

      /// <summary>
      /// Ensures the buffer returned by CredRead is released with CredFree even if copying it out
      /// throws.
      /// </summary>
      private sealed class CriticalCredentialHandle : Microsoft.Win32.SafeHandles.CriticalHandleZeroOrMinusOneIsInvalid
      {
         // Set the handle.
         internal CriticalCredentialHandle(IntPtr preexistingHandle)
         {
            SetHandle(preexistingHandle);
         }

         // If the handle was set, free it. Return success.
         protected override bool ReleaseHandle()
         {
            // If the handle was set, free it. Return success.
            if (!IsInvalid)
            {
               CredFree(handle);
               // Mark the handle as invalid for future users.
               SetHandleAsInvalid();
               return true;
            }
            // Return false.
            return false;
         }

         internal Credential GetCredential()
         {
            // only if the handle was set.
            if (IsInvalid)
               throw new InvalidOperationException("Invalid CriticalHandle!");

            // Get the Credential from the mem location
            var ncred = (NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCredential));

            // Create a managed Credential type and fill it with data from the native counterpart.
            var cred = CredMan.GetCredential(ncred);

            // return the ManagedCredential.
            return cred;
         }
      }

      /// <summary>
      /// ERROR_NOT_FOUND: no credential exists for the target.
      /// </summary>
      static int ERROR_NOT_FOUND = 1168; //Windows error code

      /// <summary>
      /// Returns null when the target has no stored credential, and throws on any other failure.
      /// The argument exception names "key" rather than targetName.
      /// </summary>
      public static Credential? ReadGenericCred(string targetName) 
      {
         if (string.IsNullOrEmpty(targetName))
            throw new ArgumentOutOfRangeException("key");

         IntPtr credPtr;

         // Make the API call using the P/Invoke signature
         if (CredRead(targetName, CRED_TYPE.GENERIC, 0, out credPtr))
         {
            // Use our wrapper to handle the handle (-: 
            using(var critCred = new CriticalCredentialHandle(credPtr))
            {
               return critCred.GetCredential();
            }
         }
         // This must be read right after CredRead, before any other call can overwrite the last
         // error.
         var lastError = Marshal.GetLastWin32Error();
         if(lastError == ERROR_NOT_FOUND) {
            return null;
         }
         var desc      = new Win32Exception(lastError).Message;
         throw new Exception(string.Format("Failed to read credential: code={0} message='{1}'", lastError, desc));
      }
   }
}
