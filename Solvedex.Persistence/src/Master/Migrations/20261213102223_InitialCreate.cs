/*
 * Builds the master schema on MySQL: seven tables, the seed rows matching MasterDbContext's
 * HasData, and two unique indexes, with Down dropping the seven tables again. Guids are stored as
 * char(36) with an ASCII collation, unbounded strings as longtext and booleans as tinyint(1). No
 * foreign keys are declared, so join rows are guarded only by their composite primary keys and
 * tables can be created or dropped in any order. Editing the seed values here alone does not
 * change the model: later seed changes come from MasterDbContext's HasData, not from this
 * migration.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Solvedex.Persistence.Master.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sets utf8mb4 as the database default, so text columns can hold any Unicode
            // character, including four-byte ones.
            migrationBuilder.AlterDatabase()
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each row holds the connection data of one company database: host, port, name, user
            // and UseSsl. It also holds LicenseApiUrl, which with CreatedBy, UpdatedAt and
            // UpdatedBy is the only nullable column.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    RUC = table.Column<string>(type: "varchar(11)", maxLength: 11, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RazonSocial = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Host = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Port = table.Column<int>(type: "int", nullable: false),
                    DatabaseName = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DatabaseUsername = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UseSsl = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    LicenseApiUrl = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Only a primary key is declared; RUC has no unique index, so two companies
                    // can share a RUC at the database level.
                    table.PrimaryKey("PK_Companies", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Code is varchar(100) rather than longtext, so the unique index created at the end
            // can cover it.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Code = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Description = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // RolePermissions refers to permissions only by id, with no constraint tying
                    // the two tables.
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Join table between roles and permissions; its two char(36) columns form the whole
            // row, with no surrogate id or timestamps.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    RoleId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    PermissionId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci")
                },
                constraints: table =>
                {
                    // The composite key rejects granting the same permission to a role twice.
                    table.PrimaryKey("PK_RolePermissions", x => new { x.RoleId, x.PermissionId });
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Roles keep CreatedAt and the nullable CreatedBy, UpdatedAt and UpdatedBy, like
            // Companies and Users.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Name = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Name is longtext with no index, so role names are not forced to be unique.
                    table.PrimaryKey("PK_Roles", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Join table saying which user may enter which company; it stores nothing besides the
            // two ids.
            migrationBuilder.CreateTable(
                name: "UserCompanies",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    CompanyId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci")
                },
                constraints: table =>
                {
                    // A user can be linked to a given company only once.
                    table.PrimaryKey("PK_UserCompanies", x => new { x.UserId, x.CompanyId });
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Join table assigning roles to users.
            migrationBuilder.CreateTable(
                name: "UserRoles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    RoleId = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci")
                },
                constraints: table =>
                {
                    // A user can hold a given role only once.
                    table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Email and RecoveryCodeHash are nullable, so the seeded admin starts without them.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "char(36)", nullable: false, collation: "ascii_general_ci"),
                    Username = table.Column<string>(type: "varchar(100)", maxLength: 100, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PasswordHash = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsActive = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    Email = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RecoveryCodeHash = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    CreatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Id is the only key; username uniqueness comes from IX_Users_Username below.
                    table.PrimaryKey("PK_Users", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Ten base permissions in the same order as BasePermissions, with ids
            // ...-0001-000000000001 to ...-0001-000000000010, so the tenth id ends in the digits
            // 10.
            migrationBuilder.InsertData(
                table: "Permissions",
                columns: new[] { "Id", "Code", "Description" },
                values: new object[,]
                {
                    { new Guid("00000000-0000-0000-0001-000000000001"), "Bancos.Importar", "Importar estados de cuenta" },
                    { new Guid("00000000-0000-0000-0001-000000000002"), "Bancos.Editar", "Editar movimientos bancarios" },
                    { new Guid("00000000-0000-0000-0001-000000000003"), "Bancos.Eliminar", "Eliminar movimientos e importaciones" },
                    { new Guid("00000000-0000-0000-0001-000000000004"), "Bancos.Procesar", "Procesar movimientos hacia la contabilidad" },
                    { new Guid("00000000-0000-0000-0001-000000000005"), "Bancos.Vincular", "Vincular movimientos con documentos" },
                    { new Guid("00000000-0000-0000-0001-000000000006"), "Integraciones.Configurar", "Configurar integraciones y backups" },
                    { new Guid("00000000-0000-0000-0001-000000000007"), "Integraciones.Sincronizar", "Sincronizar y enviar a FENRINO" },
                    { new Guid("00000000-0000-0000-0001-000000000008"), "Empresas.Crear", "Crear empresas" },
                    { new Guid("00000000-0000-0000-0001-000000000009"), "Usuarios.Crear", "Crear usuarios" },
                    { new Guid("00000000-0000-0000-0001-000000000010"), "Usuarios.Editar", "Editar usuarios y roles" }
                });

            // The column order is PermissionId then RoleId, so each pair lists the permission
            // first; all ten are granted to the administrator role ...-0000-000000000001.
            migrationBuilder.InsertData(
                table: "RolePermissions",
                columns: new[] { "PermissionId", "RoleId" },
                values: new object[,]
                {
                    { new Guid("00000000-0000-0000-0001-000000000001"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000002"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000003"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000004"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000005"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000006"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000007"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000008"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000009"), new Guid("00000000-0000-0000-0000-000000000001") },
                    { new Guid("00000000-0000-0000-0001-000000000010"), new Guid("00000000-0000-0000-0000-000000000001") }
                });

            // The administrator role, with the same id and fixed creation timestamp as the
            // context's constants.
            migrationBuilder.InsertData(
                table: "Roles",
                columns: new[] { "Id", "CreatedAt", "CreatedBy", "Name", "UpdatedAt", "UpdatedBy" },
                values: new object[] { new Guid("00000000-0000-0000-0000-000000000001"), new DateTime(2025, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc), null, "Administrador", null, null });

            // Links the admin user ...-0003-000000000001 to the administrator role; the values
            // follow the column list RoleId, UserId.
            migrationBuilder.InsertData(
                table: "UserRoles",
                columns: new[] { "RoleId", "UserId" },
                values: new object[] { new Guid("00000000-0000-0000-0000-000000000001"), new Guid("00000000-0000-0000-0003-000000000001") });

            // The admin user is active, has the same password hash string as AdminPasswordHash,
            // and has no email or recovery code. Editing that constant later shows up as a data
            // update in a new migration, not as a change here.
            migrationBuilder.InsertData(
                table: "Users",
                columns: new[] { "Id", "CreatedAt", "CreatedBy", "Email", "IsActive", "PasswordHash", "RecoveryCodeHash", "UpdatedAt", "UpdatedBy", "Username" },
                values: new object[] { new Guid("00000000-0000-0000-0003-000000000001"), new DateTime(2025, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc), null, null, true, "100000.7Kr5/equOgykmOk+4QSEvQ==.aAi4jVSRKIPzBWVEND4DxgebJ0x/mm58hha4HIpTJ3k=", null, null, null, "admin" });

            // The unique indexes are created after the inserts; the seed has distinct codes and a
            // single username, so index creation succeeds.
            migrationBuilder.CreateIndex(
                name: "IX_Permissions_Code",
                table: "Permissions",
                column: "Code",
                unique: true);

            // Keeps usernames unique, so a second user named admin would be rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every table created in Up, losing all users, roles, permissions and
            // companies; without foreign keys the drop order does not matter.
            migrationBuilder.DropTable(
                name: "Companies");

            // Permissions and RolePermissions can be dropped in either order because no foreign
            // key links them.
            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "UserCompanies");

            migrationBuilder.DropTable(
                name: "UserRoles");

            // After Down, the seeded admin user and its password hash are gone, and applying Up
            // again recreates them.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
