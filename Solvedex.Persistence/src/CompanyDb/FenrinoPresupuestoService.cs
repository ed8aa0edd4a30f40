/*
 * Reads a budget-line catalog that maps codes to names from mdh_pre, and voucher lines from
 * mdh_vou, over a connection supplied by the integration service. It totals debits and credits per
 * budget code, both for the chosen month and cumulatively through it. The catalog is cached per
 * company in a static dictionary for ten minutes, behind a lock. GetCatalogAsync serves from that
 * cache, while LoadAsync always rereads the catalog and refreshes the cache. Errors other than
 * cancellation are logged and become an empty catalog or an unsuccessful result instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Domain.Interfaces;
using Serilog;

namespace Solvedex.Persistence.CompanyDb;

/// <summary>
/// Presupuesto desde FENRINO: partidas presupuestales (<c>mdh_pre</c>) y avance contra la
/// ejecución real (<c>mdh_vou</c>, su campo <c>PRE</c>). Si la base no trae catálogo, se
/// reporta la ejecución sin descripciones.
/// </summary>
public sealed class FenrinoPresupuestoService : IFenrinoPresupuestoService
{
    /// <summary>
    /// GetCatalogAsync ignores cache entries older than this and reads the catalog again.
    /// </summary>
    static readonly TimeSpan CatalogTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// One lock is shared by all instances because the cache is static and a plain Dictionary is
    /// not safe for concurrent writers.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keyed by company id so one company's catalog is never served to another; At is the UTC time
    /// the entry was stored.
    /// </summary>
    static readonly Dictionary<Guid, (DateTime At, IReadOnlyDictionary<string, string> Catalog)> CatalogCache = new();

    readonly IIntegrationConfigurationService _integrationService;
    readonly ICompanyContext _companyContext;

    public FenrinoPresupuestoService(IIntegrationConfigurationService integrationService, ICompanyContext companyContext)
    {
        _integrationService = integrationService;
        _companyContext = companyContext;
    }

    /// <summary>
    /// An empty catalog is also cached, whether the integration is disabled or the read failed, so
    /// the database is not asked again until the entry expires.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetCatalogAsync(CancellationToken cancellationToken = default)
    {
        // Only the lookup is locked and the read runs outside it, so two concurrent callers may
        // both read, and the last store wins.
        lock (Gate)
            if (CatalogCache.TryGetValue(_companyContext.CompanyId, out var cached) && DateTime.UtcNow - cached.At < CatalogTtl)
                return cached.Catalog;

        var catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A null connection means the integration is not enabled, and an empty catalog is
            // cached and returned.
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is not null)
                await ReadCatalogAsync(connection, catalog, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Presupuesto: no se pudo leer mdh_pre");
        }

        lock (Gate)
            CatalogCache[_companyContext.CompanyId] = (DateTime.UtcNow, catalog);
        return catalog;
    }

    /// <summary>
    /// Builds one row per budget code with totals for month mesv and accumulated totals for every
    /// period up to and including it.
    /// </summary>
    public async Task<PresupuestoResult> LoadAsync(string mesv, CancellationToken cancellationToken = default)
    {
        // `mdh_vou.MESV` es `char(2)`, pero el periodo puede venir como número («9» de
        // septiembre). Se normaliza aquí.
        mesv = (mesv ?? string.Empty).Trim().PadLeft(2, '0');
        try
        {
            await using var connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            if (connection is null)
                return new PresupuestoResult
                {
                    Succeeded = false,
                    Message = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones)."
                };

            // The catalog is read on every load and also written to the cache, so a later
            // GetCatalogAsync reuses it.
            var catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            await ReadCatalogAsync(connection, catalog, cancellationToken);

            lock (Gate)
                CatalogCache[_companyContext.CompanyId] = (DateTime.UtcNow, catalog);

            // Keys are matched case-insensitively like the catalog, so "a01" and "A01" accumulate
            // into the same entry.
            var sums = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
            await using (var command = connection.CreateCommand(
                "SELECT PRE, MESV, DEBE, HABER, MONEDA, TC FROM mdh_vou"))
            {
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Voucher lines without a budget code are not counted anywhere.
                    var code = Str(reader, 0);
                    if (code.Length == 0)
                        continue;
                    var period = Str(reader, 1).PadLeft(2, '0');
                    // Both sides are padded to two characters, so an ordinal string comparison
                    // orders months numerically: with mesv "09", period "10" is skipped and "03"
                    // is counted.
                    if (string.CompareOrdinal(period, mesv) > 0)
                        continue;
                    var debe = Dec(reader, 2);
                    var haber = Dec(reader, 3);
                    // Si el comprobante esta en dolares (MONEDA='D') llevar los dolares a soles
                    // con su tipo de cambio: si no, el total ejecutado queda sumando magnitudes
                    // de monedas distintas. MONEDA vacia o 'S' es soles.
                    if (Str(reader, 4).Equals("D", StringComparison.OrdinalIgnoreCase))
                    {
                        var tc = Dec(reader, 5);
                        // A zero, negative or unreadable rate leaves the dollar amounts
                        // unconverted.
                        if (tc > 0m) { debe *= tc; haber *= tc; }
                    }

                    // Acc is a class, so updating acc changes the entry stored in the dictionary.
                    if (!sums.TryGetValue(code, out var acc))
                        sums[code] = acc = new Acc();
                    acc.DebeAcum += debe;
                    acc.HaberAcum += haber;
                    acc.LineasAcum++;
                    // Lines from the selected month count in both the month totals and the
                    // accumulated totals.
                    if (period == mesv)
                    {
                        acc.DebeMes += debe;
                        acc.HaberMes += haber;
                        acc.LineasMes++;
                    }
                }
            }

            // With catalog {A, B} and vouchers on B and C, the rows are A with zero totals, B, and
            // C flagged as not in the catalog, sorted ordinally.
            var rows = catalog.Keys.Union(sums.Keys, StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.Ordinal)
                .Select(code =>
                {
                    sums.TryGetValue(code, out var acc);
                    // Codes that appear only in the catalog get an empty accumulator, so they show
                    // zero totals.
                    acc ??= new Acc();
                    var found = catalog.TryGetValue(code, out var name);
                    return new PresupuestoPartidaRow(
                        code, found ? name ?? string.Empty : "(no está en el catálogo de FENRINO)", found,
                        Math.Round(acc.DebeMes, 2), Math.Round(acc.HaberMes, 2),
                        Math.Round(acc.DebeAcum, 2), Math.Round(acc.HaberAcum, 2),
                        acc.LineasMes, acc.LineasAcum);
                })
                .ToList();

            // HasCatalog is false when mdh_pre was empty or unreadable, meaning no row has a
            // description.
            return new PresupuestoResult
            {
                Succeeded = true,
                HasCatalog = catalog.Count > 0,
                Rows = rows,
                Message = rows.Count == 0
                    ? "Esta empresa no tiene partidas de presupuesto en FENRINO (MDH_PRE vacía) ni asientos con partida."
                    : $"{catalog.Count} partida(s) en FENRINO; {sums.Count} con asientos hasta el mes {mesv}."
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Presupuesto: no se pudo leer FENRINO");
            // The exception text is passed into the message shown to the caller.
            return new PresupuestoResult { Succeeded = false, Message = $"No se pudo leer el presupuesto de FENRINO: {ex.Message}" };
        }
    }

    /// <summary>
    /// Fills the caller's dictionary, where a repeated code keeps the last name read. A failure is
    /// logged without rethrowing, so the dictionary may be empty or partly filled.
    /// </summary>
    static async Task ReadCatalogAsync(FenrinoConnection connection, Dictionary<string, string> catalog,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var command = connection.CreateCommand("SELECT CODIGO, NOMBRE FROM mdh_pre");
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var code = Str(reader, 0);
                if (code.Length > 0)
                    catalog[code] = Str(reader, 1);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Sin catálogo la base aún es útil: se reporta la ejecución solita.
            Log.Information(ex, "Presupuesto: la base de FENRINO no tiene mdh_pre legible");
        }
    }

    /// <summary>
    /// A null value or a negative ordinal yields an empty string; anything else is converted with
    /// the invariant culture and trimmed.
    /// </summary>
    static string Str(DbDataReader reader, int ordinal)
        => ordinal < 0 || reader.IsDBNull(ordinal) ? string.Empty
            : (Convert.ToString(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);

    /// <summary>
    /// A null value, a negative ordinal or an unparseable amount yields 0, so a bad amount counts
    /// as zero instead of failing the whole load.
    /// </summary>
    static decimal Dec(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || reader.IsDBNull(ordinal))
            return 0m;
        var value = reader.GetValue(ordinal);
        try
        {
            // El driver puede entregar TEXT como cadena: «8,400.00» no es decimal para
            // el invariante (la coma no separa miles), así que se usa el parser de importes.
            return value switch
            {
                string text => Solvedex.Application.Sunat.SireProposalParser.ParseAmount(text),
                _ => Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture)
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return 0m;
        }
    }

    /// <summary>
    /// Holds the running totals for one budget code: the Mes fields cover only the selected month,
    /// the Acum fields cover all periods through it, and the Lineas fields count voucher lines.
    /// </summary>
    private sealed class Acc
    {
        public decimal DebeMes;
        public decimal HaberMes;
        public decimal DebeAcum;
        public decimal HaberAcum;
        public int LineasMes;
        public int LineasAcum;
    }
}
