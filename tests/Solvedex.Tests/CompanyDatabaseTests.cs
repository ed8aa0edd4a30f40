/*
 * Covers creating a company and opening its database, on MariaDB through the shared MariaDbServer
 * fixture and on Access files in a temporary folder. CompanyAdminService registers the company in
 * a master context and saves its connection credentials in a FileCredentialStore.
 * CompanyDbContextFactory later reads that master row and the same store to open the company's
 * context. Each test uses a fresh master and a random database name, so tests never reuse a
 * database. The tests also check refusal of a duplicate RUC, two concurrent first opens, and
 * validation of an Access master file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using MySqlConnector;
using Solvedex.Application.Abstractions;
using Solvedex.CredentialStore.File;
using Solvedex.Persistence;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Routing;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// New companies on MariaDB: CompanyAdminService creates the company's database and
/// CompanyDbContextFactory opens it, both migrating it to the current model.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class CompanyDatabaseTests(MariaDbServer server) : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID give each test instance its own credential folder. xUnit
    /// builds a new class instance for every test, so Dispose removes only that test's folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "solvedex-creds-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>
    /// A new store is built on every access over the same folder. What the admin service saves
    /// through one instance is read back by the factory through another, so the folder, not the
    /// object, carries the credentials between them.
    /// </summary>
    private FileCredentialStore Store => new(_folder);

    public void Dispose()
    {
        // Nothing here creates the folder, so its existence is checked before the recursive
        // delete.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The server's own user and password double as the company's database login. The random name
    /// keeps repeated runs from colliding on one server.
    /// </summary>
    private CreateCompanyRequest Request(string ruc) => new()
    {
        RUC = ruc,
        RazonSocial = "EMPRESA DE PRUEBA SAC",
        Host = "127.0.0.1",
        Port = server.Port,
        DatabaseName = "company_" + Guid.NewGuid().ToString("N")[..8],
        DatabaseUsername = MariaDbServer.User,
        DatabasePassword = MariaDbServer.Password,
    };

    [Fact]
    public async Task NewCompany_OpensWithItsSeededSettings()
    {
        await using var master = await server.NewMasterAsync();
        var companyId = await new CompanyAdminService(master, Store, DatabaseProvider.MariaDb).CreateCompanyAsync(Request("20100000001"));

        // Opening looks up the company in master and its credentials in the store. A single
        // settings row with Id 1 and PEN proves the database was migrated and seeded.
        await using var company = await new CompanyDbContextFactory(master, Store, DatabaseProvider.MariaDb).CreateAsync(companyId);

        var settings = await company.Settings.SingleAsync();
        Assert.Equal((1, "PEN"), (settings.Id, settings.BaseCurrency));
    }

    [Fact]
    public async Task TwoFirstOpensAtOnce_BothWaitForTheMigration()
    {
        await using var master = await server.NewMasterAsync();
        var request = Request("20100000004");
        var companyId = await new CompanyAdminService(master, Store, DatabaseProvider.MariaDb).CreateCompanyAsync(request);
        // The freshly created database is dropped through a connection to the system "mysql"
        // database. Both opens below then find it missing and must create and migrate it
        // themselves.
        await using (var root = new MySqlConnection(server.ConnectionString("mysql")))
        {
            await root.OpenAsync();
            await new MySqlCommand($"DROP DATABASE {request.DatabaseName}", root).ExecuteNonQueryAsync();
        }
        // A second master context on the same connection string is needed because one DbContext
        // cannot run two operations at once.
        await using var otherMaster = new MasterDbContext(new DbContextOptionsBuilder<MasterDbContext>()
            .UseMySql(master.Database.GetConnectionString(), ServerVersion.Parse("10.11-mariadb")).Options);

        async Task<string> OpenAndReadAsync(MasterDbContext db)
        {
            await using var company = await new CompanyDbContextFactory(db, Store, DatabaseProvider.MariaDb).CreateAsync(companyId);
            return (await company.Settings.SingleAsync()).BaseCurrency;
        }

        // Both opens run concurrently, and each must read PEN. Neither may query settings before
        // the migration has finished.
        Assert.Equal(["PEN", "PEN"], await Task.WhenAll(OpenAndReadAsync(master), OpenAndReadAsync(otherMaster)));
    }

    [Fact]
    public async Task SecondCompanyWithTheSameRuc_IsRefused()
    {
        await using var master = await server.NewMasterAsync();
        var admin = new CompanyAdminService(master, Store, DatabaseProvider.MariaDb);
        var firstId = await admin.CreateCompanyAsync(Request("20100000002"));

        // The second create with the same RUC throws, and the exception reports the id of the
        // company already registered.
        var refused = await Assert.ThrowsAsync<CompanyAlreadyRegisteredException>(() => admin.CreateCompanyAsync(Request("20100000002")));

        Assert.Equal(firstId, refused.CompanyId);
    }
}

/// <summary>
/// The Access paths through the Jet stand-in: a master file created by its migrations, and a
/// company whose Access database the company chain creates.
/// </summary>
public sealed class AccessDatabaseTests : IDisposable
{
    /// <summary>
    /// The folder is created up front because the Access files and the credential store both live
    /// in it, and Dispose deletes it without checking.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solvedex-access-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private async Task<MasterDbContext> NewMasterAsync()
    {
        // The master uses Jet over OLE DB with the Access master migrations assembly.
        // PendingModelChangesWarning is ignored so that MigrateAsync does not fail when the model
        // differs from that assembly's snapshot.
        var db = new MasterDbContext(new DbContextOptionsBuilder<MasterDbContext>()
            .UseJetOleDb(
                DatabaseConnectionStringBuilder.BuildAccess(Path.Combine(_folder, "Master.accdb")),
                jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Master"))
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
            .Options);
        await db.Database.MigrateAsync();
        return db;
    }

    [Fact]
    public async Task MigratedMasterFile_IsAccepted()
    {
        // The master is disposed first so the file is closed before it is validated.
        await (await NewMasterAsync()).DisposeAsync();

        var check = await MasterDatabaseFile.ValidateAccessAsync(Path.Combine(_folder, "Master.accdb"));

        // A null problem text marks the migrated file as accepted.
        Assert.Equal(new MasterDatabaseCheck(null, 0, 1), check);
    }

    [Fact]
    public async Task ForeignFile_IsRefused()
    {
        var path = Path.Combine(_folder, "Otra.accdb");
        // A zero-byte file stands for any file that is not the master.
        await File.WriteAllBytesAsync(path, []);

        var check = await MasterDatabaseFile.ValidateAccessAsync(path);

        Assert.Equal("El archivo abre, pero no es la base principal de Solvedex.", check.Problem);
    }

    [Fact]
    public async Task NewAccessCompany_OpensWithItsSeededSettings()
    {
        await using var master = await NewMasterAsync();
        var store = new FileCredentialStore(_folder);
        // For Access, DatabaseName is just the file path; no host, port or login is given.
        var companyId = await new CompanyAdminService(master, store, DatabaseProvider.Access).CreateCompanyAsync(new CreateCompanyRequest
        {
            RUC = "20100000003",
            RazonSocial = "EMPRESA DE PRUEBA SAC",
            DatabaseName = Path.Combine(_folder, "Empresa.accdb"),
        });

        await using var company = await new CompanyDbContextFactory(master, store, DatabaseProvider.Access).CreateAsync(companyId);

        var settings = await company.Settings.SingleAsync();
        Assert.Equal((1, "PEN"), (settings.Id, settings.BaseCurrency));
    }
}
