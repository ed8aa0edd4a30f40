/*
 * Works out the state of the purchase detracción workflow from the built rows. It fills the four
 * step flags and texts, the totals, and one recommended next action stored as a delegate that
 * DoNextStepAsync runs. It also keeps the selection counters and the filtered grid in step with
 * the rows, and saves manual edits of the service code or Banco de la Nación account to JSON and
 * the party services before calling Rebuild. Finally, it prepares the deposit batch and gathers
 * the receipted deposits offered to the accounting-entry dialog. UpdateSteps reads _rows, _compras
 * and _lotes, so it only reflects whatever those hold when it runs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Detracciones de compras propias del SIRE: de los comprobantes sujetos a
/// detracción se arma el lote del Banco de la Nación y se cruza cada depósito
/// contra la constancia que SUNAT publica.
/// </summary>
public partial class DetraccionesComprasViewModel : ObservableObject
{
    /// <summary>
    /// sunatLoaded says whether the SUNAT receipts have been downloaded. Step 4 can never show as
    /// done without them, even when nothing is left to record.
    /// </summary>
    private void UpdateSteps(bool sunatLoaded)
    {
        var items = _rows.Select(r => r.Item).ToList();
        // Counts every row whose state is anything but SinDetraccion. With 10 rows and 3 of them
        // SinDetraccion, this gives 7.
        int sujetas = items.Count(i => i.Estado != DetraccionCompraEstado.SinDetraccion);

        // Step 1 counts as done as soon as any SIRE purchase exists, even if none of them is
        // subject to detracción.
        Step1Done = _compras.Count > 0;
        Step1Text = _compras.Count == 0
            ? "Propuesta de compras del SIRE"
            : SinPropuestaSire
                ? $"Sin propuesta SIRE: sujetas de FENRINO ({sujetas})"
                : $"Compras sujetas del SIRE ({sujetas})";

        int sinCodigo = items.Count(i => i.Estado == DetraccionCompraEstado.SinCodigo);
        // Steps 2 to 4 also require step 1, so an empty period shows none of them as done even
        // though their counts are zero.
        Step2Done = Step1Done && sinCodigo == 0;
        // The XML count only matches rows whose Origen is exactly the string "del XML".
        Step2Text = sinCodigo == 0
            ? $"Monto calculado ({items.Count(i => i.Origen == "del XML")} con el XML)"
            : $"{sinCodigo} sin código";

        // Pending means PorDepositar, Vencida or ConMonto, as decided by IsPendiente.
        var pendientes = items.Where(IsPendiente).ToList();
        Step3Done = Step1Done && pendientes.Count == 0;
        Step3Text = pendientes.Count == 0 ? "Todo depositado" : $"{pendientes.Count} por depositar";

        ConstanciasPorGrabar = items.Count(i => i.ConstanciaPorGrabar);
        Step4Done = Step1Done && ConstanciasPorGrabar == 0 && sunatLoaded;
        Step4Text = !sunatLoaded
            ? "Constancias: bajar de SUNAT"
            : ConstanciasPorGrabar == 0
                ? "Constancias en FENRINO"
                : $"{ConstanciasPorGrabar} constancia(s) por grabar en FENRINO";

        LotesPorVincular = _lotes.Count(l => l.PorVincular);
        VincularCargoText = LotesPorVincular == 0
            ? "Vincular cargo del banco"
            : $"Vincular cargo del banco ({LotesPorVincular})";
        // This label counts every receipt left to record. UpdateSelection later rewrites it using
        // the selected rows.
        GrabarText = ConstanciasPorGrabar == 0
            ? "Grabar constancias en FENRINO"
            : $"Grabar {ConstanciasPorGrabar} en FENRINO";
        // Null amounts add zero. N0 with the invariant culture rounds to whole soles, so a total
        // of 1234.56 shows as "S/ 1,235". A total of zero leaves the text empty.
        decimal total = items.Where(i => i.Estado != DetraccionCompraEstado.SinDetraccion)
            .Sum(i => i.Monto ?? 0);
        TotalDetraidoText = total > 0 ? "S/ " + total.ToString("N0", CultureInfo.InvariantCulture) : string.Empty;

        // --- Próximo paso: la única acción recomendada, con nombre de plazo ---
        _nextStepAction = null;
        // These are reset first because some branches below set only NextStepText. The depositadas
        // branch, for example, must leave no action and no button text.
        NextStepActionText = string.Empty;
        NextStepIsDone = false;
        NextStepIsUrgent = false;

        // Rows with no account only block the next step when they also have a positive amount.
        var sinCuenta = pendientes.Where(i => i.CuentaBn.Length == 0).ToList();
        int sinCuentaConMonto = sinCuenta.Count(i => (i.Monto ?? 0) > 0);

        // Rows that sit in a generated batch and are still pending are waiting for SUNAT to
        // confirm payment, not for a new deposit.
        List<DetraccionCompraItem> enLote = _rows
            .Where(r => (r.EnLote.Length > 0) && IsPendiente(r.Item))
            .Select(r => r.Item)
            .ToList();
        // Rows that can be deposited and are not yet in any batch are the ones the deposit action
        // will select.
        List<DetraccionCompraItem> utiles = _rows
            .Where(r => r.EnLote.Length == 0)
            .Select(r => r.Item)
            .Where(i => i.PuedeDepositar)
            .ToList();
        // Rows that are deposited but not yet in FENRINO have to be brought over before their
        // receipt can be recorded.
        int depositadas = items.Count(i => i.Estado == DetraccionCompraEstado.Depositada && !i.EnFenrino);

        // The branches are ordered by what blocks the deadline: deposits that can be made come
        // before receipts, missing codes or accounts, bank charges, writing to FENRINO, and last
        // the all-clear. Only the first matching branch sets the text and action.
        if (_compras.Count == 0)
            NextStepText = "Baja la propuesta de compras del SIRE de "
                           + PeriodDisplay + " (SUNAT → SIRE): de ahí salen las compras sujetas a detracción.";
        else if (utiles.Count > 0)
        {
            // Takes the earliest deadline among the rows that can be deposited. That date is used
            // in both texts below.
            var plazo = utiles.Min(i => i.Plazo);
            int vencidas = utiles.Count(i => i.Estado == DetraccionCompraEstado.Vencida);
            decimal montoUtiles = utiles.Sum(i => i.Monto ?? 0);
            // If any row is overdue, the text gives the overdue count and the earliest date as
            // day/month. Otherwise it writes the weekday and date in Peruvian Spanish.
            var cuando = vencidas > 0
                ? $"{vencidas} ya vencieron (plazo {plazo.ToString("dd/MM", CultureInfo.InvariantCulture)})"
                : "vencen el " + plazo.ToString("dddd d 'de' MMMM", CultureInfo.GetCultureInfo("es-PE")) + " (5.º día hábil)";
            NextStepText = $"{utiles.Count} detracción(es) por S/ {montoUtiles.ToString("N0", CultureInfo.InvariantCulture)}: "
                           + cuando + ". "
                           + "Si no depositas a tiempo, el crédito fiscal de esas compras se usa recién en el mes del depósito y la multa es el 50 % del monto.";
            NextStepIsUrgent = true;
            NextStepActionText = $"Depositar las {utiles.Count}";
            // The closure reads _rows when the user clicks, not when UpdateSteps runs, so it
            // selects whatever can be deposited at that moment.
            _nextStepAction = async () =>
            {
                // The selection matches utiles: rows that can be deposited are selected only when
                // they are not already in a generated batch, and batch rows are left unselected.
                foreach (var r in _rows.Where(r => r.PuedeDepositar)) r.IsSelected = r.EnLote.Length == 0;
                // OpenLoteAsync checks the selection again and prepares the batch from it.
                await OpenLoteAsync();
            };
        }
        else if (enLote.Count > 0)
        {
            NextStepText = $"{enLote.Count} detracción(es) ya están en un lote generado. Cuando SUNAT confirme el pago, baja las constancias para cruzarlas con cada factura.";
            NextStepActionText = "Bajar constancias de SUNAT";
            // Here the next action is the same receipt download as the plain download command.
            _nextStepAction = DownloadAsync;
        }
        else if (sinCodigo > 0 || sinCuentaConMonto > 0)
        {
            // A missing code takes priority in the text over a missing account, because without
            // the code there is no amount.
            NextStepText = sinCodigo > 0
                ? $"{sinCodigo} compra(s) sujetas no traen el código del bien o servicio en el XML. Elígelo en la columna «Bien o servicio» y Solvedex calcula el monto."
                : $"{sinCuentaConMonto} proveedor(es) sin cuenta del Banco de la Nación. Escríbela en la columna «Cuenta BN» (queda guardada para los próximos meses).";
            NextStepActionText = "Ver cuáles";
            // Only switches the filter to the chip at index 3 of Chips; nothing is written.
            _nextStepAction = () => { SelectedChip = Chips[3]; return Task.CompletedTask; };
        }
        else if (_lotes.FirstOrDefault(l => l.PorVincular) is { } sinCargo)
        {
            // sinCargo is the first batch still waiting for its bank charge. The action lambda
            // captures it, so it opens that same batch.
            NextStepText = $"El lote {sinCargo.Lote} (S/ {sinCargo.TotalPorVincular.ToString("N0", CultureInfo.InvariantCulture)}) no tiene su cargo del banco vinculado. "
                           + "Vincúlalo para que el pago quede en Cuentas por Pagar y el asiento salga desde Bancos.";
            NextStepActionText = "Vincular el cargo";
            _nextStepAction = () => OpenLoteGuardadoAsync(sinCargo);
        }
        else if (ConstanciasPorGrabar > 0)
        {
            NextStepText = $"SUNAT ya tiene {ConstanciasPorGrabar} constancia(s) que FENRINO no. Grábalas para que el registro de compras quede completo.";
            NextStepActionText = GrabarText;
            _nextStepAction = GrabarConstanciasAsync;
        }
        else if (depositadas > 0)
        {
            // No action is set here, so the button stays empty and DoNextStepAsync does nothing.
            NextStepText = $"{depositadas} compra(s) depositadas aún no están en FENRINO. Llévalas desde SUNAT → SIRE («Llevar a FENRINO») y luego graba la constancia aquí.";
        }
        else if (!sunatLoaded && sujetas > 0)
        {
            NextStepText = "Baja las constancias de SUNAT para comprobar que todo lo depositado coincide con FENRINO.";
            NextStepActionText = "Bajar constancias de SUNAT";
            _nextStepAction = DownloadAsync;
        }
        else
        {
            // With no rows at all the text stays blank and NextStepIsDone stays false, so the
            // all-clear is never shown for an empty period.
            NextStepText = items.Count == 0
                ? string.Empty
                : "Todo al día: lo sujeto a detracción está depositado y con su constancia en FENRINO.";
            NextStepIsDone = items.Count > 0;
        }
    }

    /// <summary>
    /// Rows in any of these three states still have money to deposit. UpdateSteps uses this test
    /// both for the pending count and for rows already in a batch.
    /// </summary>
    private static bool IsPendiente(DetraccionCompraItem i) =>
        i.Estado is DetraccionCompraEstado.PorDepositar
            or DetraccionCompraEstado.Vencida
            or DetraccionCompraEstado.ConMonto;

    [RelayCommand]
    private async Task DoNextStepAsync()
    {
        // The action is null whenever the chosen branch gave no action, so the command then does
        // nothing.
        if (_nextStepAction is not null)
            await _nextStepAction();
    }

    // --- Selección --------------------------------------------------------

    private void UpdateSelection()
    {
        // Selected rows that cannot be deposited are ignored both in the count and in the button
        // text.
        var seleccionadas = _rows.Where(r => r.IsSelected && r.PuedeDepositar).ToList();
        SelectedCount = seleccionadas.Count;
        DepositarText = seleccionadas.Count == 0
            ? "Depositar seleccionadas"
            : $"Depositar seleccionadas ({seleccionadas.Count})";
        int conConstancia = _rows.Count(r => r.IsSelected && r.Item.ConstanciaPorGrabar);
        GrabarText = ConstanciasPorGrabar == 0
            ? "Grabar constancias en FENRINO"
            : $"Grabar {conConstancia} en FENRINO";
        // AllSelected is computed from the rows, so the view has to be told to read it again after
        // any selection change.
        OnPropertyChanged(nameof(AllSelected));
    }

    public bool? AllSelected
    {
        // The value is worked out from the rows currently displayed only, not from every row.
        get => RowSelection.State(DisplayedRows, r => r.IsSelected);
        set
        {
            // Both null and true select every row; only false clears the selection.
            bool on = value != false;
            // Only the filtered rows change, so rows hidden by a chip or search keep their
            // selection. ToList takes a copy of the rows before they are changed.
            foreach (var r in DisplayedRows.ToList()) r.IsSelected = on;
            UpdateSelection();
        }
    }

    // --- Llevar los depósitos a FENRINO (asiento D detracciones / H bancos) ---

    /// <summary>Pide la ventana modal al cuaderno.</summary>
    public event Func<Task>? LlevarAsientoRequested;

    private void UpdateLlevarAsiento()
    {
        // The same list used for the dialog drives the counter, so the number shown matches what
        // the dialog receives.
        AsientosPorLlevar = AsientosLlevables().Count;
        LlevarAsientoText = AsientosPorLlevar == 0
            ? "Llevar a FENRINO"
            : $"Llevar a FENRINO ({AsientosPorLlevar})";
    }

    [RelayCommand]
    private async Task LlevarAsientoAsync()
    {
        // With no subscriber to the event, the command returns at once without setting any status.
        if (LlevarAsientoRequested is null) return;
        // The list is built again here instead of trusting AsientosPorLlevar, which only changes
        // when the filter is applied.
        if (AsientosLlevables().Count == 0)
        {
            SetStatus(SinAsientosText, isError: false);
            return;
        }
        await LlevarAsientoRequested();
    }

    /// <summary>
    /// ventas: false marks this as the purchases side. The rows passed in are fixed when the view
    /// model is created.
    /// </summary>
    public DetraccionLlevarViewModel CreateDetraccionLlevarViewModel() => new(
        _scopeFactory, _companyContext, ventas: false, PerTributario, PeriodDisplay,
        AsientosLlevables());

    public async Task AfterLlevarAsientoAsync(DetraccionLlevarViewModel llevar)
    {
        // The period is reloaded only when the dialog reports that it wrote an entry.
        if (llevar.Wrote)
            await LoadAsync();
    }

    /// <summary>
    /// Modelo neutro de cada depósito pagado que aún no está en FENRINO o
    /// estándolo incompleto: la difusión decide si llevarlo y con qué asiento.
    /// </summary>
    private List<DetraccionAsientoInput> AsientosLlevables()
    {
        // Gathers the keys of batch items already linked to a bank charge, ignoring case.
        var vinculadas = _lotes.SelectMany(l => l.Items).Where(i => i.Vinculado).Select(i => i.Clave)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Every condition must hold: deposited, with a receipt number and date, already in FENRINO
        // and with a positive amount. Rows missing any of these are left out instead of producing
        // an incomplete entry, which is why Monto!.Value below cannot fail.
        return _rows
            .Where(r => r.Item.Estado == DetraccionCompraEstado.Depositada
                        && r.Item.Constancia.Length > 0
                        && r.Item.FechaConstancia is not null
                        && r.Item.EnFenrino
                        && r.Item.Monto is > 0m
                        // Las asentadas desde el estado de cuenta venían sin
                        // constancia: se asientan al cargo del banco y no vuelven
                        // a ofrecerse aquí.
                        && !vinculadas.Contains(r.Item.Clave))
            .Select(r => new DetraccionAsientoInput(
                r.Item.Clave,
                r.Item.Documento,
                r.Item.Ruc,
                r.Item.Proveedor,
                r.Item.FenrinoDoc,
                r.Item.FenrinoNumero,
                r.Item.Monto!.Value,
                r.Item.FechaConstancia,
                r.Item.Constancia,
                SireComparer.NormalizeCurrency(r.Item.Row.Moneda) == "USD",
                r.CuentaAsiento))
            .ToList();
    }

    // --- Filtro de chips --------------------------------------------------

    private void ApplyFilter()
    {
        // The entry counter is refreshed first, so it updates even when the early return below
        // leaves the grid as it is.
        UpdateLlevarAsiento();
        string search = SearchText.Trim();
        // The chip's predicate applies first. A non-empty search then has to match, ignoring case,
        // at least one of five text fields.
        IEnumerable<DetraccionCompraRow> query = _rows.Where(SelectedChip.Matches);
        if (search.Length > 0)
            query = query.Where(r => r.Documento.Contains(search, StringComparison.OrdinalIgnoreCase)
                                     || r.Ruc.Contains(search, StringComparison.OrdinalIgnoreCase)
                                     || r.Proveedor.Contains(search, StringComparison.OrdinalIgnoreCase)
                                     || r.Item.Constancia.Contains(search, StringComparison.OrdinalIgnoreCase)
                                     || r.CodigoTexto.Contains(search, StringComparison.OrdinalIgnoreCase));

        var rows = query.ToList();
        // If the same row objects come out in the same order, the bound collection is left alone
        // instead of being cleared and filled again.
        if (rows.Count == DisplayedRows.Count && rows.Zip(DisplayedRows).All(x => ReferenceEquals(x.First, x.Second)))
            return;

        DisplayedRows.Clear();
        foreach (var row in rows) DisplayedRows.Add(row);
        OnPropertyChanged(nameof(AllSelected));
    }

    // --- Edición manual ---------------------------------------------------

    /// <summary>
    /// Guarda el código elegido y, si el código cambia el monto, lo deja escrito
    /// en Clientes y Proveedores: desde el siguiente mes el proveedor llega ya
    /// calculado, sin que nadie tenga que ir a buscar el código otra vez.
    /// </summary>
    private async Task OnCodigoChangedAsync(DetraccionCompraRow row)
    {
        // If no code is chosen, nothing is saved or recalculated.
        DetraccionTasa? tasa = row.CodigoElegido;
        if (tasa is null) return;
        string ruc = row.Item.Ruc;
        string proveedor = row.Proveedor;
        // The code is stored under the row key before Rebuild, so the recalculated amount uses it
        // at once.
        _codigos[row.Item.Clave] = tasa.Codigo;
        // Rebuild runs before the file write, so the grid shows the new amount even if saving
        // fails. A failure there is only logged.
        Rebuild();
        try
        {
            await WriteJsonAsync(CodigosPath(PerTributario), _codigos);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Detracciones: no se pudo guardar el código elegido");
        }
        // Only the code and its percentage go to the profile. The account argument is null, so the
        // stored account is left untouched.
        await ActualizarPerfilAsync(ruc, proveedor, tasa.Codigo, tasa.Porcentaje, null);
    }

    /// <summary>
    /// Completa el perfil del proveedor con el código o la cuenta BN. Si esa
    /// pieza ya está al día, no toca nada: no sobrescribe el tenant ni el flag
    /// de CUENTA CONFIRMADA.
    /// </summary>
    private async Task ActualizarPerfilAsync(string ruc, string proveedor, string? codigo, decimal? porcentaje, string? cuenta)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var perfiles = scope.ServiceProvider.GetRequiredService<IPartyFiscalProfileService>();
            var actual = await perfiles.FindAsync(ruc);

            // An update is needed when a given code or percentage differs from the stored one, or
            // when a given account differs. If there is no profile yet, actual?.X is null, so any
            // non-empty code or account counts as different.
            bool falta = (codigo is { Length: > 0 } && (actual?.DetraccionCodigo != codigo
                                              || porcentaje is { } pct && actual.DetraccionPorcentaje != pct))
                         || (cuenta is { Length: > 0 } && actual?.BancoNacionCuenta != cuenta);
            if (!falta) return;

            // An existing profile is edited as it is, so its other fields survive. RazonSocial is
            // filled only when it is still null.
            var perfil = actual ?? new PartyFiscalProfile();
            perfil.Ruc = ruc;
            perfil.RazonSocial ??= proveedor;
            if (codigo is { Length: > 0 } c)
            {
                perfil.DetraccionCodigo = c;
                if (porcentaje is { } p) perfil.DetraccionPorcentaje = p;
                // The SUNAT catalogue signature is added to Fuentes only when a code was written.
                perfil.Fuentes = FuentesDatos.AgregarFirma(perfil.Fuentes, FuentesDatos.FirmaCatalogoSunat);
            }
            if (cuenta is { Length: > 0 })
                perfil.BancoNacionCuenta = cuenta;
            await perfiles.SaveAsync(perfil);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed. Callers go on as if the profile were saved.
            Serilog.Log.Warning(ex, "Detracciones: no se pudo actualizar el perfil de {Ruc}", ruc);
        }
    }

    /// <summary>
    /// Guarda la cuenta en Clientes y Proveedores para no repetirla:
    /// queda como origen y este cuaderno la lee de ahí.
    /// </summary>
    private async Task OnCuentaChangedLaterAsync(DetraccionCompraRow row)
    {
        // LostFocus un despachador antes: que el editor haya confirmado el texto
        // ya en la celda antes de leerlo.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        // Runs only after the Background-priority yield above, so the cell text has been
        // committed.
        await OnCuentaChangedAsync(row);
    }

    private async Task OnCuentaChangedAsync(DetraccionCompraRow row)
    {
        // Only ASCII digits are kept, so "00-123-456789" becomes an 11-digit account. A value with
        // no digits is ignored without any message.
        string cuenta = new string(row.CuentaBn.Where(char.IsAsciiDigit).ToArray());
        if (cuenta.Length == 0) return;
        // A wrong length only shows an error. Nothing is stored and Rebuild is not called.
        if (cuenta.Length != 11)
        {
            StatusMessage = $"La cuenta de detracciones del Banco de la Nación tiene 11 dígitos («{row.CuentaBn.Trim()}» tiene {cuenta.Length}).";
            StatusIsError = true;
            return;
        }

        string ruc = row.Item.Ruc;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The account is saved as a PEN account of type Detracciones at Banco de la Nación,
            // keyed by the RUC.
            await scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>().SaveAsync(
                new Application.Parties.SavePartyBankAccountRequest
                {
                    PartyCode = ruc,
                    PartyName = row.Proveedor,
                    BankName = "Banco de la Nación",
                    Currency = "PEN",
                    AccountType = "Detracciones",
                    AccountNumber = cuenta,
                    Notes = "Registrada desde Detracciones de compras"
                });
            // The in-memory cache by RUC is updated, so Rebuild picks up the account straight
            // away.
            _cuentas[ruc] = cuenta;
            StatusMessage = $"Cuenta del Banco de la Nación de {row.Proveedor} guardada en Clientes y Proveedores.";
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Detracciones: no se pudo guardar la cuenta BN de {Ruc}", ruc);
            // Even when saving fails, the cache keeps the account so the current batch can still
            // use it.
            _cuentas[ruc] = cuenta;   // igual se usa en este lote
            StatusMessage = $"La cuenta se usará en este lote, pero no se pudo guardar: {ex.Message}";
            StatusIsError = true;
        }
        // The profile update is not awaited. Its own exceptions are caught inside, and Rebuild
        // runs without waiting for it.
        _ = ActualizarPerfilAsync(ruc, row.Proveedor, null, null, cuenta);
        Rebuild();
    }

    // --- Generar lote y depositar -----------------------------------------

    [RelayCommand]
    private async Task OpenLoteAsync()
    {
        // Waits for the task held in _pendingSave before reading the selection.
        await _pendingSave;
        // A selection made only of rows that cannot be deposited is treated the same as no
        // selection.
        if (!_rows.Any(r => r.IsSelected && r.PuedeDepositar))
        {
            StatusMessage = "Marca las detracciones que vas a depositar (las que tienen monto y cuenta del Banco de la Nación).";
            StatusIsError = true;
            return;
        }
        await PrepareLoteAsync();
        // The batch window is requested only after PrepareLoteAsync has filled the batch rows and
        // texts.
        LoteRequested?.Invoke();
    }

    public async Task PrepareLoteAsync()
    {
        // The batch rows are taken from the selection again, using the same test as
        // UpdateSelection.
        LoteRows.Clear();
        foreach (var r in _rows.Where(r => r.IsSelected && r.PuedeDepositar)) LoteRows.Add(r);

        var seleccion = LoteRows.ToList();
        // Null amounts add zero to the batch total, which is shown rounded to whole soles.
        decimal total = seleccion.Sum(r => r.Item.Monto ?? 0);
        LoteTitle = $"Depositar {seleccion.Count} detracción(es) · S/ {total.ToString("N0", CultureInfo.InvariantCulture)}";
        LoteTotalText = "S/ " + total.ToString("N0", CultureInfo.InvariantCulture);
        LoteMessage = string.Empty;
        LoteMessageIsError = false;
        LoteArchivo = string.Empty;
        LoteArchivoListo = false;
        LoteEsNuevo = true;
        LoteVinculado = false;
        // Every batch field is reset to a new, unlinked batch, so nothing carries over from a
        // batch opened before.
        _loteActual = null;
        CargoOptions.Clear();
        CargoElegido = null;
        CargoNota = "Primero genera el archivo y paga en SOL; luego Solvedex busca el cargo en los movimientos del banco.";
        // The batch number is fetched last, after the rest of the state has been reset.
        LoteNumero = await NextLoteAsync();
    }

    // --- Vincular el cargo de un lote ya generado -------------------------

    [RelayCommand]
    private async Task OpenLotePendienteAsync()
    {
        // Opens only the first batch still waiting for its bank charge. If there is none, the
        // command does nothing.
        if (_lotes.FirstOrDefault(l => l.PorVincular) is { } lote)
            await OpenLoteGuardadoAsync(lote);
    }
}
