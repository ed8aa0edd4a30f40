using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Banking;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Solvedex.Desktop.ViewModels;

public partial class BankAccountsViewModel : ObservableObject
{
    /// <summary>
    /// Matches the ITF token or the Spanish debit/credit tax wording, with or without accents and
    /// in any letter case.
    /// </summary>
    private static readonly Regex ItfDescriptionRegex = new(
        @"\bITF\b|IMPUESTO\s+A\s+LOS\s+(D[EÉ]BITOS|CR[EÉ]DITOS)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly TimeSpan ExternalReloadDelay = TimeSpan.FromMilliseconds(300);

    public record ConfigTypeOption(string Label, BankAccountType? Value);
    public record ConfigBankOption(string Label, BankDto Value);
    public record ConfigCurrencyOption(string Label, string Value);
    public record VoucherFilterOption(string Label, string Value);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeMovementsCommand))]
    [NotifyCanExecuteChangedFor(nameof(AcceptAllSafeSuggestionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(SendAllLinkedCommand))]
    private Guid selectedImportAccountId;

    /// <summary>
    /// Analysis needs a chosen import account; the attribute above reevaluates this when
    /// SelectedImportAccountId changes, and OnSelectedAccountForTransactionsChanged when the account
    /// whose movements are analyzed changes.
    /// </summary>
    private bool CanAnalyzeMovements() => SelectedAccountForTransactions is { } accountId && accountId != Guid.Empty;

    // Left out of the build (see README): these six methods are written against a movement model
    // and a voucher-type catalog that the program does not have, and nothing calls them.
#if BANK_VOUCHER_TYPE_CATALOG

    private async Task CreateSubmovementsForUnidentifiedAsync(IEnumerable<Guid> movementIds)
    {
        // Null input is treated as empty, and Guid.Empty and duplicate ids are dropped so each
        // movement is fetched and closed at most once.
        var ids = (movementIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return;

        try
        {
            IsLoading = true;

            var movements = await bankService.GetTransactionsByIdsAsync(ids);
            var clonedMovements = new List<string>();

            foreach (var movement in movements)
            {
                // Only movements still flagged unidentified with a nonzero amount are cloned; a
                // null entry in the result is skipped by the null-conditional check.
                if (movement?.IsUnidentified != true || movement.Importe == 0)
                    continue;

                // The adjustment clone keeps date, concept and account but drops reference,
                // balance, payload and accounting state, so it posts as a new standalone movement.
                // Credits become zero and are skipped below, so only debits produce a clone; for
                // example an Importe of -1500 clones as -1500, while +1500 yields nothing.
                var cloned = new BankTransactionDto
                {
                    BankAccountId = movement.BankAccountId,
                    Fecha = movement.Fecha,
                    Concepto = movement.Concepto,
                    Referencia = null,
                    Importe = movement.Importe > 0 ? 0 : movement.Importe,
                    Saldo = null,
                    Identification = null,
                    BankPayload = null,
                    Notes = null,
                    BankImportAt = DateTime.UtcNow,
                    SentToAccountingAt = null,
                    AccountingVoucherReference = null,
                    BankGaranteAt = null,
                    BankGaranteReference = null,
                    IsUnidentified = false,
                    IsAccountAdjustment = true
                };

                if (cloned.Importe == 0)
                    continue;

                await bankService.AddAsync(cloned);
                clonedMovements.Add($"{cloned.Fecha:dd/MM/yyyy} | {cloned.Concepto} | {cloned.Importe.ToString("N2", CultureInfo.GetCultureInfo("es-AR"))}");
            }

            // With no clones the filter is still reapplied, so the closed movements show their new
            // state even though no dialog appears.
            if (clonedMovements.Count == 0)
            {
                Information = $"No hay submovimientos para crear. Se cerraron {ids.Count} movimiento(s) sin identificación.";
                await ApplyFilterAsync(skipAnalysis: true);
                return;
            }

            Information = $"Se cerraron {ids.Count} movimiento(s) sin identificación y se crearon {clonedMovements.Count} submovimiento(s).";

            // The dialog lists at most ten clones and counts the rest, for example 14 clones show
            // ten lines and "... y 4 más".
            var detail = string.Join("\n", clonedMovements.Take(10));
            var more = clonedMovements.Count > 10 ? $"\n... y {clonedMovements.Count - 10} más" : string.Empty;

            MessageBox.Show(
                $"Movimientos sin identificación cerrados: {ids.Count}." +
                $"\n\nSubmovimientos creados: {clonedMovements.Count}." +
                $"\n\n{detail}{more}",
                "Cerrado de pendientes",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            await ApplyFilterAsync(skipAnalysis: true);
        }
        catch (Exception ex)
        {
            Information = $"Error al crear submovimientos: {ex.Message}";
            MessageBox.Show(
                Information,
                "Error al crear submovimientos",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void RebuildVoucherTypeOptions()
    {
        // The current choice is kept across the rebuild by resolving its label again, since the
        // option list is replaced.
        var selectedCode = SelectedVoucherTypeFormOption?.Value ?? BankAccountFormVoucherTypeCode;
        VoucherTypeOptions.Clear();
        VoucherTypeOptions.Add(new VoucherFilterOption("Sin comprobante", string.Empty));

        foreach (var catalog in VoucherTypeCatalogService.GetCatalog())
        {
            var label = string.IsNullOrWhiteSpace(catalog.TipoDescripcion)
                ? catalog.Codigo
                : $"{catalog.Codigo} - {catalog.TipoDescripcion}";
            VoucherTypeOptions.Add(new VoucherFilterOption(label, catalog.Codigo));
        }

        SelectedVoucherTypeFormOption = new VoucherFilterOption(
            ResolveVoucherTypeDisplayLabel(selectedCode),
            VoucherTypeCatalogService.NormalizeCode(selectedCode));
    }

    /// <summary>
    /// Picks the voucher type used for unidentified movements: an adjustment type coded "AI" first,
    /// then any adjustment type whose code starts with "A", then any adjustment type at all.
    /// Returns null when the catalog has no adjustment type, so callers can leave the code empty.
    /// </summary>
    private string? ResolveSystemVoucherTypeCode()
    {
        var manualAdjustment = VoucherTypeCatalogService.GetCatalog()
            .FirstOrDefault(x => x.EsAjusteCaja && string.Equals(x.Codigo, "AI", StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.GetCatalog()
                .FirstOrDefault(x => x.EsAjusteCaja && x.Codigo.StartsWith("A", StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.GetCatalog()
                .FirstOrDefault(x => x.EsAjusteCaja);

        return manualAdjustment?.Codigo;
    }

    private string ResolveVoucherTypeDisplayLabel(string? voucherTypeCode)
    {
        var snapshot = GetCurrentVoucherTypeSnapshot(voucherTypeCode);
        if (snapshot is not null)
            return $"{snapshot.Codigo} - {snapshot.TipoDescripcion}";

        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        return string.IsNullOrWhiteSpace(normalized) ? "Sin comprobante" : normalized;
    }

    private static VoucherTypeCatalogEntry? GetCurrentVoucherTypeSnapshot(string? voucherTypeCode)
    {
        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // Codes missing from the catalog still get a fallback entry, so any non-empty code
        // resolves to a snapshot.
        return VoucherTypeCatalogService.GetCatalog().FirstOrDefault(x => string.Equals(x.Codigo, normalized, StringComparison.OrdinalIgnoreCase))
            ?? VoucherTypeCatalogService.MakeFallbackCatalogEntry(normalized);
    }

    private string? ResolveVoucherDescription(string? voucherTypeCode)
    {
        var normalized = VoucherTypeCatalogService.NormalizeCode(voucherTypeCode);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        // The system adjustment code gets a fixed description, and other codes get their catalog
        // label.
        return string.Equals(normalized, ResolveSystemVoucherTypeCode(), StringComparison.OrdinalIgnoreCase)
            ? "Ajuste de caja bancario"
            : ResolveVoucherTypeDisplayLabel(normalized);
    }
#endif
}
