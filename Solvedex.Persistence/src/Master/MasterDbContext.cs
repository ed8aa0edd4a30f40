/*
 * Maps the master tables and seeds them through HasData: one administrator role, one admin user
 * linked to it, and the base permissions, each granted to that role. Every seeded value is a
 * constant, so the model stays identical across builds and a migration changes only when the seed
 * lists do.
 */
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.Master;

/// <summary>
/// Contexto de EF Core de la BD Maestra: usuarios, roles, permisos, empresas y qué usuario
/// entra a qué empresa. Siembra el rol Administrador con los permisos base y el primer
/// usuario; los permisos que llegan después los agrega <see cref="ExtraPermissionsSeeder"/>.
/// </summary>
public class MasterDbContext : DbContext
{
    /// <summary>Rol Administrador; el mismo id que usa <see cref="ExtraPermissionsSeeder"/>.</summary>
    public static readonly Guid AdminRoleId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    /// <summary>Primer usuario: «admin», contraseña inicial «admin».</summary>
    public static readonly Guid AdminUserId = Guid.Parse("00000000-0000-0000-0003-000000000001");

    // PBKDF2-SHA256, "iteraciones.salBase64.hashBase64" (formato de IPasswordHasher) de «admin».
    private const string AdminPasswordHash = "100000.7Kr5/equOgykmOk+4QSEvQ==.aAi4jVSRKIPzBWVEND4DxgebJ0x/mm58hha4HIpTJ3k=";

    /// <summary>
    /// A fixed timestamp keeps the seed rows unchanged between model snapshots, whereas a clock
    /// value would alter the seed on every build.
    /// </summary>
    private static readonly DateTime SeedDate = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Order matters because a permission's id comes from its position, so reordering the list or
    /// inserting into its middle changes seeded ids.
    /// </summary>
    private static readonly (string Code, string Description)[] BasePermissions =
    [
        ("Bancos.Importar", "Importar estados de cuenta"),
        ("Bancos.Editar", "Editar movimientos bancarios"),
        ("Bancos.Eliminar", "Eliminar movimientos e importaciones"),
        ("Bancos.Procesar", "Procesar movimientos hacia la contabilidad"),
        ("Bancos.Vincular", "Vincular movimientos con documentos"),
        ("Integraciones.Configurar", "Configurar integraciones y backups"),
        ("Integraciones.Sincronizar", "Sincronizar y enviar a FENRINO"),
        ("Empresas.Crear", "Crear empresas"),
        ("Usuarios.Crear", "Crear usuarios"),
        ("Usuarios.Editar", "Editar usuarios y roles"),
    ];

    public MasterDbContext(DbContextOptions<MasterDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<UserCompany> UserCompanies => Set<UserCompany>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // With composite keys, a user-role, role-permission or user-company pair can be stored
        // only once.
        modelBuilder.Entity<UserRole>().HasKey(x => new { x.UserId, x.RoleId });
        modelBuilder.Entity<RolePermission>().HasKey(x => new { x.RoleId, x.PermissionId });
        modelBuilder.Entity<UserCompany>().HasKey(x => new { x.UserId, x.CompanyId });

        modelBuilder.Entity<User>().Property(u => u.Username).HasMaxLength(100);
        // Unique indexes on Username and Code reject duplicates in the database; the 100-character
        // limits give those columns bounded types, varchar(100) in the MySQL migration.
        modelBuilder.Entity<User>().HasIndex(u => u.Username).IsUnique();
        modelBuilder.Entity<Permission>().Property(p => p.Code).HasMaxLength(100);
        modelBuilder.Entity<Permission>().HasIndex(p => p.Code).IsUnique();
        modelBuilder.Entity<Company>().Property(c => c.RUC).HasMaxLength(11);

        modelBuilder.Entity<Role>().HasData(new Role { Id = AdminRoleId, Name = "Administrador", CreatedAt = SeedDate });
        modelBuilder.Entity<User>().HasData(new User
        {
            Id = AdminUserId,
            Username = "admin",
            PasswordHash = AdminPasswordHash,
            IsActive = true,
            CreatedAt = SeedDate
        });
        // Links the seeded user to the administrator role, so that user holds every base
        // permission.
        modelBuilder.Entity<UserRole>().HasData(new UserRole { UserId = AdminUserId, RoleId = AdminRoleId });

        // Ids 00000000-0000-0000-0001-00000000000N; los de ExtraPermissionsSeeder usan ...-0002-...
        var permissions = BasePermissions
            .Select((p, i) => new Permission
            {
                Id = Guid.Parse($"00000000-0000-0000-0001-{i + 1:D12}"),
                Code = p.Code,
                Description = p.Description
            })
            .ToArray();
        // Ids are "00000000-0000-0000-0001-" plus the position plus one in 12 digits: index 0
        // gives ...-0001-000000000001 and index 9 gives ...-0001-000000000010.
        modelBuilder.Entity<Permission>().HasData(permissions);
        // Grants each base permission to the administrator role.
        modelBuilder.Entity<RolePermission>().HasData(
            permissions.Select(p => new RolePermission { RoleId = AdminRoleId, PermissionId = p.Id }).ToArray());
    }
}
