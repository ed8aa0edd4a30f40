/*
 * Stores secrets as generic Windows credentials through the advapi32 CredReadW, CredWriteW and
 * CredDeleteW calls, keyed by target name. Reading copies the native blob into managed bytes and
 * then frees the native credential. Writing copies the UTF-16 secret into a temporary unmanaged
 * buffer that lives only across CredWrite. A missing credential reads as null and deletes as a
 * no-op, while any other Win32 error becomes a Win32Exception. Every method finishes synchronously
 * and returns an already-completed task, and the cancellation tokens are not consulted.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Solvedex.Application.Abstractions;

namespace Solvedex.Infrastructure.Security;

/// <summary>
/// Secretos en el Administrador de credenciales de Windows (credenciales genéricas del usuario de
/// Windows, persistidas en esta PC). La clave es el nombre de la credencial y el secreto se guarda
/// como texto UTF-16.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// Win32 values: CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE and ERROR_NOT_FOUND.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        if (!CredRead(key, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // The exception is thrown directly from the call rather than stored in the returned
            // task.
            return error == ErrorNotFound ? Task.FromResult<string?>(null) : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // A zero-size blob skips the copy and reads as an empty string.
            var blob = new byte[credential.CredentialBlobSize];
            if (blob.Length > 0)
                Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Task.FromResult<string?>(Encoding.Unicode.GetString(blob));
        }
        finally
        {
            // The pointer came from CredRead, so it is released with CredFree even if copying
            // fails.
            CredFree(pointer);
        }
    }

    public Task SetSecretAsync(string key, string secret, CancellationToken cancellationToken = default)
    {
        var blob = Encoding.Unicode.GetBytes(secret);
        // At least one byte is allocated so an empty secret still gets a valid buffer; its stored
        // size stays zero.
        var buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = key,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = buffer,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return Task.CompletedTask;
        }
        finally
        {
            // Freed after CredWrite returns, whether it succeeded or threw.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Deleting a key that has no credential is not an error.
    /// </summary>
    public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        if (!CredDelete(key, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
                throw new Win32Exception(error);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Field order and Unicode strings match the native CREDENTIALW layout that CredWriteW reads
    /// and CredReadW returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// SetLastError lets GetLastWin32Error report why each of these calls failed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
