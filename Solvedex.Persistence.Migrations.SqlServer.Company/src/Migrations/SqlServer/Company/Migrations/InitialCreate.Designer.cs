#nullable disable

#pragma warning disable CA1814

using Solvedex.Persistence.CompanyDb;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Solvedex.Persistence.Migrations.SqlServer.Company.Migrations;

[DbContext(typeof(CompanyDbContext))]
[Migration("20260922063009_InitialCreate")]
public partial class InitialCreate : Migration
{
}
