/*
 * Reads rows from an external accounting database configured for the current company: plan rows,
 * open items filtered by an account code prefix, origin codes with names, and parties of a given
 * type. Each public method opens a company database through _dbFactory for
 * _companyContext.CompanyId and loads the Fenrino integration configuration from it. It returns an
 * empty list when that configuration is absent, has no DatabaseType or is disabled. Otherwise
 * DatabaseType picks the reader: Access only when running on Windows, SqlServer, or the default
 * arm for every other type.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Solvedex.Domain.Exceptions;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

public partial class IntegrationConfigurationService : IIntegrationConfigurationService
{
    // ══════════════════════════════════════════════════════════════════════════
    // INTERFAZ — ExecuteQuery y sus variantes
    // ══════════════════════════════════════════════════════════════════════════

    public async Task<IReadOnlyList<(string, string, string, string)>> FetchPlanRowsAsync(
        CancellationToken cancellationToken = default)
    {
        // The switch below awaits the chosen reader inside this scope, so await using disposes the
        // company database only after the rows are returned.
        await using var companyDb = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var cfg = await companyDb.IntegrationConfigurations.FirstFenrinoAsync(cancellationToken);
        // cfg?.DatabaseType covers both a missing configuration and one without a type, and
        // IsEnabled is read only once cfg is known to be non-null.
        if (cfg?.DatabaseType is null || !cfg.IsEnabled)
            return Array.Empty<(string, string, string, string)>();

        // For example, Access on Linux yields an empty list without calling the Access reader, and
        // any type other than Access or SqlServer falls to the last arm.
        return cfg.DatabaseType switch
        {
            FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
                ? await FetchPlanRowsAccessAsync(cfg, cancellationToken)
                : Array.Empty<(string, string, string, string)>(),

            FenrinoDatabaseType.SqlServer =>
                await FetchPlanRowsSqlServerAsync(cfg, cancellationToken),

            _ =>
                await FetchPlanRowsMySqlAsync(cfg, cancellationToken)
        };
    }

    public async Task<IReadOnlyList<FenrinoOpenItemRow>> FetchFenrinoOpenItemsRowsAsync(
        string accountCodePrefix,
        CancellationToken cancellationToken = default)
    {
        // Started before the try so the logged time covers opening the database, loading the
        // configuration and both query attempts.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            await using var companyDb = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

            var cfg = await companyDb.IntegrationConfigurations.FirstFenrinoAsync(cancellationToken);
            if (cfg?.DatabaseType is null || !cfg.IsEnabled)
                return Array.Empty<FenrinoOpenItemRow>();

            Log.Information(
                "FetchFenrinoOpenItemRowsAsync — DB={DbType}, Prefix={Prefix}",
                cfg.DatabaseType,
                accountCodePrefix);

            // The TC and CC columns are read when mdh_vou has them; a base without them is read
            // again without those two columns.
            IReadOnlyList<FenrinoOpenItemRow> result;
            try
            {
                result = await FetchOpenItemRowsCoreAsync(cfg, accountCodePrefix, withTcCc: true, cancellationToken);
            }
            catch (DbException ex)
            {
                Log.Warning(ex, "FENRINO: mdh_vou sin TC/CC; se leen las partidas abiertas sin esas columnas");
                // The retry uses the same prefix and token, and a DbException thrown here is not
                // caught by the inner handler, so it reaches the outer one.
                result = await FetchOpenItemRowsCoreAsync(cfg, accountCodePrefix, withTcCc: false, cancellationToken);
            }

            Log.Information(
                "FetchFenrinoOpenItemRowsAsync completado — Filas={Rows}, Tiempo={Elapsed} ms",
                result.Count,
                sw.ElapsedMilliseconds);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception from the block above, whether from the retry or a cancellation, is
            // rethrown wrapped this way; a disabled or missing configuration returns empty without
            // throwing.
            throw new InfrastructureException("Database query failed", ex);
        }
    }

    public async Task<IReadOnlyList<(string Code, string Name)>> FetchOrigenesRowsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var companyDb = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var cfg = await companyDb.IntegrationConfigurations.FirstFenrinoAsync(cancellationToken);
        if (cfg?.DatabaseType is null || !cfg.IsEnabled)
            return Array.Empty<(string, string)>();

        // Uses the same dispatch as the plan rows, but the SqlServer and default arms call the
        // definitions readers, each yielding (Code, Name) pairs.
        return cfg.DatabaseType switch
        {
            FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
                ? await FetchOrigenesRowsAccessAsync(cfg, cancellationToken)
                : Array.Empty<(string, string)>(),

            FenrinoDatabaseType.SqlServer =>
                await GetSqlServerDefinicionesAsync(cfg, cancellationToken),

            _ =>
                await GetMdhToDefinicionesAsync(cfg, cancellationToken)
        };
    }

    public async Task<IReadOnlyList<(string Code, string Name)>> FetchPartiesRowsAsync(
        int tipo,
        CancellationToken cancellationToken = default)
    {
        await using var companyDb = await _dbFactory.CreateAsync(_companyContext.CompanyId, cancellationToken);

        var cfg = await companyDb.IntegrationConfigurations.FirstFenrinoAsync(cancellationToken);
        if (cfg?.DatabaseType is null || !cfg.IsEnabled)
            return Array.Empty<(string, string)>();

        // tipo is passed unchanged to whichever reader the database type selects.
        var rows = cfg.DatabaseType switch
        {
            FenrinoDatabaseType.Access => OperatingSystem.IsWindows()
                ? await FetchPartiesRowsAccessAsync(cfg, tipo, cancellationToken)
                : Array.Empty<(string, string)>(),

            FenrinoDatabaseType.SqlServer =>
                await FetchPartiesRowsSqlServerAsync(cfg, tipo, cancellationToken),

            _ =>
                await FetchPartiesRowsMySqlAsync(cfg, tipo, cancellationToken)
        };

        // Zero rows only logs a warning with the tipo and database type, and the empty list is
        // still returned. This differs from the disabled-configuration case, which returns empty
        // without logging.
        if (rows.Count == 0)
        {
            Log.Warning(
                "FetchFenrinoPartiesRowsAsync devolvió 0 filas para TIPO={Tipo} usando DatabaseType={DatabaseType}",
                tipo,
                cfg.DatabaseType);
        }

        return rows;
    }
}
