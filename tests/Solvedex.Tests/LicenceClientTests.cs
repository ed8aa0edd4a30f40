/*
 * Tests the licence client against a local licence server, _licenceServer, that answers every
 * token with LicenseServerStandIn.Refusal, together with a master database created by
 * MariaDbServer. LicenseValidationService reads a company's licence URL and token through a
 * FileCredentialStore, asks the server, and caches the answer as the company's status.
 * CompanyAdminService writes those credentials in the first place. LicenseNotificationService
 * talks to the same server directly with a URL and token. Each test instance has its own
 * credential folder and server, which Dispose removes.
 */
using Solvedex.CredentialStore.File;
using Solvedex.Domain.Entities;
using Solvedex.LicenseServer.StandIn;
using Solvedex.Persistence;
using Solvedex.Persistence.Licensing;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// The program's licence client against the licence server stand-in, which refuses every licence:
/// no company opens.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class LicenceClientTests(MariaDbServer server) : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own credential folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "solvedex-creds-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly LicenseServerStandIn _licenceServer = new();
    /// <summary>
    /// Each access makes a new store over the same folder, so credentials written through one store
    /// are read through another.
    /// </summary>
    private FileCredentialStore Store => new(_folder);

    public void Dispose()
    {
        _licenceServer.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The company row has no licence URL or token.
    /// </summary>
    private static async Task<Guid> AddCompanyAsync(MasterDbContext master)
    {
        var company = new Company { Id = Guid.NewGuid(), RUC = "20100000009", RazonSocial = "EMPRESA DE PRUEBA SAC", IsActive = true, CreatedAt = DateTime.UtcNow };
        master.Companies.Add(company);
        await master.SaveChangesAsync();
        return company.Id;
    }

    [Fact]
    public async Task ValidateNow_RefusedToken_GivesTheServerMessage()
    {
        await using var master = await server.NewMasterAsync();

        // ValidateNowAsync takes the URL and token directly instead of reading them from the
        // store.
        var result = await new LicenseValidationService(master, Store).ValidateNowAsync(_licenceServer.BaseUrl, "TOKEN-DESCONOCIDO");

        Assert.False(result.Success);
        Assert.Equal(LicenseServerStandIn.Refusal, result.Message);
    }

    [Fact]
    public async Task CheckAccess_CompanyWithoutLicence_IsRefused_AndNoStatusIsRecorded()
    {
        await using var master = await server.NewMasterAsync();
        var companyId = await AddCompanyAsync(master);
        var licence = new LicenseValidationService(master, Store);

        // With no credentials stored, access is denied without a server refusal: IsLicenseRejected
        // stays false and no status is cached, so IsValid is null.
        var decision = await licence.CheckAccessAsync(companyId);

        Assert.False(decision.Allowed);
        Assert.False(decision.IsLicenseRejected);
        Assert.Null((await licence.GetCachedStatusAsync(companyId)).IsValid);
    }

    [Fact]
    public async Task CheckAccess_TokenTheServerRefuses_IsRejected_AndTheRefusalIsTheCachedStatus()
    {
        await using var master = await server.NewMasterAsync();
        var companyId = await AddCompanyAsync(master);
        // Stores the licence URL and token for the company, where CheckAccessAsync reads them
        // through Store.
        await new CompanyAdminService(master, Store, DatabaseProvider.MariaDb)
            .UpdateLicenseCredentialsAsync(companyId, _licenceServer.BaseUrl, "TOKEN-DESCONOCIDO");
        var licence = new LicenseValidationService(master, Store);

        var decision = await licence.CheckAccessAsync(companyId);

        Assert.False(decision.Allowed);
        Assert.True(decision.IsLicenseRejected);
        Assert.Equal(LicenseServerStandIn.Refusal, decision.Message);
        // A refusal from the server is cached as the company's status, with its message and the
        // time of the check.
        var status = await licence.GetCachedStatusAsync(companyId);
        Assert.False(status.IsValid);
        Assert.Equal(LicenseServerStandIn.Refusal, status.StatusMessage);
        Assert.NotNull(status.LastCheckAt);
    }

    [Fact]
    public async Task Notifications_AreRefusedWithTheServerMessage()
    {
        var notifications = new LicenseNotificationService();

        var result = await notifications.GetNotificationsAsync(_licenceServer.BaseUrl, "TOKEN-DESCONOCIDO");

        Assert.False(result.Success);
        Assert.Equal(LicenseServerStandIn.Refusal, result.ErrorMessage);
        // Unlike GetNotificationsAsync, which reports the refusal in its result,
        // MarkAllAsReadAsync lets the HTTP failure escape as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => notifications.MarkAllAsReadAsync(_licenceServer.BaseUrl, "TOKEN-DESCONOCIDO"));
    }
}
