/*
 * Each test gets a new master database, created by its migrations, in which admin/admin signs in.
 * The account services share that one context and one Pbkdf2PasswordHasher: UserAdminService and
 * RoleAdminService create or change users and roles, PasswordRecoveryService issues and spends
 * recovery codes, and AuthenticationService checks sign-in against what they stored.
 */
using Microsoft.EntityFrameworkCore;
using Solvedex.Application.Abstractions;
using Solvedex.Infrastructure.Security;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Users, roles and password recovery over a master database on the test MariaDB, created by its
/// migrations.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class MasterAccountTests(MariaDbServer server)
{
    /// <summary>
    /// One hasher serves every service, since passwords hashed on create or reset are verified by
    /// the same algorithm at sign-in.
    /// </summary>
    private readonly Pbkdf2PasswordHasher _hasher = new();

    private Task<MasterDbContext> NewMasterAsync() => server.NewMasterAsync();

    [Fact]
    public async Task SeededAdmin_SignsInOnANewMaster()
    {
        await using var db = await NewMasterAsync();

        var result = await new AuthenticationService(db, _hasher).AuthenticateAsync("admin", "admin");

        Assert.True(result.Success);
        Assert.Equal(MasterDbContext.AdminUserId, result.UserId);
    }

    [Fact]
    public async Task WrongPassword_IsRefused()
    {
        await using var db = await NewMasterAsync();

        var result = await new AuthenticationService(db, _hasher).AuthenticateAsync("admin", "admin1");

        Assert.False(result.Success);
        Assert.Equal("Usuario o contraseña incorrectos.", result.ErrorMessage);
    }

    [Fact]
    public async Task InactiveUser_IsRefusedWithTheRightPassword()
    {
        await using var db = await NewMasterAsync();
        // Deactivation alone refuses the sign-in below, even with the correct password.
        await new UserAdminService(db, _hasher).DeactivateUserAsync(MasterDbContext.AdminUserId);

        var result = await new AuthenticationService(db, _hasher).AuthenticateAsync("admin", "admin");

        Assert.False(result.Success);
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

        // Surrounding spaces in the user name are ignored: " maria " signs in as the user created
        // as "maria".
        var result = await new AuthenticationService(db, _hasher).AuthenticateAsync(" maria ", "secreto1");

        Assert.True(result.Success);
        Assert.Equal(userId, result.UserId);
        // The user's permissions come from the role named at creation.
        Assert.Equal(["Bancos.Importar"], await roles.GetPermissionsForUserAsync(userId));
    }

    [Fact]
    public async Task RecoveryCode_ResetsThePasswordOnce_AndAWrongCodeIsRefused()
    {
        await using var db = await NewMasterAsync();
        var userId = await new UserAdminService(db, _hasher).CreateUserAsync(
            new CreateUserRequest { Username = "jose", Password = "antigua1", RoleName = "Administrador" });
        var recovery = new PasswordRecoveryService(db, _hasher);
        var code = await recovery.GenerateRecoveryCodeAsync(userId);

        // A wrong code throws and changes nothing: the real code still resets the password on the
        // next line.
        await Assert.ThrowsAsync<ArgumentException>(() => recovery.ResetWithRecoveryCodeAsync(userId, "AAAA-BBBB-CCCC-DDDD", "nueva123"));
        // The code is accepted in lower case, so the comparison ignores case.
        await recovery.ResetWithRecoveryCodeAsync(userId, code.ToLowerInvariant(), "nueva123");

        var auth = new AuthenticationService(db, _hasher);
        Assert.False((await auth.AuthenticateAsync("jose", "antigua1")).Success);
        Assert.True((await auth.AuthenticateAsync("jose", "nueva123")).Success);

        // Un código ya usado no vuelve a servir.
        Assert.False(await recovery.HasRecoveryCodeAsync(userId));
        // A spent code is refused with the same exception as a wrong one.
        await Assert.ThrowsAsync<ArgumentException>(() => recovery.ResetWithRecoveryCodeAsync(userId, code, "otra1234"));
    }
}
