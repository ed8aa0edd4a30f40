using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

public partial class DetraccionesComprasViewModel : ObservableObject
{
    [RelayCommand]
    private async Task LoadAsync()
    {
        if (SelectedMonth is null)
        {
            return;
        }

        if (_loading)
        {
            // LoadAsync is not re-entered. A request that arrives during a load only sets the
            // flag, and the load that is running repeats itself once at the end with the current
            // filters.
            _reloadPending = true; // el cambio de filtro llegó a media carga: se repite al terminar
            return;
        }

        _loading = true;
        IsBusy = true;
        BusyText = "Leyendo el SIRE, los XML y FENRINO…";
        StatusMessage = string.Empty;
        StatusIsError = false;
        var period = PerTributario;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var detracciones = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();

            _baseFolder = await detracciones.GetBaseFolderAsync();

            // El plan de cuentas del buscador: una sola vez (en el refresco no cambia).
            if (ChartOptions.Count == 0)
            {
                try
                {
                    var cuentas = await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync();
                    ChartOptions = cuentas
                        .Where(c => c.IsActive && c.PermiteMovimientos)
                        .OrderBy(c => c.Code, StringComparer.Ordinal)
                        .Select(c => new CatalogOption($"{c.Code} · {c.Name}", c.Code))
                        .ToList();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Detracciones: no se pudo leer el plan de cuentas para el buscador");
                }
            }

            var proposal = await sire.LoadSavedProposalAsync(SireBook.Compras, period);
            _compras = proposal.Rows.ToList();

            // La propuesta ya trae el bruto detallado (MASTER_CTAS), pero el importe y la tasa
            // exactos y la cuenta Banco de la nación, que da el XML. Una sola lectura para todo el período.
            _xml.Clear();

            // El libro FENRINO lo tenemos descargado, y se lee (muy rápido) siempre:
            // fila a fila sólo cruza los datos cuando hay una propuesta del SIRE del
            // mismo período, y por eso se pierden las fechas y la constancia sin ella.
            var fenrino = await detracciones.CompareAsync(SireBook.Compras, period);

            // La propuesta del SIRE es la base si está; y si falta pero están los XML y FENRINO,
            // esos le hacen de actores y ofrecemos seguir solo con esos (opt-in, como en Ventas).
            var withoutSire = false;
            // The fallback from FENRINO alone applies only to the month actually on screen, and
            // only when the user opts in. A neighbouring month loaded for the annual accumulation
            // keeps an empty list.
            if (!proposal.Succeeded && period == PerTributario && UsarSinPropuesta(period))
            {
                _compras = DetraccionSinPropuesta.FromFenrino(period, fenrino.Rows, proposal.Rows);
                withoutSire = true;
            }

            SinPropuestaSire = withoutSire;
            SinPropuestaWarning = withoutSire
                ? DetraccionSinPropuesta.Advertencia("compras", PeriodDisplay, "SUNAT → SIRE Compras")
                : string.Empty;
            // The option to continue without the proposal is offered only when the proposal failed
            // and the fallback was not taken.
            PuedeVerSinPropuesta = !proposal.Succeeded && !withoutSire;

            if (_compras.Count > 0)
            {
                // Las rutas de los XML salen del cruce de la propuesta con FENRINO.
                var comparison = await sire.CompareWithFenrinoAsync(SireBook.Compras, period, _compras);
                var paths = comparison.Rows
                    .Where(r => r.Sunat is not null)
                    .Select(r => (Row: r.Sunat!, Path: r.XmlPath))
                    .Where(p => !string.IsNullOrEmpty(p.Path))
                    .ToList();

                // The XML files are parsed off the UI thread. ParseXml returns null for a missing
                // or unreadable file, so one bad XML never stops the load.
                var xml = await Task.Run(() => paths
                    .Select(p => (p.Row, Doc: ParseXml(p.Path)))
                    .ToList());

                foreach (var (row, doc) in xml)
                {
                    // If two proposal rows map to the same key, the later parsed document
                    // overwrites the earlier one.
                    _xml[XmlKey(row)] = doc;
                }
            }

            // Lo que ya confirmó SUNAT sin que arrastre un XML (coincidencia por RUC + RUC Cliente).
            _fenrino = BuildFenrinoMap(fenrino.Rows);
            // Deposits from other downloaded periods are added after the current month's map is
            // built, and they go through the same AddToMap used there.
            await AddNeighbourDepositsAsync(detracciones, SireBook.Compras, period, _fenrino);

            if (!fenrino.Succeeded && fenrino.Message.Length > 0)
            {
                StatusMessage = fenrino.Message;
            }

            // Las cuentas Banco de la nación de los proveedores, que van a la cabecera del asiento.
            _cuentas = await LoadCuentasBnAsync(scope.ServiceProvider.GetRequiredService<IPartyBankAccountService>());

            // Los códigos de detracción sin XML, como los dejó escritos el operador; y las
            // cuentas del «Cta» de cada fila Debe: los enlaces que van al libro diario.
            _perfiles = await LoadPerfilesAsync(scope.ServiceProvider);
            // A missing or unreadable JSON leaves an empty dictionary. Keys compare ignoring case,
            // matching the Clave lookups.
            _codigos = new Dictionary<string, string>(
                await ReadJsonAsync<Dictionary<string, string>>(CodigosPath(period)) ?? [],
                StringComparer.OrdinalIgnoreCase);
            _cuentasAsiento = new Dictionary<string, string>(
                await ReadJsonAsync<Dictionary<string, string>>(
                    Path.Combine(_baseFolder, period, CuentasAsientoFile)) ?? [],
                StringComparer.OrdinalIgnoreCase);

            _lotes = await LoadLotesAsync(period);

            // Un mes visitado de refilón (el acumulado 12+11 del anual) no toca la tabla.
            if (period == PerTributario)
            {
                Rebuild(fenrino.SunatLoaded);
            }

            if (SinPropuestaSire)
            {
                EmptyTitle = $"Ninguna compra de FENRINO de {PeriodDisplay} aparece sujeta a detracción";
                EmptyHint = "Sin la propuesta SIRE solo cuentan las que tienen XML con detracción o constancia. Baja la propuesta en SUNAT → SIRE Compras.";
            }
            else if (_compras.Count == 0)
            {
                EmptyTitle = $"No está la propuesta de compras del SIRE de {PeriodDisplay}";
                EmptyHint = "Bájala en SUNAT → SIRE (Compras) y vuelve aquí: de ahí salen las compras sujetas a detracción.";
            }
            else
            {
                EmptyTitle = $"Ninguna compra de {PeriodDisplay} está sujeta a detracción";
                EmptyHint = "Según el SIRE y los XML importados. Si falta alguna, importa sus XML en SUNAT → SIRE.";
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Detracciones de compras: error al cargar {Periodo}", period);
            StatusMessage = $"No se pudo cargar: {ex.Message}";
            StatusIsError = true;
        }
        finally
        {
            IsBusy = false;
            _loading = false;
        }

        // Un cambio del selector durante la carga vuelve a leer lo último (no descarta).
        if (_reloadPending)
        {
            _reloadPending = false;
            await LoadAsync();
        }
    }

    private static string XmlKey(SireProposalRow r) =>
        DetraccionCompraBuilder.DocKey(r.NroDocIdentidad.Trim(), r.Serie, r.Numero);

    private async Task ReloadAsync()
    {
        // Un cambio de período durante la carga (empieza con la restauración del último mes) se relee para no dejar la vista de uno distinto al elegido.
        while (_loading)
        {
            await Task.Delay(100);
        }
        await LoadAsync();
    }

    private static CpeDocument? ParseXml(string path)
    {
        try
        {
            return File.Exists(path) ? CpeDocumentReader.ParseDocumentFile(path) : null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Detracciones: no se pudo leer el XML {Path}", path);
            return null;
        }
    }

    private static async Task AddNeighbourDepositsAsync(
        ISunatDetraccionesService service, SireBook book, string period,
        Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> map)
    {
        foreach (var other in await DetraccionAnual.OtherDownloadedPeriodsAsync(service, period))
        {
            // A failure reading one period is logged and skipped, and the remaining periods are
            // still read.
            try
            {
                foreach (var row in await service.ReadSunatDepositsAsync(book, other))
                {
                    // Only deposits known to SUNAT alone, whose side is known and which carry a
                    // constancia, are of use here. Any other row is skipped.
                    if (!row.OnlyInSunat || !row.SunatLadoConocido || row.SunatConstancia.Length == 0)
                    {
                        continue;
                    }

                    var doc = new DetraccionCompraBuilder.FenrinoDoc(
                        string.Empty, string.Empty, string.Empty, string.Empty, null,
                        row.SunatConstancia, row.SunatFechaPago, string.Empty, string.Empty, string.Empty,
                        row.SunatMonto, row.RazonSocial);

                    // El documento con RUC propio y, sin él, con el RUC que el libro dio al otro lado.
                    if (row.Rut.Length > 0)
                    {
                        DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(row.Rut, row.Serie, row.Numero), doc);
                    }

                    // Sin RUC en el libro, el serie-número: por si el documento llegó sin RUC cliente,
                    // pero sólo del mes de al lado —si no, el XML de otro informante lo confirmaría—.
                    if (row.Rut.Length == 0 || DetraccionAnual.MonthDistance(period, other) <= 1)
                    {
                        DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(string.Empty, row.Serie, row.Numero), doc);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Detracciones: no se pudieron leer los depósitos de SUNAT de {Period}", other);
            }
        }
    }

    private static Dictionary<string, DetraccionCompraBuilder.FenrinoDoc> BuildFenrinoMap(IEnumerable<FenrinoDetraccionDoc> rows)
    {
        var map = new Dictionary<string, DetraccionCompraBuilder.FenrinoDoc>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in rows)
        {
            var doc = r.OnlyInSunat
                ? new DetraccionCompraBuilder.FenrinoDoc(
                    string.Empty, string.Empty, string.Empty, string.Empty, null,
                    r.SunatConstancia, r.SunatFechaPago, string.Empty, string.Empty, string.Empty, r.SunatMonto, r.RazonSocial)
                : new DetraccionCompraBuilder.FenrinoDoc(
                    r.Mesv, r.Origen, r.Voucher, r.Constancia, r.FechaConstancia,
                    r.SunatConstancia, r.SunatFechaPago, r.Rut, r.TipoDoc, r.NumeroRaw);

            // Con el RUC del informante, y en la clave vacía los «solo en SUNAT», que se
            // buscan sólo por serie-número —sin cliente— y también en los XML agenos.
            if (!r.OnlyInSunat || r.SunatLadoConocido)
            {
                if (!r.OnlyInSunat || r.Rut.Trim().Length > 0)
                {
                    DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(r.Rut, r.Serie, r.Numero), doc);
                }

                if (r.OnlyInSunat)
                {
                    DetraccionCompraBuilder.AddToMap(map, DetraccionCompraBuilder.DocKey(string.Empty, r.Serie, r.Numero), doc);
                }
            }
        }

        return map;
    }

    private static async Task<Dictionary<string, string>> LoadCuentasBnAsync(IPartyBankAccountService service)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var acc in await service.ListAsync())
        {
            if (!IsCuentaBn(acc))
            {
                continue;
            }

            var ruc = acc.PartyCode.Trim();
            // The first Banco de la Nación account listed for a RUC wins, and later ones are
            // ignored. Blank party codes are dropped.
            if (ruc.Length > 0 && !result.ContainsKey(ruc))
            {
                result[ruc] = acc.AccountNumber.Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Los datos tributarios de los proveedores, por código. Si la lista no se puede
    /// cargar —pasa en una máquina sin la nueva tabla, o sin base cargada—, la pantalla
    /// sigue funcionando: simplemente no trae códigos ni cuentas de los perfiles.
    /// </summary>
    private static async Task<Dictionary<string, PartyTaxProfileDto>> LoadPerfilesAsync(IServiceProvider services)
    {
        var result = new Dictionary<string, PartyTaxProfileDto>(StringComparer.Ordinal);
        try
        {
            foreach (var profile in await services.GetRequiredService<IPartyProfileService>().ListProfilesAsync())
            {
                var ruc = profile.PartyCode.Trim();
                if (ruc.Length > 0)
                {
                    result.TryAdd(ruc, profile);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Detracciones: no se pudieron leer los datos tributarios de los proveedores");
        }

        return result;
    }

    /// <summary>El código de detracción —y la tasa— de los datos tributarios del proveedor, si marca «sujeto a detracción».</summary>
    private (string Codigo, decimal? Tasa)? CodigoDelPerfil(string ruc)
    {
        // A code is returned only when the profile exists, is marked subject to detracción and has
        // a non-blank code. The rate may still be null.
        if (!_perfiles.TryGetValue(ruc, out var perfil) || !perfil.IsDetraccionSubject
            || string.IsNullOrWhiteSpace(perfil.DetraccionCode))
        {
            return null;
        }

        return (perfil.DetraccionCode.Trim(), perfil.DetraccionPercent);
    }

    /// <summary>
    /// La cuenta Banco de la nación del proveedor: la de sus cuentas bancarias y, si no
    /// tiene, la de sus datos tributarios.
    /// </summary>
    private string? CuentaBnDe(string ruc)
    {
        if (_cuentas.TryGetValue(ruc, out var cuenta))
        {
            return cuenta;
        }

        // The account from the bank accounts takes precedence. The tax-profile account is used
        // only when the supplier has none, and only if it is not blank.
        return _perfiles.TryGetValue(ruc, out var perfil) && !string.IsNullOrWhiteSpace(perfil.DetraccionAccountNumber)
            ? perfil.DetraccionAccountNumber.Trim()
            : null;
    }

    /// <summary>Clave para comparar nombres de banco o tipos de cuenta: mayúsculas, sin tildes ni separadores.</summary>
    private static string ClaveLista(string? value) => DetraccionComparer.NormalizeName(value ?? string.Empty);

    public static bool IsCuentaBn(PartyBankAccountDto account)
    {
        var bank = ClaveLista(account.BankName);
        // The bank match is made on the normalized key from ClaveLista. Either a bank name
        // containing NACION (not as part of INTERNACIONAL) or exactly BN, or an account type
        // containing DETRAC, counts as a detracción account.
        return (bank.Contains("NACION", StringComparison.Ordinal) && !bank.Contains("INTERNACIONAL", StringComparison.Ordinal))
            || bank == "BN"
            || ClaveLista(account.AccountType).Contains("DETRAC", StringComparison.Ordinal);
    }

    private void Rebuild(bool? sunatLoaded = null)
    {
        // When no value is passed, the last known SUNAT state is kept, so rebuilds triggered from
        // edits do not reset the steps.
        _sunatLoaded = sunatLoaded ?? _sunatLoaded;

        // Lo «Envía a libro diario» de los lotes guardados, para no ofrecer de nuevo lo ya pasado.
        var yaEnviadas = _lotes
            .SelectMany(l => l.Items.Select(i => (Clave: i.Clave, l.Lote)))
            .GroupBy(x => x.Clave, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Lote, StringComparer.OrdinalIgnoreCase);

        var items = DetraccionCompraBuilder.Build(
            PerTributario,
            _compras,
            r => _xml.TryGetValue(XmlKey(r), out var doc) ? doc : null,
            _fenrino,
            CuentaBnDe,
            DateTime.Today,
            _codigos,
            CodigoDelPerfil);

        // Refresca las filas que siguen y conserva la marca de selección; quita las que ya no vienen.
        var actuales = _rows.GroupBy(r => r.Item.Clave, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The checkmarks are copied before _rows.Clear(), because the reused row objects have
        // IsSelected overwritten during the loop below.
        var conservadas = actuales.ToDictionary(kv => kv.Key, kv => kv.Value.IsSelected, StringComparer.OrdinalIgnoreCase);
        var reused = new HashSet<DetraccionCompraRow>();

        _rows.Clear();
        foreach (var item in items)
        {
            // Reuses an existing row object at most once: if two built items share a Clave, only
            // the first keeps the old row and its handlers, and any later one gets a fresh row.
            // Otherwise one row instance would appear twice in the collection.
            var reusable = actuales.TryGetValue(item.Clave, out var prev) && reused.Add(prev);
            DetraccionCompraRow row;
            if (reusable)
            {
                row = prev!;
                row.Update(item);
            }
            else
            {
                row = new DetraccionCompraRow(
                    item,
                    r => _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => OnCodigoChangedAsync(r), DispatcherPriority.Background),
                    r => _pendingSave = OnCuentaChangedLaterAsync(r));
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(DetraccionCompraRow.IsSelected))
                    {
                        UpdateSelection();
                    }
                };
            }

            // The second argument is true only for a freshly created row. A reused row has already
            // received its stored ledger account once.
            ApplyCuentaAsiento(row, !reusable);
            // Marks the row with the last lote that sent its Clave to the journal, and with an
            // empty string when no saved lote holds it. This runs on every rebuild, so the mark
            // follows the current saved lotes.
            row.EnLote = yaEnviadas.TryGetValue(item.Clave, out var l) ? l : string.Empty;

            // Selection rule: an item not seen in the previous build starts selected, and an item
            // that was already shown keeps the check the user left on it.
            row.IsSelected = !conservadas.TryGetValue(item.Clave, out var chosen) || chosen;

            _rows.Add(row);
        }

        HasRows = _rows.Count > 0;
        // The chip counts are recomputed over all rows before ApplyFilter narrows what is shown.
        foreach (var chip in Chips)
        {
            chip.Count = _rows.Count(chip.Matches);
        }

        UpdateSteps(_sunatLoaded);
        UpdateSelection();
        ApplyFilter();
    }

}
