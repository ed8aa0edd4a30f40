/*
 * Reads a generic credential from the Windows Credential Manager through CredRead and returns its
 * secret blob decoded as UTF-16 text, or null when the read fails. The native buffer is mapped
 * onto CREDENTIAL, copied into managed bytes, and released with CredFree in the finally block.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Solvedex.Persistence.Master;

public static class DesignTimeCredentialReader
{
    private const int CRED_TYPE_GENERIC = 1;

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out nint credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint credentialPtr);

    public static string? TryReadSecret(string key)
    {
        if (!CredRead(key, CRED_TYPE_GENERIC, 0, out var ptr))
            return null;
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // A stored but empty secret comes back as an empty string, not null, so callers can
            // tell it apart from a missing credential.
            if (cred.CredentialBlobSize == 0) return string.Empty;
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, cred.CredentialBlobSize);
            return Encoding.Unicode.GetString(bytes);
        }
        finally { CredFree(ptr); }
    }

    /// <summary>
    /// Field order and types must match the native CREDENTIAL layout, because PtrToStructure reads
    /// by offset; reordering or dropping a field shifts CredentialBlobSize and CredentialBlob.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
