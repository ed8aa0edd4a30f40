using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Compara el RVIE/RCE de SUNAT contra lo generado en FENRINO, con post-tratamiento para llevar lo que falta.</summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Cambia la cuenta del comprobante abierto. Si <paramref name="saveAsDefault"/> la guarda en la ficha del cliente/proveedor
    /// y aplica a todas sus facturas; si no, vale solo para este comprobante. Devuelve si se aplicó (false = hay que corregir).</summary>
    public async Task<bool> UseOtherDocAccountAsync(string code, string costCenter, bool saveAsDefault)
    {
        DocAccountError = string.Empty;
        var row = SelectedRow;
        if (row is null) return false;

        code = code.Trim();
        costCenter = costCenter.Trim();
        if (code.Length == 0)
        {
            DocAccountError = "Elige o escribe la cuenta.";
            return false;
        }

        var options = await ChartOptionsCachedAsync();     // el plan de cuentas
        // When the chart of accounts is empty or could not be loaded, no check is done and any
        // code is accepted. The match ignores case and trims the chart codes.
        if (options.Count > 0 && !options.Any(o => string.Equals(o.Code.Trim(), code, StringComparison.OrdinalIgnoreCase)))
        {
            DocAccountError = $"La cuenta {code} no está en el plan de cuentas (o no permite movimientos).";
            return false;
        }

        try
        {
            if (saveAsDefault)
            {
                var rut = RutOf(row);
                var target = new SirePartyTarget
                {
                    Rut = rut,
                    Name = row.RazonSocial.Trim().Length > 0 ? row.RazonSocial.Trim() : rut,
                };
                // With no saved accounts for this party, an empty list is passed, so the save
                // starts the party's mapping from scratch.
                var existing = _partyLedger.TryGetValue(rut, out var found) ? found : new List<PartyAccountingAccountDto>();
                using var scope = _scopeFactory.CreateScope();
                await SaveOneAsync(scope.ServiceProvider.GetRequiredService<IPartyProfileService>(), target, existing, MainUsage, code, CurrencyOf(row), costCenter, true);
                // The ledger is reloaded before the per-document override is cleared. That way the
                // annotation run by SetDocAccountAsync already sees the new default.
                await LoadPartyLedgerAsync();         // re-lee lo guardado
                // Passing null removes this document's own account, so from now on it follows the
                // party's default.
                await SetDocAccountAsync(row, null, null);     // ya va en el mapeo del cliente/proveedor: sobra el "solo acá"
                SetStatus($"Cuenta {code} guardada como predeterminada del {PartyWord} en Clientes y Proveedores.", false);
            }
            else
            {
                await SetDocAccountAsync(row, code, costCenter.Length > 0 ? costCenter : null);
            }
            return true;
        }
        catch (InvalidOperationException ex) { DocAccountError = ex.Message; return false; }
        catch (Exception ex) { Log.Error(ex, "SIRE: no se pudo cambiar la cuenta del comprobante"); DocAccountError = "No se pudo guardar: " + ex.Message; return false; }
    }

    /// <summary>Fija (o quita, si <paramref name="code"/> es null) la cuenta de un comprobante, lo guarda y refresca la pintura.</summary>
    private async Task SetDocAccountAsync(SireComparisonRow row, string? code, string? costCenter)
    {
        row.CuentaElegida = code;
        // A cost center is kept only together with an account. Clearing the account clears the
        // center too.
        row.CentroCostoElegido = code is null ? null : costCenter;
        // Rows without a key cannot be saved, so only their in-memory choice changes.
        if (row.Key.Length > 0)
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveGlosasAsync(Book, PerTributario,
                new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal)
                {
                    [row.Key] = new SireGlosaEntry(row.Glosa, row.GlosaOrigen, code ?? string.Empty, code is null ? string.Empty : (costCenter?.Trim() is { Length: > 0 } cc ? cc : "-")),
                });
        }
        AnnotatePartyLedger([row]);
        RefreshDocAccounts(row);
    }

    [RelayCommand]
    private void ToggleEditDocAccount()
    {
        DocAccountError = string.Empty;
        IsEditingDocAccount = !IsEditingDocAccount;
    }

    /// <summary>Si hay al menos un comprobante excluido.</summary>
    public bool HasExcluded => CountExcluded > 0;

    // ---------------------------------------------------------- Llevar ahora (corrección en la grilla)

    /// <summary>Carga las cuentas, los centros de costo y las partidas de presupuesto de FENRINO que ofrece la grilla.</summary>
    private async Task LoadGridOptionsAsync()
    {
        // Each list loads on its own, so one failed read leaves that list unchanged and does not
        // block the other two.
        try { GridAccountOptions = await AccountOptionsForBookAsync(); }
        catch (Exception ex) { Log.Warning(ex, "SIRE: no se pudo leer el plan de cuentas para la grilla"); }

        try { GridCostCenterOptions = await CostCenterOptionsCachedAsync(); }
        catch (Exception ex) { Log.Warning(ex, "SIRE: no se pudieron leer los centros de costo para la grilla"); }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var catalog = await scope.ServiceProvider.GetRequiredService<IFenrinoPresupuestoService>().GetCatalogAsync();
            GridPresupuestoOptions = catalog.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                            .Select(kv => new CatalogOption(kv.Key, kv.Value ?? string.Empty)).ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer las partidas de presupuesto para la grilla");
        }

        // The budget column is shown when either the catalog has entries or some row already
        // carries a budget line. A failed catalog read therefore does not hide existing data.
        HasPresupuesto = (GridPresupuestoOptions is { Count: > 0 })
                         || _allRows.Any(r => r.PresupuestoFenrino.Length > 0);
    }

    /// <summary>Carga los campos de captura de la fila con lo que ya tiene (sin disparar el guardado).</summary>
    private void FillGridEdit(SireComparisonRow row, string cuenta, string centroCosto, string presupuesto = "")
    {
        // This flag tells the edit-change handlers that the values are being loaded, not typed, so
        // they do not save again.
        _fillingGridEdits = true;
        try
        {
            row.CuentaEdit = cuenta;
            row.CentroCostoEdit = centroCosto;
            row.PresupuestoEdit = presupuesto;
        }
        finally { _fillingGridEdits = false; }
    }

    private void SetGridMessage(string text, bool isError = false)
    {
        GridEditMessage = text;
        GridEditIsError = isError;
    }

    private async Task SaveRowEntryAsync(SireComparisonRow row, SireGlosaEntry entry)
    {
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveGlosasAsync(Book, PerTributario, new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal)
        {
            [row.Key] = entry,
        });
    }
    // ---------------------------------------------------------- Excluir / incluir comprobantes

    /// <summary>Aparta (o devuelve) comprobantes pedidos por el usuario: no se llevan a FENRINO hasta volver a incluirlos.</summary>
    public async Task SetExcludedAsync(IReadOnlyList<SireComparisonRow> rows, bool excluded)
    {
        // Rows without a key, and rows already in the requested state, are skipped. An empty
        // request does nothing and shows no message.
        var targets = rows.Where(r => r.Key.Length > 0 && r.Excluido != excluded).ToList();
        if (targets.Count == 0) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();

            // Only the exclusion flag is set in the entry; the glosa and its origin are carried
            // over unchanged.
            var entries = targets.ToDictionary(r => r.Key, r => new SireGlosaEntry(r.Glosa, r.GlosaOrigen, Excluido: excluded),
                StringComparer.Ordinal);
            await sire.SaveGlosasAsync(Book, PerTributario, entries);

            // Rows change in memory only after the save succeeds. On failure, the grid still
            // matches what is stored.
            foreach (var r in targets) r.Excluido = excluded;
            RefreshExclusions();
            SetGridMessage(excluded
                ? $"{targets.Count} comprobante(s) excluido(s): no se llevan a FENRINO. «Ver excluidos» los muestra para volver a incluirlos."
                : $"{targets.Count} comprobante(s) vuelve(n) a incluirse.", false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo excluir/incluir comprobantes");
            SetGridMessage("No se pudo guardar: " + ex.Message, true);
        }
    }

    /// <summary>Tras excluir/incluir: recuenta el conteo, descarta el resumen viejo y repinta lo visible.</summary>
    private void RefreshExclusions()
    {
        CountExcluded = _allRows.Count(r => r.Excluido);
        // This turns off the "show excluded" view once nothing is excluded, so the filter does not
        // end on an empty list.
        if (CountExcluded == 0 && ShowExcluded) ShowExcluded = false;   // no queda casilla sin qué mostrar

        ApplySummaryWithoutExcluded();

        UpdateFilterCounts();
        ApplyFilter();
        RefreshSelection();
        RefreshNextStep();
    }

    /// <summary>Recalcula el resumen (conteos y totales SUNAT/FENRINO/IGV) restando al resultado de la comparación
    /// los comprobantes excluidos.</summary>
    private void ApplySummaryWithoutExcluded()
    {
        // Each count and total starts from the last comparison's summary and subtracts only the
        // excluded rows. Nothing is added back, so including a row again restores its share once
        // the excluded list shrinks. With no comparison result yet, every figure keeps its current
        // value.
        if (_lastResult is not { } last) return;
        var excluded = _allRows.Where(r => r.Excluido).ToList();
        var pre = last.Summary;

        // CountTotal is rebuilt from the live row list, while the per-status counts subtract from
        // the stored summary. Example: 120 rows with 3 excluded gives 117.
        CountTotal        = _allRows.Count - excluded.Count;
        CountCoinciden    = pre.Coinciden     - excluded.Count(r => r.Status == SireMatchStatus.Coincide);
        CountDiferencias  = pre.ConDiferencia - excluded.Count(r => r.Status == SireMatchStatus.ConDiferencia);
        CountSoloSunat    = pre.SoloSunat     - excluded.Count(r => r.Status == SireMatchStatus.SoloSunat);
        CountSoloFenrino  = pre.SoloFenrino   - excluded.Count(r => r.Status == SireMatchStatus.SoloFenrino);
        CountOtroMes      = pre.OtroMes       - excluded.Count(r => r.Status == SireMatchStatus.OtroMes);
        // A row can carry observations and also have any status, so this count is taken apart from
        // the status counts and may overlap them.
        CountObservaciones= pre.ConObservaciones - excluded.Count(r => r.HasObservaciones);

        // SUNAT figures come from the row's SUNAT data. A row with no SUNAT side adds 0, since it
        // never counted toward the SUNAT totals.
        TotalSunat   = pre.TotalSunat   - excluded.Sum(r => r.Sunat?.Total        ?? 0m);
        // The FENRINO side goes through ExcludedTotal instead of using the raw row value.
        TotalFenrino = pre.TotalFenrino - excluded.Sum(r => ExcludedTotal(r, r.TotalFenrino));
        BaseSunat    = pre.BaseSunat    - excluded.Sum(r => r.Sunat?.BaseImponible    ?? 0m);
        BaseFenrino  = pre.BaseFenrino  - excluded.Sum(r => ExcludedTotal(r, r.BaseFenrino));
        IgvSunat     = pre.IgvSunat     - excluded.Sum(r => r.Sunat?.Igv          ?? 0m);
        IgvFenrino   = pre.IgvFenrino   - excluded.Sum(r => ExcludedTotal(r, r.IgvFenrino));

        CountWithXml = _allRows.Count(r => r.HasXml && !r.Excluido);    // dejar la barra sin el comprobante apartado
    }

    public List<SireComparisonRow> CostCenterTargets(IReadOnlyList<SireComparisonRow>? rows = null)
        => (rows ?? SelectedMissing()).Where(r => r.CanLlevar && r.Key.Length > 0).Distinct().ToList();

    /// <summary>Pone (o quita, si <paramref name="costCenter"/> es vacío) el centro de costo a los comprobantes que van a llevarse,
    /// sin tocar su cuenta contable. Los que no tienen cuenta no se llevan todavía: no se les pone centro (un centro solo no basta para
    /// que el comprobante tenga líneas en FENRINO). Devuelve el resumen para la barra de estado.</summary>
    public async Task<string> ApplyCostCenterAsync(IReadOnlyList<SireComparisonRow> rows, string costCenter)
    {
        var cc = costCenter.Trim();

        // Solo centros que existen en FENRINO.
        if (cc.Length > 0 && GridCostCenterOptions is { Count: > 0 } ccOptions
            && !ccOptions.Any(o => o.Code.Trim() == cc))
        {
            throw new InvalidOperationException($"El centro de costo {cc} no está en FENRINO.");
        }

        var targets = CostCenterTargets(rows);

        // El centro va unido a la cuenta (se guardan juntos).
        var withAccount = targets.Where(r => r.CuentaEdit.Trim().Length > 0).ToList();
        var withoutAccount = targets.Count - withAccount.Count;
        if (withAccount.Count == 0)
        {
            return targets.Count == 0
                ? "No hay comprobantes por llevar entre los elegidos."
                : "Ninguno tiene cuenta contable: primero asígnales la cuenta (columna Cuenta o botón Cuentas).";
        }

        var entries = withAccount.ToDictionary(
            r => r.Key,
            r => new SireGlosaEntry(r.Glosa, r.GlosaOrigen, r.CuentaEdit.Trim(), cc.Length == 0 ? "-" : cc),
            StringComparer.Ordinal);
        using (var scope = _scopeFactory.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveGlosasAsync(Book, PerTributario, entries);
        }

        // The chosen values are set from the trimmed text after saving, so the in-memory state
        // matches what was stored.
        foreach (var r in withAccount) { r.CuentaElegida = r.CuentaEdit.Trim(); r.CentroCostoElegido = cc; }

        AnnotatePartyLedger(withAccount);                    // opciones por cliente/proveedor al día
        var opened = SelectedRow;
        // The open document's detail panel is repainted only when that document was among those
        // changed.
        if (opened is not null && withAccount.Contains(opened)) RefreshDocAccounts(opened);

        var summary = (cc.Length > 0 ? $"C. costo {cc} puesto en {withAccount.Count} comprobante(s)"
                                     : $"C. costo quitado en {withAccount.Count} comprobante(s)")
                    + (withoutAccount > 0 ? $"; {withoutAccount} sin cuenta contable no se cambiaron" : string.Empty) + ".";
        SetGridMessage(summary, false);
        return summary;
    }

    /// <summary>Los comprobantes elegidos (o los faltantes seleccionados) a los que les corresponde la casilla de no gravado:
    /// los que se pueden llevar, con clave y con datos de SUNAT.</summary>
    public List<SireComparisonRow> NoGravadoTargets(IReadOnlyList<SireComparisonRow>? rows = null)
        => (rows ?? SelectedMissing()).Where(r => r.CanLlevar && r.Key.Length > 0 && r.Sunat is not null).Distinct().ToList();

    /// <summary>Marca (o desmarca) los comprobantes elegidos como no gravados (exonerados en ventas): base + IGV pasan a
    /// no gravado/exonerado con IGV 0. Devuelve el resumen para la barra de estado.</summary>
    public async Task<string> SetNoGravadoAsync(IReadOnlyList<SireComparisonRow> rows, bool noGravado)
    {
        // When marking, a row needs a nonzero taxable base or IGV, otherwise there is nothing to
        // move. When unmarking, only rows already marked pass.
        var targets = NoGravadoTargets(rows).Where(r => r.NoGravadoElegido != noGravado
                                                    && (!noGravado || r.BiaSunat.GetValueOrDefault() != 0m || r.IgvASunat.GetValueOrDefault() != 0m))
                                            .ToList();
        if (targets.Count == 0)
        {
            return noGravado
                ? "Ninguno de los elegidos tiene base gravada o IGV para pasar a no gravado."
                : "Ninguno de los elegidos estaba como no gravado.";
        }

        var entries = targets.ToDictionary(
            r => r.Key,
            r => new SireGlosaEntry(r.Glosa, r.GlosaOrigen, NoGravado: noGravado),
            StringComparer.Ordinal);
        using (var scope = _scopeFactory.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISunatSireService>().SaveGlosasAsync(Book, PerTributario, entries);
        }

        var c = IsVentas ? "venta(s)" : "compra(s)";
        foreach (var r in targets) r.NoGravadoElegido = noGravado;
        var summary = noGravado
            ? (IsVentas
                ? $"{targets.Count} {c} pasan a exonerado (base + IGV → exonerado; IGV 0). Así irán al asiento."
                : $"{targets.Count} {c} pasan a no gravado (base + IGV → no gravado; IGV 0). Así irán al asiento.")
            : $"{targets.Count} {c} vuelven a gravado, como las manda SUNAT.";
        SetGridMessage(summary, false);
        return summary;
    }

    // ---------------------------------------------------------- helpers

    /// <summary>Documento de identidad de la contraparte de un comprobante (del original de SUNAT si lo hay), sin espacios.</summary>
    public static string PartyRucOf(SireComparisonRow row)
    {
        // The original SUNAT record wins over the current one. When neither exists, the result is
        // empty.
        var prop = row.SunatOriginal ?? row.Sunat;
        return prop?.NroDocIdentidad.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lo que una fila excluida aporta a los totales de FENRINO: como en el resumen, la nota de
    /// crédito (07) resta y lo demás suma.
    /// </summary>
    private static decimal ExcludedTotal(SireComparisonRow row, decimal? amount)
    {
        var value = Math.Abs(amount ?? 0m);
        return SireProposalParser.NormalizeTipo(row.TipoCp) == "07" ? -value : value;
    }
}
