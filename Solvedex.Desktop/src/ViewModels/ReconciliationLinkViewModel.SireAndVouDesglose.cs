/*
 * Tracks the SIRE/RH rows marked for a bank movement, brings the panel back in line after those
 * rows are registered, and computes the voucher desglose, where signed deduction lines plus the
 * bank amount must cover a document's remaining balance. Selection changes go through
 * UpdateSireSelection into the panel totals. Registration results come back through
 * CheckRegisteredSireAsync or AfterSireLlevarAsync, which clear the candidate caches and reload.
 * Every change to a deduction line, to the line list or to a watched property goes through
 * RefreshVouDesglose, which notifies all derived Vou values and then asks for a debounced preview,
 * but only after StartVouPreview has switched the preview on.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Links a bank movement to open documents.
/// </summary>
public partial class ReconciliationLinkViewModel : ObservableObject
{
    // --- SIRE/RH documents of the movement ---

    private decimal SireSelectedBankTotal() => SelectedSireRows.Sum(r => DocumentCurrency.ToBank(r.Total,
        SireComparer.NormalizeCurrency(r.Row.Sunat?.Moneda ?? "PEN"), BankCurrency, PanelExchangeRate));

    // --- The selected SIRE rows ---

    private void UpdateSireSelection()
    {
        var selected = SelectedSireRows;
        SireSelectedCount = selected.Count;
        // An empty selection gives empty text. The total here adds row totals in their own
        // currencies, unlike SireSelectedBankTotal, which converts each row to the bank currency
        // first.
        SireSelectionText = selected.Count == 0
            ? string.Empty
            : $"{selected.Count} de SIRE/RH marcado(s) por {selected.Sum(r => r.Total):N2}: al vincular se registran primero en FENRINO.";
        RefreshPanelTotals();
    }

    /// <summary>Lets the window run the review wizard for the given SIRE/RH rows.</summary>
    public event Func<IReadOnlyList<PanelSireRow>, Task>? SireRevisarRequested;

    /// <summary>«Revisar» on a SIRE row: the wizard for that row plus the marked ones.</summary>
    [RelayCommand]
    private async Task RevisarSireAsync(PanelSireRow? row)
    {
        // Without a subscriber nothing can run the wizard, so the click is ignored, as it is while
        // busy.
        if (row is null || SireRevisarRequested is null || IsBusy)
        {
            return;
        }

        // The selection is copied to a list so the clicked row can be added without changing the
        // selection itself.
        var rows = SelectedSireRows.ToList();
        if (!rows.Contains(row))
        {
            // An unmarked clicked row goes first; a marked one keeps its place among the others,
            // so no row is passed twice.
            rows.Insert(0, row);
        }

        await SireRevisarRequested(rows);
    }

    [RelayCommand]
    private void ClearSireSelection()
    {
        foreach (var row in _sireAll ?? [])
        {
            row.IsSelected = false;
        }
    }

    // --- Check after registering: is it on the accounting side now? ---

    /// <summary>
    /// Called by the window once rows were registered: imports the FENRINO pending
    /// list again, reloads the panel and marks the registered documents found there.
    /// Returns the titles of the rows that are not listed as pending.
    /// </summary>
    public async Task<IReadOnlyList<string>> CheckRegisteredSireAsync(IReadOnlyList<PanelSireRow> registered)
    {
        // The checked ids are taken before the import and reload below, because CheckedRows no
        // longer holds them afterwards.
        var keep = CheckedRows.Select(r => r.Document.DocumentId).ToList();
        var missing = new List<string>();
        using (var scope = _scopeFactory.CreateScope())
        {
            // PorPagar imports from the payable service; any other target type imports from the
            // receivable service.
            var import = RestrictedTargetType == ReconciliationTargetType.PorPagar
                ? await scope.ServiceProvider.GetRequiredService<IAccountPayableService>().ImportFromFenrinoAsync()
                : await scope.ServiceProvider.GetRequiredService<IAccountReceivableService>().ImportFromFenrinoAsync();

            // A failed import is only logged. The reload and the searches still run, so the
            // registered rows may then come back as missing.
            if (!import.Succeeded)
            {
                Log.Warning("Vinculación: no se pudieron traer los pendientes de FENRINO: {Error}", import.ErrorMessage);
            }
        }

        // The reload loses the marks: re-mark the documents that were checked before.
        await RefreshAfterExternalEditAsync();
        foreach (var documentId in keep)
        {
            // Only documents still loaded with more than 0.004 left are re-checked, so a balance
            // that rounds to zero cents stays unchecked.
            if (_panelRows.TryGetValue(documentId, out var stillThere) && stillThere.Remaining > 0.004m)
            {
                stillThere.IsChecked = true;
            }
        }

        foreach (var registeredRow in registered)
        {
            var ruc = registeredRow.Row.DocumentoContraparte.Trim();
            // Honorario rows are searched by their trimmed receipt number; other rows by the
            // number FenrinoAppExport builds from serie and numero.
            var numero = registeredRow.Honorario is { } h ? h.Recibo.Trim() : FenrinoAppExport.DocumentNumber(registeredRow.Row.Serie, registeredRow.Row.Numero);
            var results = await UseServiceAsync(s => s.SearchOpenDocumentsAsync(numero, RestrictedTargetType));
            // The search is by number only, so the party code (trimmed, case-insensitive) and
            // SameDocumentNumber drop other parties' documents with the same number; the first
            // match wins.
            var doc = results.FirstOrDefault(d => string.Equals(d.PartyCode.Trim(), ruc, StringComparison.OrdinalIgnoreCase)
                                                  && SameDocumentNumber(d.DocumentNumber, registeredRow.Row.Serie, registeredRow.Row.Numero));
            if (doc is null)
            {
                // Registered, but FENRINO does not list it as pending.
                missing.Add(registeredRow.Title);
                continue;
            }

            if (!_panelRows.TryGetValue(doc.DocumentId, out var panelRow))
            {
                // A found document that the panel has not loaded gets a new row, kept in
                // _panelRows so later lookups find it; checking it calls OnPanelRowChecked with
                // its id.
                panelRow = new PanelDocumentRow(doc, int.MaxValue, () => OnPanelRowChecked(doc.DocumentId));
                _panelRows[doc.DocumentId] = panelRow;
            }
            // The row is put first among the candidates unless it is already listed or shown as
            // BestMatch, so it never appears twice.
            if (!PanelCandidates.Contains(panelRow) && BestMatch != panelRow)
            {
                PanelCandidates.Insert(0, panelRow);
            }
            if (panelRow.Remaining > 0.004m)
            {
                panelRow.IsChecked = true;
            }
        }

        // Both caches are cleared before the reload so LoadSireCandidatesAsync does not reuse
        // candidates from before the registration.
        SireCandidateCache.Clear();
        HonorarioCandidateCache.Clear();
        await LoadSireCandidatesAsync();
        RefreshPanelTotals();
        // Holds the titles of the rows not found, in the order given; it is empty when every row
        // was found.
        return missing;
    }

    /// <summary>Whether a FENRINO document number ("F001-1234" or only "1234") is the given serie and number.</summary>
    private static bool SameDocumentNumber(string documentNumber, string serie, string numero)
    {
        // Splits at the first '-' or space into at most two parts: "F001-1234" gives "F001" and
        // "1234", which are compared with serie and numero after normalizing.
        var parts = documentNumber.Trim().ToUpperInvariant()
            .Split(['-', ' '], 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Without a separator, as in "1234", the whole number is compared with serie and numero
        // joined together, both normalized by NormalizeNumero.
        return parts.Length == 2
            ? SireProposalParser.NormalizeSerie(parts[0]) == SireProposalParser.NormalizeSerie(serie)
              && SireProposalParser.NormalizeNumero(parts[1]) == SireProposalParser.NormalizeNumero(numero)
            : SireProposalParser.NormalizeNumero(documentNumber) == SireProposalParser.NormalizeNumero(serie + numero);
    }

    /// <summary>After a successful write: rebuild everything to see the marks.</summary>
    public async Task AfterSireLlevarAsync(bool wrote)
    {
        // Nothing was written, so only the selection text and the totals are refreshed.
        if (!wrote)
        {
            UpdateSireSelection();
            return;
        }

        // After a write the caches are cleared first, so the reload below shows the new marks.
        SireCandidateCache.Clear();
        HonorarioCandidateCache.Clear();
        await LoadSireCandidatesAsync();
        await RefreshAfterExternalEditAsync();
    }

    private static string PeriodText(string periodo)
    {
        // periodo must start with four year digits and two month digits: "202403" gives month 3
        // and year "2024". Shorter or non-numeric text throws.
        var month = int.Parse(periodo[4..6], CultureInfo.InvariantCulture);
        var name = CultureInfo.GetCultureInfo("es-PE").DateTimeFormat.GetMonthName(month);
        // The es-PE month name is capitalized and the year is appended: month 3 gives "Marzo
        // 2024".
        return $"{char.ToUpper(name[0], CultureInfo.InvariantCulture)}{name[1..]} {periodo[..4]}";
    }

    // --- Desglose of the voucher link: deduction lines ---

    public bool VouHasDeductions => VouDeductions.Count > 0;

    /// <summary>Las líneas del desglose del comprobante, como las pide el servicio.</summary>
    private List<DeductionRequestDto> VouDeductionRequests() => VouDeductions.Select(d => d.ToRequest()).ToList();

    /// <summary>
    /// The selected candidate's type is used first, with the restricted type as fallback; for
    /// PorPagar the credit (Haber) side is the side that adds.
    /// </summary>
    private bool VouDeductionNormalIsCredit => (SelectedVouCandidate?.TargetType ?? RestrictedTargetType) == ReconciliationTargetType.PorPagar;

    /// <summary>
    /// A line on the normal side counts as positive and one on the other side as negative: for
    /// PorPagar, a 10.00 credit line gives +10 and a 10.00 debit line gives −10.
    /// </summary>
    private decimal VouSignedDeduction(DeductionInputRow d) => d.IsCredit == VouDeductionNormalIsCredit ? d.Amount : -d.Amount;

    /// <summary>
    /// Both totals add unsigned amounts; a zero-amount line falls into neither.
    /// </summary>
    public decimal VouDeductionsAdded => VouDeductions.Where(d => VouSignedDeduction(d) > 0m).Sum(d => d.Amount);

    public decimal VouDeductionsSubtracted => VouDeductions.Where(d => VouSignedDeduction(d) < 0m).Sum(d => d.Amount);

    /// <summary>
    /// Coverage is the bank amount plus the signed lines: bank 500, +20 and −5 give 515.
    /// </summary>
    public decimal VouDocumentCoverage => VouLinkAmountSoles + VouDeductions.Sum(VouSignedDeduction);

    /// <summary>The bank amount actually linked: capped so bank plus lines does not pass the document's balance.</summary>
    public decimal VouEffectiveLinkAmount
    {
        get
        {
            // The cap applies only with lines present, one currency and a known balance, and only
            // when coverage passes that balance by more than 0.004.
            if (VouHasDeductions && !VouCurrencyDiffers && VouDocumentRemaining is { } remaining
                && VouDocumentCoverage > remaining + 0.004m)
            {
                // With balance 500, bank 520 and lines netting +30, coverage is 550, so the linked
                // amount becomes 500 − 30 = 470. It can drop to zero or below, which
                // ValidateVouDesglose rejects.
                return Math.Round(remaining - VouDeductions.Sum(VouSignedDeduction), 2);
            }

            return VouLinkAmountSoles;
        }
    }

    public string VouResultText
    {
        get
        {
            var doc = SelectedVouCandidate;
            if (doc is null || VouDocumentRemaining is not { } remaining)
            {
                return string.Empty;
            }

            var linked = VouEffectiveLinkAmount;
            var deductions = VouDeductions.Sum(VouSignedDeduction);
            // The covered amount is turned into document currency at VouExchangeRate when the
            // currencies differ.
            var covered = VouCurrencyDiffers
                ? DocumentCurrency.ToDocument(linked + deductions, doc.CurrencyCode, BankCurrency, VouExchangeRate)
                : linked + deductions;
            var prefix = VouCurrencyDiffers ? DocumentCurrency.Symbol(DocumentCurrency.IsDollar(doc.CurrencyCode)) + " " : string.Empty;
            var documentLeft = Math.Round(remaining - covered, 2);
            var bankLeft = Math.Round(BankRemainingForLink - linked, 2);
            // More than the tolerance left (0.01 when converting, 0 otherwise) means pending,
            // below −0.01 means overshoot, and anything between counts as cancelled.
            var documentText = documentLeft > (VouCurrencyDiffers ? 0.01m : 0m)
                ? $"el documento queda con {prefix}{documentLeft:N2} pendiente"
                : documentLeft < -0.01m
                    ? $"pasa el saldo del documento en {prefix}{-documentLeft:N2} (no se podrá vincular)"
                    : "el documento queda cancelado";
            // A zero or negative bank remainder reads as a complete movement.
            var bankText = bankLeft <= 0m ? "el movimiento queda completo" : $"al movimiento le quedan {bankLeft:N2} por vincular";
            return $"Resultado: se vinculan {linked:N2} del banco · {documentText} · {bankText}.";
        }
    }

    private decimal VouCoverageInDocumentCurrency
    {
        get
        {
            var doc = SelectedVouCandidate;
            if (doc is null || !VouCurrencyDiffers)
            {
                return VouDocumentCoverage;
            }

            return DocumentCurrency.ToDocument(VouDocumentCoverage, doc.CurrencyCode, BankCurrency, VouExchangeRate);
        }
    }

    /// <summary>
    /// Uses the absolute balance, so a balance of −800 with 300 already linked leaves 500; the
    /// result is never below zero.
    /// </summary>
    public decimal? VouDocumentRemaining => SelectedVouCandidate is { } doc
        ? Math.Max(0m, Math.Abs(doc.Balance) - doc.AlreadyLinkedAmount)
        : null;

    /// <summary>
    /// A positive difference means the coverage passes the balance; it is rounded to cents.
    /// </summary>
    public decimal? VouDifference => VouDocumentRemaining is { } remaining
        ? Math.Round(VouCoverageInDocumentCurrency - remaining, 2)
        : null;

    /// <summary>
    /// Same-currency links must match exactly; converted ones may be off by up to 0.01 from
    /// exchange rounding.
    /// </summary>
    public bool VouDifferenceIsZero => VouDifference is { } difference
        && Math.Abs(difference) <= (VouCurrencyDiffers ? 0.01m : 0m);

    public string VouDesgloseSummary
    {
        get
        {
            if (VouDocumentRemaining is not { } remaining)
            {
                return string.Empty;
            }

            var doc = SelectedVouCandidate;
            var prefix = doc is not null && VouCurrencyDiffers ? DocumentCurrency.Symbol(DocumentCurrency.IsDollar(doc.CurrencyCode)) + " " : string.Empty;
            // The bank, lines and coverage are shown in bank currency; the converted coverage is
            // added only when the currencies differ.
            var text = $"Banco {VouLinkAmountSoles:N2} + Suma {VouDeductionsAdded:N2} − Resta {VouDeductionsSubtracted:N2} = {VouDocumentCoverage:N2}";
            if (VouCurrencyDiffers)
            {
                text += $" (= {prefix}{VouCoverageInDocumentCurrency:N2})";
            }

            return text + $"  ·  Saldo del documento: {prefix}{remaining:N2}  ·  Diferencia: {VouDifference:N2}";
        }
    }

    public string VouDesgloseHint
    {
        get
        {
            if (SelectedVouCandidate is null || VouDocumentRemaining is not { } remaining)
            {
                return string.Empty;
            }

            // The adding side is the normal side from VouDeductionNormalIsCredit, and the
            // subtracting side is its opposite.
            var addSide = VouDeductionNormalIsCredit ? "Haber" : "Debe";
            var subtractSide = VouDeductionNormalIsCredit ? "Debe" : "Haber";
            if (VouCurrencyDiffers)
            {
                return $"Documento en otra moneda: las líneas van en la moneda del banco. Las del {addSide} suman y las del {subtractSide} restan; banco ± desglose debe cancelar el saldo al T.C. escrito.";
            }

            var bank = BankRemainingForLink;
            // Differences within 0.004 either way count as a match and fall through to the last
            // message.
            if (bank > remaining + 0.004m)
            {
                return $"El banco trae {bank:N2} y el saldo es {remaining:N2}: hay un excedente de {bank - remaining:N2}. «Agregar línea» lo propone al {subtractSide} (anticipo, otros ingresos, etc.).";
            }

            if (bank < remaining - 0.004m)
            {
                return $"El banco trae {bank:N2} y el saldo es {remaining:N2}: faltan {remaining - bank:N2}. «Agregar línea» lo propone al {addSide} (comisión, retención, detracción, etc.).";
            }

            return $"El banco y el saldo coinciden ({remaining:N2}). Puedes desglosar igual: las líneas al {addSide} suman y las del {subtractSide} restan; el neto debe quedar en 0.";
        }
    }

    /// <summary>Adds a desglose line, proposing the amount and side that close the document's balance.</summary>
    [RelayCommand]
    private void AddVouDeductionRow()
    {
        if (SelectedVouCandidate is null)
        {
            return;
        }

        ErrorMessage = string.Empty;
        // A new line starts on the normal side, so a proposed positive amount adds to coverage.
        var row = new DeductionInputRow(AllChartAccountOptions) { IsCredit = VouDeductionNormalIsCredit };
        // No amount is proposed when the currencies differ or there is no balance; the line starts
        // empty on the normal side.
        if (!VouCurrencyDiffers && VouDocumentRemaining is { } remaining)
        {
            var bank = BankRemainingForLink;
            // The amount still holds the balance: take the bank's amount, so the line gets the difference.
            if (!VouHasDeductions && Math.Abs(VouLinkAmountSoles - remaining) < 0.005m
                && Math.Abs(bank - remaining) >= 0.005m && bank > 0m)
            {
                VouLinkAmountSoles = bank;
            }

            // With balance 500 and bank 480 the gap of 20 goes on the adding side; with bank 520
            // the gap is −20, which becomes a 20.00 line on the subtracting side described as an
            // excess.
            var gap = Math.Round(remaining - VouDocumentCoverage, 2);
            if (gap > 0m)
            {
                row.Amount = gap;
            }
            else if (gap < 0m)
            {
                row.IsCredit = !VouDeductionNormalIsCredit;
                row.Amount = -gap;
                row.Description = IsAbono ? "Excedente cobrado al cliente" : "Excedente pagado al proveedor";
            }
        }

        // Each line is subscribed so its edits recompute the totals; the handler is removed again
        // in RemoveVouDeductionRow and ResetVouDesglose.
        row.PropertyChanged += VouDeductionRow_PropertyChanged;
        VouDeductions.Add(row);
        RefreshVouDesglose();
    }

    [RelayCommand]
    private void RemoveVouDeductionRow(DeductionInputRow? row)
    {
        if (row is null)
        {
            return;
        }

        row.PropertyChanged -= VouDeductionRow_PropertyChanged;
        VouDeductions.Remove(row);
        RefreshVouDesglose();
    }

    private void VouDeductionRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshVouDesglose();
    }

    private void ResetVouDesglose()
    {
        foreach (var row in VouDeductions)
        {
            row.PropertyChanged -= VouDeductionRow_PropertyChanged;
        }

        VouDeductions.Clear();
        RefreshVouDesglose();
    }

    private void RefreshVouDesglose()
    {
        // Every derived Vou value is notified here; a new derived property has to be added to this
        // list or the view will not update it.
        OnPropertyChanged(nameof(VouHasDeductions));
        OnPropertyChanged(nameof(VouDeductionsAdded));
        OnPropertyChanged(nameof(VouDeductionsSubtracted));
        OnPropertyChanged(nameof(VouDocumentCoverage));
        OnPropertyChanged(nameof(VouDocumentRemaining));
        OnPropertyChanged(nameof(VouDifference));
        OnPropertyChanged(nameof(VouDifferenceIsZero));
        OnPropertyChanged(nameof(VouDesgloseSummary));
        OnPropertyChanged(nameof(VouDesgloseHint));
        OnPropertyChanged(nameof(VouEffectiveLinkAmount));
        OnPropertyChanged(nameof(VouResultText));
        // The preview is requested after each refresh; RequestVouPreview ignores it while the
        // preview is off.
        RequestVouPreview();
    }

    private string? ValidateVouDesglose()
    {
        if (!VouHasDeductions)
        {
            return null;
        }

        // Each line needs an account and a positive amount.
        if (VouDeductions.Any(d => string.IsNullOrWhiteSpace(d.AccountCode) || d.Amount <= 0m))
        {
            return "Cada línea del desglose necesita una cuenta contable y un monto mayor a 0 (o quítala con el tacho).";
        }

        // When the lines alone cover the balance, the capped bank amount falls to zero or below,
        // and the link is refused.
        if (VouEffectiveLinkAmount <= 0m)
        {
            return "Las líneas del desglose ya cubren o pasan el saldo del documento: revisa sus montos o su lado (Debe/Haber).";
        }

        return null;
    }

    // --- Preview of the voucher ---

    public void StartVouPreview()
    {
        // Repeated starts are ignored so the handler is not subscribed twice.
        if (_vouPreviewActive)
        {
            return;
        }

        _vouPreviewActive = true;
        PropertyChanged += VouPreview_PropertyChanged;
        // The first refresh notifies the view and starts the first preview.
        RefreshVouDesglose();
    }

    public void StopVouPreview()
    {
        if (!_vouPreviewActive)
        {
            return;
        }

        _vouPreviewActive = false;
        PropertyChanged -= VouPreview_PropertyChanged;
        // Any pending debounce is cancelled, since its result is no longer wanted.
        _vouPreviewCts?.Cancel();
        _vouPreviewCts = null;
        // _vouPreviewActive is already false here, so the refresh inside ResetVouDesglose does not
        // request another preview.
        ResetVouDesglose();
        VouPreviewLines.Clear();
        VouPreviewError = string.Empty;
        IsVouPreviewBusy = false;
    }

    private void VouPreview_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // Only property names listed in VouPreviewInputs affect the preview.
        if (name is null || !VouPreviewInputs.Contains(name))
        {
            return;
        }

        // These three inputs change the desglose figures, so they get a full refresh, which also
        // requests the preview; other inputs request only the preview.
        if (name is "VouLinkAmountSoles" or "VouExchangeRate" or "VouDocumentAmount")
        {
            RefreshVouDesglose();
            return;
        }

        RequestVouPreview();
    }

    private void RequestVouPreview()
    {
        if (!_vouPreviewActive)
        {
            return;
        }

        // The previous request is cancelled so only the latest one reaches the preview; the task
        // is started without being awaited.
        _vouPreviewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _vouPreviewCts = cts;
        _ = DebounceVouPreviewAsync(cts.Token);
    }
}
