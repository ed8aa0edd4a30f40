using System.Data.Common;
using System.Globalization;
using System.Linq;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Keeps the cuentas propias de Otros tributos y Bolsas aligned with FENRINO.
/// The account codes are read from <c>mdh_var</c> (columns VAR26 and VAR50) and taken only
/// when they are numeric and present in the active chart of accounts. A row that is missing,
/// has no account or is named "(FENRINO)" is saved with FENRINO's code; any other row whose
/// code differs is only reported.
/// </summary>
public static class FenrinoTaxAccountsSync
{
    /// <summary>
    /// Appended to the names of rows this sync writes, so later runs recognise them as
    /// system-owned. It is matched case-insensitively anywhere in the name.
    /// </summary>
    public const string FenrinoMark = "(FENRINO)";

    public sealed class Result
    {
        public List<string> Updated { get; } = new();

        public List<string> Differs { get; } = new();

        public List<string> Missing { get; } = new();
    }

    private sealed record Item(string PartyCode, string Label, string FenrinoCode);

    /// <summary>
    /// Returns null when the FENRINO integration is disabled or no connection opens. Otherwise it
    /// returns a Result, possibly with all lists empty.
    /// </summary>
    public static async Task<Result?> SyncAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        var integration = services.GetRequiredService<IIntegrationConfigurationService>();
        if (!await integration.IsFenrinoEnabledAsync(cancellationToken))
        {
            return null;
        }

        var fields = string.Empty;
        var external = string.Empty;
        await using (var connection = await integration.OpenFenrinoConnectionAsync(cancellationToken))
        {
            if (connection is null)
            {
                return null;
            }

            await using (var command = connection.CreateCommand("SELECT VAR26, VAR50 FROM mdh_var"))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                // Only the first row is read. With no row both strings stay empty, so every item
                // ends up with no FENRINO code.
                if (await reader.ReadAsync(cancellationToken))
                {
                    fields = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty;
                    external = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
        }

        var chartOfAccounts = services.GetRequiredService<IChartOfAccountService>();
        var catalog = await chartOfAccounts.ListActiveCodeNamesAsync();
        var plan = catalog.Select(a => a.Code.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        static string Code(string raw, int start, HashSet<string> plan)
        {
            // Takes at most 10 characters from the offset. For example, offset 20 reads characters
            // 20–29. A string no longer than the offset yields empty.
            var candidate = raw.Length > start ? raw.Substring(start, Math.Min(10, raw.Length - start)).Trim() : string.Empty;
            // A code is kept only if it is all digits and present in the active chart. Anything
            // else becomes empty and is treated as absent.
            return candidate.Length > 0 && candidate.All(char.IsDigit) && plan.Contains(candidate) ? candidate : string.Empty;
        }

        // Purchase codes sit at offset 0. Sales codes sit at offset 30 of VAR50 and offset 20 of
        // VAR26.
        var items = new[]
        {
            new Item("*ICBPER", "Bolsas (ICBPER) compras", Code(external, 0, plan)),
            new Item("*OTROSTRIB", "Otros tributos compras", Code(fields, 0, plan)),
            new Item("*ICBPERV", "Bolsas (ICBPER) ventas", Code(external, 30, plan)),
            new Item("*OTROSTRIBV", "Otros tributos ventas", Code(fields, 20, plan))
        };

        var partyProfiles = services.GetRequiredService<IPartyProfileService>();
        var result = new Result();
        foreach (var item in items)
        {
            // Only the first account listed for the party is compared or replaced.
            var existing = (await partyProfiles.ListAccountsByPartyAsync(item.PartyCode, cancellationToken)).FirstOrDefault();
            var current = existing?.AccountCode.Trim() ?? string.Empty;
            // A party with no row counts as system-owned.
            var systemOwned = existing is null || (existing.PartyName ?? string.Empty).Contains(FenrinoMark, StringComparison.OrdinalIgnoreCase);
            // Without a usable FENRINO code nothing is written. An existing account is kept, and
            // the item is reported missing only when it has none.
            if (item.FenrinoCode.Length == 0)
            {
                if (current.Length == 0)
                {
                    result.Missing.Add(item.Label);
                }
                continue;
            }

            if (string.Equals(current, item.FenrinoCode, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (current.Length == 0 || systemOwned)
            {
                // Id is Guid.Empty when no row exists. The marked name makes the row overwritable
                // on later runs.
                await partyProfiles.SaveAccountAsync(new SavePartyAccountingAccountRequest
                {
                    Id = existing?.Id ?? Guid.Empty,
                    PartyCode = item.PartyCode,
                    PartyName = $"{item.Label} {FenrinoMark}",
                    AccountCode = item.FenrinoCode,
                    Usage = PartyAccountUsage.Taxes,
                    Currency = null
                }, cancellationToken);
                result.Updated.Add($"{item.Label}: {item.FenrinoCode}" + (current.Length > 0 ? $" (antes {current})" : string.Empty));
            }
            else
            {
                // A user-named account is never overwritten and is only reported.
                result.Differs.Add($"{item.Label}: en FENRINO {item.FenrinoCode}, en Solvedex {current} (elegida en Apariencia)");
            }
        }

        Log.Information("Cuentas de Bolsas y Otros desde FENRINO: {Updated} actualizadas, {Differs} distintas, {Missing} sin cuenta", result.Updated.Count, result.Differs.Count, result.Missing.Count);
        return result;
    }
}
