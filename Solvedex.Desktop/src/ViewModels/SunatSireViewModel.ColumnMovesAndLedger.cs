using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows.Threading;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Mueve las columnas de los comprobantes elegidos. Se guarda por comprobante y, si se
    /// pide, se recuerda (o se olvida) para su proveedor/cliente.
    /// </summary>
    /// <returns>Mensaje para mostrar al usuario.</returns>
    public async Task<string> ApplyColumnMovesAsync(
        IReadOnlyList<SireComparisonRow> rows,
        IReadOnlyList<SireColumnMove> moves,
        bool rememberForParty,
        bool forgetForParty = false,
        bool addToPrevious = false)
    {
        var clean = SireColumnMoves.Clean(moves, IsVentas);
        var targets = NoGravadoTargets(rows);
        if (targets.Count == 0)
            return "No hay comprobantes por llevar entre los elegidos.";

        // Para sumar a lo ya movido se parte del comprobante original que manda SUNAT.
        var perRow = targets.ToDictionary(r => r, r => addToPrevious && clean.Count > 0
            && (r.SunatOriginal ?? r.Sunat) is { } previo
                ? SireColumnMoves.Compose(previo, r.MovimientosElegidos, clean, IsVentas)
                : clean);
        var entries = targets.ToDictionary(r => r.Key, r => new SireGlosaEntry(
            Glosa: r.Glosa, Origen: r.GlosaOrigen,
            Movimientos: perRow[r]), StringComparer.Ordinal);

        // The glosas are saved before the rows are touched, so if saving fails the grid still
        // shows what is stored.
        using (var scope = _scopeFactory.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            await service.SaveGlosasAsync(Book, PerTributario, entries);

            if (rememberForParty || forgetForParty)
            {
                // Rows are grouped by party RUC without regard to case and only the first row's
                // moves are kept per party; a null value tells the service to forget the rule,
                // which is what forgetting or remembering an empty move list becomes.
                var remembered = targets
                    .Where(r => PartyRucOf(r).Length > 0)
                    .GroupBy(PartyRucOf, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key,
                        g => rememberForParty && perRow[g.First()].Count > 0
                            ? perRow[g.First()] : (IReadOnlyList<SireColumnMove>?)null,
                        StringComparer.OrdinalIgnoreCase);
                await service.SaveColumnMoveRulesAsync(Book, PerTributario, remembered);
            }
        }

        // In-memory rows change only after both saves succeed; clearing NoGravadoElegido keeps an
        // earlier "no gravado" choice from competing with the column moves.
        foreach (var row in targets)
        {
            row.NoGravadoElegido = false;
            row.SetMovimientos(perRow[row], IsVentas);
        }

        var word = IsVentas ? "venta(s)" : "compra(s)";
        var message = clean.Count > 0
            ? $"{targets.Count} {word}: {SireColumnMoves.Describe(clean, IsVentas)}. Así irán al asiento."
              + (rememberForParty ? " Se recordará para su proveedor/cliente al cargar SIRE." : string.Empty)
            : $"{targets.Count} {word} vuelven a las columnas que manda SUNAT."
              + (forgetForParty ? " Se quitó el cambio guardado para su proveedor/cliente." : string.Empty);
        SetGridMessage(message);
        return message;
    }

    /// <summary>Correcciones halladas al cargar el periodo, para que el diálogo
    /// pregunte por todas juntas.</summary>
    public event Action<IReadOnlyList<ColumnMoveProposal>>? ColumnMovesToConfirm;

    /// <summary>
    /// Con el SIRE ya cargado, mira los cambios de columnas recordados para clientes y
    /// proveedores y propone los que cambiarían un comprobante que todavía no tiene
    /// movimientos elegidos.
    /// </summary>
    private async Task CheckColumnMoveRulesAsync()
    {
        // Any failure only logs a warning, since checking remembered rules is advisory and must
        // not break loading SIRE.
        try
        {
            var book = Book;
            var periodo = PerTributario;
            // Only rows that can still be posted, have a key and SUNAT data, and have never had
            // moves chosen are candidates; an explicit empty list counts as chosen, so rows kept
            // as SUNAT sends them are not asked again.
            var candidates = _allRows.Where(r => r.CanLlevar && r.Key.Length > 0 && r.Sunat != null
                && r.MovimientosElegidos == null && !_columnMovesAsked.Contains($"{book}|{periodo}|{r.Key}")).ToList();
            if (candidates.Count == 0)
                return;

            var remembered = await UseServiceAsync(s => s.LoadColumnMoveRulesAsync(book, periodo));
            // The period is read before the await and compared after it; if the user switched book
            // or period meanwhile, the rules belong to the old period and are dropped without
            // marking anything as asked.
            if (remembered.Count == 0 || book != Book || periodo != PerTributario)
                return; // nada recordado, o se cargó otro periodo mientras tanto

            var proposals = new List<ColumnMoveProposal>();
            foreach (var row in candidates)
            {
                // A remembered rule is proposed only when it would actually change this document's
                // SUNAT columns.
                if (!remembered.TryGetValue(PartyRucOf(row), out var moves)
                    || !SireColumnMoves.Changes(row.Sunat, moves, IsVentas))
                    continue;
                proposals.Add(new ColumnMoveProposal(row, SireColumnMoves.Clean(moves, IsVentas)));
            }
            // Se consulta una sola vez por comprobante y periodo.
            foreach (var proposal in proposals)
                _columnMovesAsked.Add($"{book}|{periodo}|{proposal.Row.Key}");

            if (proposals.Count > 0)
                ColumnMovesToConfirm?.Invoke(proposals);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo revisar el histórico de columnas movidas");
        }
    }

    /// <summary>
    /// Lo que confirmó el diálogo: aplica las columnas movidas a unos comprobantes, deja los
    /// otros como los manda SUNAT y lo guarda por comprobante.
    /// </summary>
    public async Task<string> ResolveColumnMoveProposalsAsync(
        IReadOnlyList<ColumnMoveProposal> apply,
        IReadOnlyList<ColumnMoveProposal> keep)
    {
        var entries = new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal);
        foreach (var proposal in apply)
            entries[proposal.Row.Key] = new SireGlosaEntry(proposal.Row.Glosa, proposal.Row.GlosaOrigen,
                Movimientos: proposal.Moves);
        // Kept rows are saved with an empty move list rather than nothing, which marks them as
        // decided so they are not proposed again.
        foreach (var proposal in keep)
            entries[proposal.Row.Key] = new SireGlosaEntry(proposal.Row.Glosa, proposal.Row.GlosaOrigen,
                Movimientos: []);
        if (entries.Count == 0)
            return string.Empty;

        await UseServiceAsync(s => s.SaveGlosasAsync(Book, PerTributario, entries));

        foreach (var proposal in apply)
            proposal.Row.SetMovimientos(proposal.Moves, IsVentas);
        foreach (var proposal in keep)
            proposal.Row.SetMovimientos([], IsVentas);

        var message = $"Columnas movidas en {apply.Count} comprobante(s)"
                      + (keep.Count > 0 ? $"; {keep.Count} quedan como los manda SUNAT." : ".");
        SetGridMessage(message);
        return message;
    }

    /// <summary>Cuenta principal del cliente/proveedor (ingreso en ventas, gasto en compras).</summary>
    public PartyAccountUsage MainUsage => IsVentas ? PartyAccountUsage.IngresoVenta : PartyAccountUsage.GastoCompra;

    public PartyAccountUsage CounterpartUsage => IsVentas ? PartyAccountUsage.PorCobrar : PartyAccountUsage.PorPagar;

    /// <summary>«proveedor/cliente» en singular/plural para los textos.</summary>
    public string PartyWord => IsVentas ? "cliente" : "proveedor";

    public string PartyWordPlural => IsVentas ? "clientes" : "proveedores";

    private static string RutOf(SireComparisonRow row)
        => (row.Sunat?.NroDocIdentidad ?? row.DocumentoContraparte).Trim();

    /// <summary>Dólares si el comprobante viene en dólares; si no, soles.</summary>
    private static string CurrencyOf(SireComparisonRow row)
        => SireComparer.NormalizeCurrency(row.Moneda) == "USD" ? "USD" : "PEN";

    /// <summary>
    /// A lone "-" is treated as no document number, the same as empty.
    /// </summary>
    private static bool HasRut(string rut) => rut.Length > 0 && rut != "-";

    /// <summary>
    /// Carga de una vez las cuentas contables de clientes/proveedores, anota en cada
    /// fila la cuenta que se propone y refresca las cuentas del comprobante seleccionado.
    /// </summary>
    public async Task LoadPartyLedgerAsync()
    {
        var rows = _allRows;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var accounts = await Task.Run(() => service.ListAccountsAsync());
            // The row list is captured before the await; a different instance afterwards means
            // another period loaded, so these accounts are not applied to it.
            if (!ReferenceEquals(rows, _allRows))
                return; // se cargó otro periodo mientras tanto

            // Accounts are grouped by trimmed party code, ignoring case, to match RutOf lookups;
            // the code "*" holds the general accounts.
            _partyLedger = accounts.GroupBy(a => a.PartyCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            AnnotatePartyLedger(rows);
            RefreshDocAccounts(SelectedRow);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer las cuentas contables de clientes/proveedores");
        }
    }

    private void AnnotatePartyLedger(IEnumerable<SireComparisonRow> rows)
    {
        foreach (var row in rows)
        {
            // Documents already in FENRINO that cannot be posted show FENRINO's account, which
            // takes priority over any choice or proposal.
            if (!row.CanLlevar && row.CuentaFenrino.Length > 0)
            {
                row.CuentaParte = row.CuentaFenrino
                    + (row.CentroCostoFenrino.Length > 0 ? " · CC " + row.CentroCostoFenrino : string.Empty)
                    + " (en FENRINO" + (row.CuentasFenrinoDistintas > 1 ? $"; tiene {row.CuentasFenrinoDistintas} cuentas, se muestra la de mayor importe" : string.Empty) + ")";
                FillGridEdit(row, row.CuentaFenrino, row.CentroCostoFenrino, row.PresupuestoFenrino);
                continue;
            }

            // A user-chosen account comes next and wins over the party's own or general account.
            if (row.CuentaElegida is { Length: > 0 } chosen)
            {
                row.CuentaParte = chosen + (row.CentroCostoElegido is { Length: > 0 } cc ? " · CC " + cc : string.Empty)
                                  + " (elegida)";
                FillGridEdit(row, chosen.Trim(), row.CentroCostoElegido?.Trim() ?? string.Empty,
                    row.PresupuestoElegido?.Trim() ?? string.Empty);
                continue;
            }

            var rut = RutOf(row);
            // The party's own account is looked up first; the general "*" account is only tried
            // when no own account matched for this usage and currency.
            var ownAccount = HasRut(rut) && _partyLedger.TryGetValue(rut, out var own)
                ? PartyProfileTexts.Pick(own, MainUsage, CurrencyOf(row)) : null;
            var general = ownAccount is null && _partyLedger.TryGetValue("*", out var generales)
                ? PartyProfileTexts.Pick(generales, MainUsage, CurrencyOf(row)) : null;
            if (general is not null)
            {
                row.CuentaParte = general.AccountCode.Trim() + " (general)";
                FillGridEdit(row, general.AccountCode.Trim(), string.Empty, row.PresupuestoElegido?.Trim() ?? string.Empty);
                continue;
            }

            // With neither own nor general account the proposal is blank and the grid edit is
            // cleared, but the chosen budget is kept.
            row.CuentaParte = ownAccount is null ? string.Empty
                : ownAccount.AccountCode.Trim() + (ownAccount.CostCenter?.Trim() is { Length: > 0 } c ? " · CC " + c : string.Empty);
            FillGridEdit(row, ownAccount?.AccountCode.Trim() ?? string.Empty,
                ownAccount?.CostCenter?.Trim() ?? string.Empty,
                row.PresupuestoElegido?.Trim() ?? string.Empty);
        }
    }

    /// <summary>Qué decir cuando un comprobante no trae cuenta de <b>cliente/proveedor</b>.</summary>
    private string SinCuentaPropiaText(IEnumerable<SireComparisonRow> rows)
    {
        // Assumes LoadPartyLedgerAsync has already filled the ledger.
        var generales = _partyLedger!.TryGetValue("*", out var listed) ? listed : null;
        // One general account is listed per distinct currency of the rows, with duplicates
        // removed, so a USD and a PEN document can print two codes joined by " / ".
        var printed = generales is null ? new List<string>() : rows.Select(CurrencyOf).Distinct().Select(c => PartyProfileTexts.Pick(generales, MainUsage, c)?.AccountCode.Trim())
            .Where(c => !string.IsNullOrEmpty(c)).Select(c => c!).Distinct().ToList();
        return printed.Count > 0
            ? "Sin cuenta propia: usa la general " + string.Join(" / ", printed) + " (Apariencia)"
            : "Sin cuenta propia ni general: falta la cuenta";
    }

    /// <summary>Clientes/proveedores de las filas elegidas, con sus RUC y cuentas.</summary>
    public IReadOnlyList<SirePartyTarget> CheckedParties() => PartiesOf(SelectedMissing());

    /// <summary>Clientes/proveedores de esas filas, con sus RUC y las cuentas que ya tienen.</summary>
    public IReadOnlyList<SirePartyTarget> PartiesOf(IEnumerable<SireComparisonRow> rows)
    {
        return rows
            .Where(r => HasRut(RutOf(r)))
            .GroupBy(RutOf, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Only the main account (revenue or expense) and its counterpart (receivable or
                // payable) are listed, with the main one first.
                var cuentas = (_partyLedger!.TryGetValue(g.Key, out var own) ? own : []).Where(a => a.Usage == MainUsage || a.Usage == CounterpartUsage)
                    .OrderBy(a => a.Usage == MainUsage ? 0 : 1)
                    .Select(a => $"{a.UsageText} {a.AccountCode.Trim()} ({a.CurrencyText})" + (a.CostCenter?.Trim() is { Length: > 0 } c ? " CC " + c : string.Empty))
                    .ToList();
                return new SirePartyTarget
                {
                    Rut = g.Key,
                    Name = g.Select(r => r.RazonSocial.Trim()).FirstOrDefault(n => n.Length > 0) ?? g.Key,
                    Count = g.Count(),
                    Currencies = g.Select(CurrencyOf).Distinct().OrderBy(c => c).ToList(),
                    CurrentText = cuentas.Count > 0 ? string.Join(" · ", cuentas) : SinCuentaPropiaText(g)
                };
            })
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Filas elegidas sin RUC.</summary>
    public int CheckedWithoutRut() => SelectedMissing().Count(r => !HasRut(RutOf(r)));
}
