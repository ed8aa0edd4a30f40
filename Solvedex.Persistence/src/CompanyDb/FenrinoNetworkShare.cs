using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Connects to the FENRINO shared folder with explicitly-given network credentials.
///
/// A UNC path can be read with the account the process runs as, but a service often runs as a
/// different account. Credentials are attached only once the configuration holds a network username
/// and a readable stored password (<see cref="Remember"/> — called whenever the configuration is
/// loaded and again right after it is saved); otherwise the share is read with the process's own account.
///
/// The password is remembered in memory for the running process and stored encrypted
/// (<see cref="Protect"/>). Connecting changes mount state, so it is logged. The connection is made
/// per share ROOT (\\server\share), as <c>net use \\srv\share /user:"DOMAIN\user" *</c> would.
/// </summary>
public static class FenrinoNetworkShare
{
    /// <summary>Marks a value written by <see cref="Protect"/>; a value without it is not read.</summary>
    private const string Prefix = "v1:";

    /// <summary>
    /// Passed as dwType so WNetAddConnection2 treats the remote name as a disk share, not a
    /// printer.
    /// </summary>
    private const int ResourceTypeDisk = 0x00000001;

    /// <summary>WNetAddConnection2: the resource is already connected — treated as success.</summary>
    private const int ErrorAlreadyAssigned = 85;

    /// <summary>WNetAddConnection2: the user has a session open to the server with other credentials — cancel that session first.</summary>
    private const int ErrorSessionCredentialConflict = 1219;

    /// <summary>
    /// Field order and Unicode marshalling must match the Win32 NETRESOURCE layout; reordering or
    /// retyping a field corrupts the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    /// <summary>share root ("\\server\share") → the network credentials FENRINO was configured with.</summary>
    private static readonly ConcurrentDictionary<string, (string Username, string Password)> Known =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>share root → last attempt, so a share is not retried (nor a failure logged) on every poll.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> LastAttempt =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A failed connection to a share is logged and retried at most once per this interval per
    /// share root.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(30);

    /// <summary>The FENRINO configuration query everything looks the configuration up with; also remembers its credentials.</summary>
    public static async Task<IntegrationConfiguration?> FirstFenrinoAsync(
        this IQueryable<IntegrationConfiguration> query, CancellationToken cancellationToken = default)
    {
        // Remember runs even when no configuration exists; it ignores null, so callers always get
        // the credentials cache in step with what they loaded.
        var config = await query.FirstOrDefaultAsync(i => i.SystemKey == IntegrationSystemKey.Fenrino, cancellationToken);
        Remember(config);
        return config;
    }

    /// <summary>
    /// Remembers the configuration's network credentials for <see cref="TryConnect"/>. Call it with
    /// the configuration loaded from the database and again right after saving. Forgets the share's
    /// credentials when the username is blank or the stored password cannot be read.
    /// </summary>
    public static void Remember(IntegrationConfiguration? config)
    {
        // Only the FENRINO configuration carries these credentials; any other configuration leaves
        // the cache untouched.
        if (config is null || config.SystemKey != IntegrationSystemKey.Fenrino)
        {
            return;
        }

        // A local or drive-letter path has no share root, so nothing is remembered for it and
        // reads use the process account.
        var root = ShareRoot(config.FilePath);
        if (root is null)
        {
            return;
        }

        // An empty stored password and an unreadable one both end as null, which forgets the
        // share's credentials below.
        var password = string.IsNullOrEmpty(config.NetworkPasswordProtected)
            ? null
            : Unprotect(config.NetworkPasswordProtected, config.Id);
        if (string.IsNullOrWhiteSpace(config.NetworkUsername) || password is null)
        {
            // A blank username means "the account the process runs as" — no credentials are attached.
            Known.TryRemove(root, out _);
            return;
        }

        var username = config.NetworkUsername.Trim();
        // Only a changed username or password clears the retry timer; reloading the same
        // configuration keeps the 30-second back-off.
        if (!Known.TryGetValue(root, out var previous) || previous.Username != username || previous.Password != password)
        {
            LastAttempt.TryRemove(root, out _); // a new password should win at once
        }

        Known[root] = (username, password);
    }

    /// <summary>
    /// Makes sure the UNC share of this path can be reached with the configured credentials.
    /// Returns true when the connection was made. Safe to call on every read of the share.
    /// </summary>
    public static bool TryConnect(string? path, out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var root = ShareRoot(path);
        if (root is null || !Known.TryGetValue(root, out var credentials))
        {
            return false;
        }

        // The timestamp is written before the attempt, so a success also suppresses further
        // attempts for 30 seconds; callers get false then even though the share is connected.
        if (LastAttempt.TryGetValue(root, out var last) && DateTime.UtcNow - last < RetryEvery)
        {
            return false; // attempted recently — do not retry on every file read
        }

        LastAttempt[root] = DateTime.UtcNow;

        // No "\" or "@" in the user name means a local account — the share server's own machine name is then the natural domain.
        var user = credentials.Username.Contains('\\') || credentials.Username.Contains('@')
            ? credentials.Username
            : ServerOf(root) + "\\" + credentials.Username;

        var result = AddConnection(root, user, credentials.Password);
        // Windows allows one set of credentials per server per logon session, so the existing
        // session is force-cancelled and the request made once more.
        if (result == ErrorSessionCredentialConflict)
        {
            // an open session with other credentials blocks the request
            WNetCancelConnection2(root, 0, true);
            result = AddConnection(root, user, credentials.Password);
        }

        // Error 85 means the share was already connected, which is as good as a fresh connection.
        if (result is 0 or ErrorAlreadyAssigned)
        {
            Log.Information("FENRINO: conectado a la carpeta compartida {Share} con el usuario de red {User}", root, user);
            return true;
        }

        // Win32Exception turns the WNet error code into the system's message text for the caller
        // and the log.
        error = new Win32Exception(result).Message;
        Log.Warning(
            "FENRINO: no se pudo conectar a {Share} con el usuario de red {User}: {Code} {Message}",
            root, user, result, error);
        return false;
    }

    /// <summary>Whether the path is on a UNC share.</summary>
    public static bool IsNetworkPath(string? path) => ShareRoot(path) is not null;

    /// <summary>The UNC share (\\server\share) of a network path, or null when it is not one.</summary>
    public static string? ShareRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        path = path.Trim();
        // "\\?\" is excluded because a verbatim path's first segments are not a server and share.
        if (!path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return null; // a local drive letter, or a device/verbatim path with no share to connect
        }

        // Empty segments are dropped, so "\\srv\\share\x" still yields "\\srv\share"; a path with
        // only a server, like "\\srv", has no share and gives null.
        var parts = path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? null : $@"\\{parts[0]}\{parts[1]}";
    }

    /// <summary>The server part of a share root: @"\\server\share" → "server".</summary>
    public static string ServerOf(string root) => root.TrimStart('\\').Split('\\')[0];

    /// <summary>
    /// A local path typed as a drive letter (Z:\FENRINO), resolved to its full UNC path
    /// (\\server.domain\share\FENRINO) through the Windows mapping table. A path already typed as
    /// UNC, or whose drive is not a mapped network drive, comes back unchanged.
    /// </summary>
    public static string ToUncPath(string? path)
    {
        // The null-forgiving return hands back null or blank input as it came.
        if (string.IsNullOrWhiteSpace(path) || !OperatingSystem.IsWindows())
        {
            return path!;
        }

        var trimmed = path.Trim();
        // Only "X:\" or "X:/" forms are resolved; "X:" alone or "X:file" come back trimmed but
        // unchanged.
        if (trimmed.Length < 3 || trimmed[1] != ':' || !char.IsLetter(trimmed[0]) || (trimmed[2] != '\\' && trimmed[2] != '/'))
        {
            return trimmed;
        }

        try
        {
            var buffer = new StringBuilder(1024);
            var length = buffer.Capacity;
            // Only the "X:" drive part is looked up; any non-zero result, including an unmapped or
            // local drive, keeps the typed path.
            if (WNetGetConnection(trimmed[..2], buffer, ref length) != 0)
            {
                return trimmed; // not a mapped network drive
            }

            // The trailing backslash is trimmed because the rest of the path appended below starts
            // with one: "Z:\FENRINO" with "\\srv\share" gives "\\srv\share\FENRINO".
            var unc = buffer.ToString().TrimEnd('\\');
            if (!unc.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return trimmed;
            }

            var resolved = unc + trimmed[2..].Replace('/', '\\');
            Log.Information("FENRINO: la unidad {Drive} es {Root}; se usa la ruta completa {Unc}", trimmed[..2], unc, resolved);
            return resolved;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FENRINO: no se pudo resolver la unidad de red de {Path}", trimmed);
            return trimmed;
        }
    }

    /// <summary>Encrypts a clear password for storage with a key derived from the configuration id.</summary>
    public static string Protect(string password, Guid configId)
    {
        using var aes = Aes.Create();
        aes.Key = KeyFor(configId);
        // A fresh random IV per call means the same password stores as a different value each
        // time.
        aes.GenerateIV();
        var clear = Encoding.UTF8.GetBytes(password);
        var cipher = aes.EncryptCbc(clear, aes.IV, PaddingMode.PKCS7);
        // Stored layout: "v1:" + base64 of the 16-byte IV followed by the cipher text; Unprotect
        // reads exactly this.
        return Prefix + Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    /// <summary>The clear password, or null when the stored value cannot be read.</summary>
    public static string? Unprotect(string protectedValue, Guid configId)
    {
        try
        {
            if (!protectedValue.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return null;
            }

            var blob = Convert.FromBase64String(protectedValue[Prefix.Length..]);
            // 32 bytes is the 16-byte IV plus at least one 16-byte AES block, the shortest value
            // Protect can produce.
            if (blob.Length < 32)
            {
                return null;
            }

            using var aes = Aes.Create();
            aes.Key = KeyFor(configId);
            // A wrong configuration id gives a different key; that usually fails the padding check
            // and lands in the catch as null.
            var clear = aes.DecryptCbc(blob.AsSpan(16), blob.AsSpan(0, 16), PaddingMode.PKCS7);
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FENRINO: no se pudo leer la contraseña de red guardada (vuelve a escribirla en Integraciones)");
            return null;
        }
    }

    /// <summary>An AES-256 key derived from the configuration id.</summary>
    private static byte[] KeyFor(Guid configId) => SHA256.HashData(
        Encoding.UTF8.GetBytes("Solvedex|FenrinoNetworkShare|v1|" + configId.ToString("N")));

    private static int AddConnection(string root, string user, string password)
    {
        // No local name is given, so the share is connected without taking a drive letter.
        var netResource = new NetResource { dwType = ResourceTypeDisk, lpRemoteName = root };
        return WNetAddConnection2(ref netResource, password, user, 0);
    }
}
