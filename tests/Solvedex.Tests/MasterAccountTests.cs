using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Abstractions;
using Solvedex.Infrastructure.Security;
using Solvedex.LicenseServer.StandIn;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Users, roles and password recovery over a master database on the test MariaDB. No master
/// migrations are shipped yet, so the schema comes from EnsureCreatedAsync.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class MasterAccountTests(MariaDbServer server)
{
    private readonly Pbkdf2PasswordHasher _hasher = new();

    private async Task<MasterDbContext> NewMasterAsync()
    {
        var cs = server.ConnectionString("master_" + Guid.NewGuid().ToString("N")[..8]);
        var db = new MasterDbContext(new DbContextOptionsBuilder<MasterDbContext>()
            .UseMySql(cs, ServerVersion.AutoDetect(cs)).Options);
        await db.Database.EnsureCreatedAsync();
        return db;
    }

    [Fact]
    public async Task UserWithNewRole_SignsInAndHoldsTheRolePermissions()
    {
        await using var db = await NewMasterAsync();
        var roles = new RoleAdminService(db);
        var roleId = await roles.CreateRoleAsync("Contador");
        await roles.SavePermissionsForRoleAsync(roleId, ["Bancos.Importar"]);
        var userId = await new UserAdminService(db, _hasher).CreateUserAsync(
            new CreateUserRequest { Username = "maria", Password = "secreto1", RoleName = "Contador" });

        var result = await new AuthenticationService(db, _hasher).AuthenticateAsync(" maria ", "secreto1");

        Assert.True(result.Success);
        Assert.Equal(userId, result.UserId);
        Assert.Equal(["Bancos.Importar"], await roles.GetPermissionsForUserAsync(userId));
    }

    [Fact]
    public async Task RecoveryCode_ResetsThePassword_AndAWrongCodeIsRefused()
    {
        await using var db = await NewMasterAsync();
        var userId = await new UserAdminService(db, _hasher).CreateUserAsync(
            new CreateUserRequest { Username = "jose", Password = "antigua1", RoleName = "Administrador" });
        var recovery = new PasswordRecoveryService(db, _hasher);
        var code = await recovery.GenerateRecoveryCodeAsync(userId);

        await Assert.ThrowsAsync<ArgumentException>(() => recovery.ResetWithRecoveryCodeAsync(userId, "AAAA-BBBB-CCCC-DDDD", "nueva123"));
        await recovery.ResetWithRecoveryCodeAsync(userId, code.ToLowerInvariant(), "nueva123");

        var auth = new AuthenticationService(db, _hasher);
        Assert.False((await auth.AuthenticateAsync("jose", "antigua1")).Success);
        Assert.True((await auth.AuthenticateAsync("jose", "nueva123")).Success);
    }

    [Fact]
    public async Task LicenceCheck_IsRefusedWithoutALicenceServer()
    {
        ILicenseValidationService licence = new RefusingLicenseValidationService();

        var decision = await licence.CheckAccessAsync(Guid.NewGuid());

        Assert.False(decision.Allowed);
    }
}
