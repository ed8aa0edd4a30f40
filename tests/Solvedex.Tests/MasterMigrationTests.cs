/*
 * Builds the master context through its design-time factory for SQL Server and generates the full
 * migration script without connecting to a server, then checks that the model has no changes left
 * out of the migrations and that the DDL uses SQL Server types and none of the MySQL ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Solvedex.Persistence.Master;
using Xunit;

namespace Solvedex.Tests;

/// <summary>The master chain for SQL Server, checked without a server.</summary>
public sealed class MasterMigrationTests
{
    [Fact]
    public void SqlServerMasterChain_MatchesTheModelAndWritesSqlServerDdl()
    {
        using var db = new MasterDbContextDesignTimeFactory().CreateDbContext(["SqlServer"]);

        var script = db.GetService<IMigrator>().GenerateScript();

        // Compares the current model with the chain's model snapshot; true would mean a change has
        // no migration.
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Contains("[Id] uniqueidentifier NOT NULL", script);
        // Column types and a collation that MySQL and MariaDB use but SQL Server does not.
        foreach (var mySql in new[] { "longtext", "tinyint(1)", "datetime(6)", "char(36)", "ascii_general_ci" })
            Assert.DoesNotContain(mySql, script);
    }
}
