/*
 * Runs one disposable MariaDB server for a whole test collection. The constructor installs the
 * server binary when it is absent, initialises a new data directory, starts mariadbd on a loopback
 * port, waits for its socket and creates the test user over that socket. Tests then get connection
 * strings or freshly migrated master databases from it, and Dispose kills the process and deletes
 * the directory. MariaDbCollection shares the instance through xUnit's collection fixture, so
 * classes tagged with its name reuse the same server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// A throw-away MariaDB server for the tests: installs mariadb-server when it is missing, creates a
/// data dir under /tmp, starts mariadbd on a free port of 127.0.0.1 and stops it by its own pid.
/// </summary>
public sealed class MariaDbServer : IDisposable
{
    public const string User = "solvedex";
    public const string Password = "solvedex-test";

    private readonly Process _process;
    private readonly string _dataDir;

    public int Port { get; }

    public MariaDbServer()
    {
        if (!File.Exists("/usr/sbin/mariadbd"))
        {
            Run("apt-get", "update -qq");
            Run("apt-get", "install -y -qq mariadb-server", ("DEBIAN_FRONTEND", "noninteractive"));
        }

        // The eight-hex-digit suffix from a new Guid keeps data directories of separate runs from
        // colliding in the temp folder.
        _dataDir = Path.Combine(Path.GetTempPath(), "solvedex-mariadb-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_dataDir);
        Run("mariadb-install-db", $"--no-defaults --datadir={_dataDir} --user=root --auth-root-authentication-method=normal");

        // Binding port 0 makes the operating system pick a free port, which is read and released
        // so mariadbd can bind it next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _process = Process.Start(new ProcessStartInfo("/usr/sbin/mariadbd",
            $"--no-defaults --datadir={_dataDir} --user=root --port={Port} --bind-address=127.0.0.1 --max-connections=1000 --socket={_dataDir}/sock")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both redirected streams are drained asynchronously so the server never blocks on a full
        // pipe while it runs.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(60);
        // The socket file is the readiness signal. Polling every 200 ms stops after 60 seconds, or
        // as soon as the process exits, and turns either case into an exception.
        while (!File.Exists($"{_dataDir}/sock"))
        {
            if (DateTime.UtcNow > deadline || _process.HasExited)
                throw new InvalidOperationException("mariadbd did not start");
            Thread.Sleep(200);
        }
        // The user is created for both the '%' and 'localhost' hosts with all grants, through
        // root's socket login, so the TCP connections built by ConnectionString can authenticate.
        Run("mariadb", $"--no-defaults -uroot -S {_dataDir}/sock -e \"CREATE USER '{User}'@'%' IDENTIFIED BY '{Password}'; GRANT ALL ON *.* TO '{User}'@'%' WITH GRANT OPTION; CREATE USER '{User}'@'localhost' IDENTIFIED BY '{Password}'; GRANT ALL ON *.* TO '{User}'@'localhost' WITH GRANT OPTION;\"");
    }

    public string ConnectionString(string database)
        => $"Server=127.0.0.1;Port={Port};Database={database};User ID={User};Password={Password};";

    /// <summary>A new master database on this server, created by its migrations.</summary>
    public async Task<MasterDbContext> NewMasterAsync()
    {
        var cs = ConnectionString("master_" + Guid.NewGuid().ToString("N")[..8]);
        var db = new MasterDbContext(new DbContextOptionsBuilder<MasterDbContext>()
            .UseMySql(cs, ServerVersion.AutoDetect(cs)).Options);
        await db.Database.MigrateAsync();
        return db;
    }

    private static void Run(string file, string args, params (string Key, string Value)[] env)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (key, value) in env) info.Environment[key] = value;
        using var p = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe fills and
        // stalls the child. The error text is used only when the exit code is non-zero.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} failed: {err.Result}");
    }

    public void Dispose()
    {
        // Cleanup failures are swallowed so disposing the fixture does not throw.
        try { if (!_process.HasExited) { _process.Kill(); _process.WaitForExit(30000); } } catch { }
        try { Directory.Delete(_dataDir, true); } catch { }
    }
}

[CollectionDefinition(Name)]
public sealed class MariaDbCollection : ICollectionFixture<MariaDbServer>
{
    public const string Name = "MariaDB";
}
