namespace Solvedex.Persistence.Migrations.Access.Company.Migrations {
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <summary>
        /// EF Core creates migrations by reflection, so this parameterless constructor must remain.
        /// </summary>
        public InitialCreate() {
        }
    }
}
