// Stand-in for the EntityFrameworkCore.Jet package (the Access provider), which the registry does not serve.
// It gives the UseJetOleDb call and the `jet =>` options that Solvedex makes, and hands the work on to
// EF Core's SQLite provider: the Access file named in the connection string is opened as a SQLite file.
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace EntityFrameworkCore.Jet
{

/// <summary>The options that the <c>jet =&gt;</c> lambdas set.</summary>
public sealed class JetDbContextOptionsBuilder
{
    private readonly SqliteDbContextOptionsBuilder _inner;

    internal JetDbContextOptionsBuilder(SqliteDbContextOptionsBuilder inner) => _inner = inner;

    public JetDbContextOptionsBuilder MigrationsAssembly(string? assemblyName)
    {
        _inner.MigrationsAssembly(assemblyName);
        return this;
    }
}
}

// The package declares its UseJetOleDb extensions in Microsoft.EntityFrameworkCore, like the other providers.
namespace Microsoft.EntityFrameworkCore
{
using global::EntityFrameworkCore.Jet;

public static class JetDbContextOptionsBuilderExtensions
{
    /// <summary>
    /// Opens the Access file of an OLE DB connection string ("Provider=...;Data Source=file.accdb;...").
    /// </summary>
    public static DbContextOptionsBuilder UseJetOleDb(
        this DbContextOptionsBuilder optionsBuilder,
        string connectionString,
        Action<JetDbContextOptionsBuilder>? jetOptionsAction = null)
        => optionsBuilder.UseSqlite(
            ToSqliteConnectionString(connectionString),
            sqlite => jetOptionsAction?.Invoke(new JetDbContextOptionsBuilder(sqlite)));

    public static DbContextOptionsBuilder<TContext> UseJetOleDb<TContext>(
        this DbContextOptionsBuilder<TContext> optionsBuilder,
        string connectionString,
        Action<JetDbContextOptionsBuilder>? jetOptionsAction = null)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseJetOleDb((DbContextOptionsBuilder)optionsBuilder, connectionString, jetOptionsAction);

    /// <summary>Keeps the Data Source of the OLE DB string; the provider and Jet options do not apply to SQLite.</summary>
    public static string ToSqliteConnectionString(string oleDbConnectionString)
    {
        var source = new DbConnectionStringBuilder { ConnectionString = oleDbConnectionString };
        var dataSource = source.TryGetValue("Data Source", out var value) ? value?.ToString() : oleDbConnectionString;
        return $"Data Source={dataSource}";
    }
}
}
