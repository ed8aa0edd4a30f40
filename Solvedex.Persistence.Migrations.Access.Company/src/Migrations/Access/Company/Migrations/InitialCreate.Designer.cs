namespace Solvedex.Persistence.Migrations.Access.Company.Migrations {
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Solvedex.Persistence.CompanyDb.CompanyDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260922063009_InitialCreate")]
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <summary>
        /// EF Core creates migrations by reflection, so this parameterless constructor must remain.
        /// </summary>
        public InitialCreate() {
        }
    }
}
