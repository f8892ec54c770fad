/*
 * Stores and reads one FolioSpace token per service as a Windows generic credential, whose target
 * name is built from the endpoint's scheme and authority. Saving copies the token into unmanaged
 * UTF-16 memory for CredWriteW and wipes that copy afterwards. Reading copies the blob back into a
 * string and frees the buffer that CredReadW allocated.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VelvoLio.Windows.Security;

/// <summary>
/// Keeps the FolioSpace token of each service in the Windows Credential Manager as a generic credential.
/// </summary>
public static class WindowsCredentialStore
{
    private const int CredentialTypeGeneric = 1;
    private const int PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public static string? ReadFolioSpaceToken(Uri endpoint)
    {
        if (!CredRead(GetTargetName(endpoint), CredentialTypeGeneric, 0, out var credentialPointer))
        {
            var error = Marshal.GetLastWin32Error();
            // A missing credential reads as null, and any other failure throws with the Win32
            // error code.
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(credentialPointer);
            return credential.CredentialBlobSize == 0
                ? string.Empty
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / sizeof(char));
        }
        finally
        {
            CredFree(credentialPointer);
        }
    }

    public static void SaveFolioSpaceToken(Uri endpoint, string token)
    {
        var blob = Marshal.StringToCoTaskMemUni(token);
        try
        {
            var credential = new Credential
            {
                Type = CredentialTypeGeneric,
                TargetName = GetTargetName(endpoint),
                CredentialBlobSize = (uint)Encoding.Unicode.GetByteCount(token),
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = "FolioSpace"
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The unmanaged copy of the token is zeroed before it is freed.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>
    /// The path and query are dropped and the rest is lowercased, so every path on one scheme, host
    /// and port shares one credential.
    /// </summary>
    private static string GetTargetName(Uri endpoint) => "VelvoLio/FolioSpace/" + endpoint.GetLeftPart(UriPartial.Authority).ToLowerInvariant();

    /// <summary>
    /// The fields follow the order of the native CREDENTIALW structure, with strings marshalled as
    /// UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// SetLastError lets the callers read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);
}
