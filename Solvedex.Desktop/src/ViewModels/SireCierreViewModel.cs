using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Chequeos del cierre que SIRE no hace (detracciones, Banco de la Nación, estado de
/// los proveedores) cruzando contra FENRINO y las consultas SUNAT que Integraciones ya
/// guarda. No propone ni presenta nada en SUNAT.
/// </summary>
/// <remarks>
/// La consulta de estado en SUNAT descuenta del plan de Integraciones; sus resultados
/// se guardan en Proveedores y se reutilizan: un RUC ya consultado no se
/// vuelve a consultar hasta que el dato supere los treinta días (<see cref="StoredDataMaxDays"/>).
/// </remarks>
public sealed partial class SireCierreViewModel : ObservableObject
{
    /// <summary>A los cuántos días un dato guardado se vuelve a consultar en SUNAT.</summary>
    private const int StoredDataMaxDays = 30;

    /// <summary>Estado de un proveedor sin datos guardados cuya consulta falló.</summary>
    private const string EstadoNoConsultado = "No se pudo consultar";

    /// <summary>
    /// Each command opens its own scope from this factory and disposes the services it resolves
    /// when the command ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Estado consultado en SUNAT por RUC durante la sesión; evita repetir las llamadas.
    /// </summary>
    private static readonly Dictionary<string, (string Estado, string Condicion, DateTime CheckedAt)> RucCache
        = new(StringComparer.Ordinal);

    public SireCierreViewModel(IServiceScopeFactory scopeFactory, string perTributario, string periodDisplay)
    {
        _scopeFactory = scopeFactory;
        PerTributario = perTributario;
        PeriodDisplay = periodDisplay;
    }

    public string PerTributario { get; }

    public string PeriodDisplay { get; }

    public string Title => "Revisar el cierre · " + PeriodDisplay;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _progressMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    // IGV del periodo: se calcula con las propuestas ya descargadas.
    [ObservableProperty]
    private string _igvVentasText = "—";

    [ObservableProperty]
    private string _igvComprasText = "—";

    [ObservableProperty]
    private string _igvResultadoText = "—";

    [ObservableProperty]
    private string _igvResultadoLabel = "Resultado del mes";

    /// <summary>True cuando el resultado del mes es IGV a pagar (no saldo a favor).</summary>
    [ObservableProperty]
    private bool _igvAPagar;

    [ObservableProperty]
    private string _igvNote = string.Empty;

    // Bancarización: deben pagarse con un medio de pago o no dan crédito fiscal.
    public ObservableCollection<SireCierreRow> Bancarizacion { get; } = [];

    [ObservableProperty]
    private string _bancarizacionSummary = string.Empty;

    // Detracciones: las que marca SUNAT, con su constancia.
    public ObservableCollection<SireCierreRow> Detracciones { get; } = [];

    [ObservableProperty]
    private string _detraccionesSummary = string.Empty;

    // Proveedores con RUC del mes y su estado SUNAT (consulta opcional y bajo demanda).
    public ObservableCollection<SireCierreParty> Proveedores { get; } = [];

    [ObservableProperty]
    private string _proveedoresSummary = string.Empty;

    /// <summary>True cuando la consulta RUC de Integraciones está activa.</summary>
    [ObservableProperty]
    private bool _rucLookupEnabled;

    /// <summary>Cuántos proveedores siguen sin estado reciente.</summary>
    public int ProveedoresPendientes => Proveedores.Count(p => p.NeedsLookup);

    /// <summary>
    /// "Consultar SUNAT (N)" con la cantidad en el texto del botón, para que el dueño
    /// sepa cuánto va a consumir del plan de Integraciones antes de confirmar.
    /// </summary>
    public string ConsultarText => Proveedores.Any(p => p.NeedsLookup && p.HasStoredData)
        ? $"Consultar SUNAT ({ProveedoresPendientes} sin dato reciente)"
        : $"Consultar SUNAT ({ProveedoresPendientes} sin dato)";

    [RelayCommand]
    public async Task LoadAsync()
    {
        // IsBusy stays true until the finally block, which also clears the progress text on both
        // success and failure.
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();

            ProgressMessage = "Leyendo las propuestas guardadas…";
            SireDownloadResult ventasResult = await sire.LoadSavedProposalAsync(SireBook.Ventas, PerTributario);
            SireDownloadResult comprasResult = await sire.LoadSavedProposalAsync(SireBook.Compras, PerTributario);
            IReadOnlyList<SireProposalRow> ventas = ventasResult.Rows;
            IReadOnlyList<SireProposalRow> comprasRows = comprasResult.Rows;

            var igv = SireCierreChecks.ResumenIgv(ventas, comprasRows);
            IgvVentasText = igv.TieneVentas ? Money(igv.IgvVentas) : "Sin propuesta";
            IgvComprasText = igv.TieneCompras ? Money(igv.IgvCompras) : "Sin propuesta";
            // Only the size is shown here; the label below carries the sign. For example, -150
            // shows "S/ 150.00" under "Saldo a favor del mes", and 0 shows "Resultado del mes".
            IgvResultadoText = Money(Math.Abs(igv.Resultado));
            IgvAPagar = igv.Resultado > 0;
            IgvResultadoLabel = igv.Resultado > 0
                ? "IGV por pagar del mes"
                : igv.Resultado < 0 ? "Saldo a favor del mes" : "Resultado del mes";
            // The note names whichever book is missing. If both are missing it names ventas.
            IgvNote = igv.TieneVentas && igv.TieneCompras
                ? "Según SUNAT, antes de restar el saldo a favor del mes anterior, percepciones y retenciones. Las boletas de compra no dan crédito fiscal."
                : $"Falta descargar la propuesta de {(!igv.TieneVentas ? "ventas" : "compras")} de {PeriodDisplay}: el resultado no está completo.";

            // The collections are cleared before being rebuilt, so running LoadAsync again does
            // not duplicate rows.
            Bancarizacion.Clear();
            foreach (SireProposalRow r in comprasRows.Where(SireCierreChecks.NeedsBancarizacion)
                         .OrderByDescending(r => Math.Abs(r.Total)))
            {
                Bancarizacion.Add(new SireCierreRow(SireCierreItem.From(r)));
            }

            // Every purchase that needs bancarización gets the same warning; the list is sorted by
            // absolute total, largest first.
            foreach (SireCierreRow row in Bancarizacion)
            {
                row.Resultado = "Debe pagarse con transferencia, depósito o cheque";
                row.Tone = "warn";
            }

            BancarizacionSummary = Bancarizacion.Count == 0
                ? "Ninguna compra llega a S/ 2,000 o US$ 500 este mes."
                : $"{Bancarizacion.Count} compras desde S/ 2,000 o US$ 500: deben pagarse con un medio de pago (transferencia, depósito o cheque) para no perder el crédito fiscal ni el gasto.";

            Detracciones.Clear();
            var marcadas = comprasRows.Where(SireCierreChecks.SujetaDetraccion).ToList();
            foreach (SireProposalRow r in marcadas)
            {
                Detracciones.Add(new SireCierreRow(SireCierreItem.From(r)));
            }

            if (marcadas.Count > 0)
            {
                ProgressMessage = "Cruzando con Detracciones…";

                // Constancia por documento: la de SUNAT y, si no hay, la de FENRINO.
                var constancias = new Dictionary<string, (string Numero, bool UsaSunat)>(StringComparer.Ordinal);
                // If Detracciones cannot be read, the dictionary stays empty and every marked
                // purchase below is shown as having no deposit receipt, not as unknown.
                try
                {
                    ISunatDetraccionesService detraccionesService = scope.ServiceProvider.GetRequiredService<ISunatDetraccionesService>();
                    var comparison = await detraccionesService.CompareAsync(SireBook.Compras, PerTributario);
                    foreach (FenrinoDetraccionDoc row in comparison.Rows)
                    {
                        // The SUNAT receipt wins. The FENRINO one is used only if it has a receipt
                        // and is not made of zeros only, so a value like "000000" counts as no
                        // receipt.
                        string? numero = row.SunatConstancia.Length > 0
                            ? row.SunatConstancia
                            : (row.HasConstancia && row.Constancia.Trim('0').Length > 0 ? row.Constancia : null);
                        if (numero != null)
                        {
                            // When two rows share the same document key, the later row overwrites
                            // the earlier one, and the flag records which source supplied the
                            // number.
                            constancias[SireCierreChecks.DocKey(row.Rut, row.Serie, row.Numero)] =
                                (numero, row.SunatConstancia.Length > 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SIRE cierre: no se pudo cruzar con Detracciones");
                }

                foreach (SireCierreRow row in Detracciones)
                {
                    SireProposalRow r = row.Item.Row;
                    if (constancias.TryGetValue(SireCierreChecks.DocKey(r.NroDocIdentidad, r.Serie, r.Numero), out var c))
                    {
                        row.Resultado = "Constancia " + c.Numero + (c.UsaSunat ? " (SUNAT)" : " (FENRINO)");
                        row.Tone = "ok";
                    }
                    else
                    {
                        row.Resultado = "Sin constancia de depósito: deposita en el Banco de la Nación o regístrala";
                        row.Tone = "danger";
                    }
                }
            }

            // This counts by the "danger" tone set in the loop above, so both must use the same
            // string. When there are no marked purchases the loop is skipped and this gives zero.
            int sinConstancia = Detracciones.Count(d => d.Tone == "danger");
            DetraccionesSummary = Detracciones.Count == 0
                ? "Ninguna compra del mes está marcada como sujeta a detracción en SIRE."
                : $"{Detracciones.Count} compras sujetas a detracción; {sinConstancia} sin constancia. Las constancias salen de FENRINO y de lo bajado en SUNAT → Detracciones.";

            Proveedores.Clear();
            var conocidos = new Dictionary<string, PartyTaxProfileDto>(StringComparer.Ordinal);
            try
            {
                ProgressMessage = "Leyendo el estado guardado de los proveedores…";
                IPartyProfileService parties = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
                foreach (PartyTaxProfileDto profile in await parties.ListProfilesAsync())
                {
                    // Stored profiles are keyed by the trimmed party code so they match the
                    // trimmed RUC used by the groups. A duplicate code keeps the last profile.
                    conocidos[profile.PartyCode.Trim()] = profile;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE cierre: no se pudieron leer los datos tributarios de los proveedores");
            }

            // Only rows with document type "6" and an 11-character trimmed number are kept as
            // suppliers. Rows are grouped by the trimmed RUC, and the name comes from the group's
            // first row.
            foreach (var grupo in comprasRows
                .Where(r => r.TipoDocIdentidad.Trim() == "6" && r.NroDocIdentidad.Trim().Length == 11)
                .GroupBy(r => r.NroDocIdentidad.Trim())
                .OrderBy(g => g.First().RazonSocial, StringComparer.CurrentCulture))
            {
                var party = new SireCierreParty(grupo.Key, grupo.First().RazonSocial.Trim());
                // A supplier with no stored profile and no cached entry keeps its defaults from
                // SireCierreParty.
                ApplyKnown(party, conocidos.TryGetValue(grupo.Key, out PartyTaxProfileDto? known) ? known : null);
                Proveedores.Add(party);
            }

            // Si la consulta RUC está activa en Integraciones.
            RucLookupEnabled = await scope.ServiceProvider.GetRequiredService<IDniLookupService>().IsEnabledAsync();
            UpdateProveedoresSummary();
            StatusMessage = string.Empty;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: error en los cruces de cierre");
            StatusMessage = "No se pudo completar la revisión: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    [RelayCommand]
    private async Task ConsultarProveedoresAsync()
    {
        // The pending list is copied first, so the loop and its "n/N" count keep a fixed size
        // while NeedsLookup changes.
        List<SireCierreParty> pending = Proveedores.Where(p => p.NeedsLookup).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            IDniLookupService lookup = scope.ServiceProvider.GetRequiredService<IDniLookupService>();

            // Si falta el módulo no se guarda nada, pero la consulta y la revisión sirven igual.
            IPartyProfileService? profileService = null;
            // GetRequiredService throws when the service is not registered. Catching here lets the
            // lookups go ahead without saving.
            try
            {
                profileService = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE cierre: sin servicio de datos tributarios; no se guardarán las consultas");
            }

            int done = 0;
            foreach (SireCierreParty party in pending)
            {
                // The counter is incremented before it is shown, so the first message reads 1/N.
                ProgressMessage = $"Consultando en SUNAT {++done}/{pending.Count}…";
                PartyLookupResult result = await lookup.LookupPartyAsync(party.Ruc);

                // The loop breaks before NeedsLookup is cleared, so this RUC and the ones after it
                // stay pending and stay counted in the button text for a later try.
                if (result.RateLimitExceeded)
                {
                    // No tiene sentido seguir: el resto fallaría igual.
                    StatusMessage = result.ErrorMessage ?? "Se agotó el límite de consultas del plan.";
                    break;
                }

                // This is cleared even when the lookup fails, so a failed RUC is not offered again
                // until LoadAsync rebuilds the list. For the same reason the suffix below is
                // appended only once.
                party.NeedsLookup = false;
                if (!result.Succeeded)
                {
                    if (party.HasStoredData)
                    {
                        // The stored value stays on screen; only its origin text records that the
                        // refresh failed.
                        party.Origen += " · no se pudo actualizar";
                    }
                    else
                    {
                        party.Estado = EstadoNoConsultado;
                    }

                    continue;
                }

                string estado = result.Estado ?? "(sin dato)";
                string condicion = result.Condicion ?? "(sin dato)";
                DateTime checkedAt = DateTime.UtcNow;

                // The cache is written before the save is attempted, so a failed save still leaves
                // the result reused by ApplyKnown. The cache is static and outlives this view
                // model.
                RucCache[party.Ruc] = (estado, condicion, checkedAt);
                Apply(party, estado, condicion);
                // The date is shown in local time as dd/MM/yyyy. InvariantCulture keeps the
                // slashes whatever the user's culture is.
                party.Origen = "según consulta del " + checkedAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

                if (profileService is not null)
                {
                    await SaveSunatStatusAsync(profileService, party, result);
                }
            }

            UpdateProveedoresSummary();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE cierre: error al consultar proveedores");
            StatusMessage = "No se pudo consultar: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            ProgressMessage = string.Empty;
        }
    }

    private static async Task SaveSunatStatusAsync(
        IPartyProfileService service, SireCierreParty party, PartyLookupResult result)
    {
        try
        {
            await service.UpdateFromSunatAsync(
                party.Ruc, party.Nombre, result.Estado, result.Condicion,
                result.IsRetentionAgent, result.IsPerceptionAgent);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE cierre: no se pudo guardar el estado SUNAT de {Rut}", party.Ruc);
        }
    }

    /// <summary>
    /// Rellena la fila con lo que ya estaba guardado en Proveedores. Usa lo consultado en
    /// esta sesión cuando no hay estado guardado o cuando es más reciente que él; un estado
    /// guardado sin fecha se toma como escrito a mano, y uno de más de treinta días se
    /// muestra pero se ofrece consultarlo de nuevo en SUNAT.
    /// </summary>
    private static void ApplyKnown(SireCierreParty party, PartyTaxProfileDto? profile)
    {
        bool tieneEstadoGuardado = profile is not null
            && (!string.IsNullOrWhiteSpace(profile.SunatState) || !string.IsNullOrWhiteSpace(profile.SunatCondition));
        DateTime? guardadoEl = tieneEstadoGuardado ? profile!.SunatCheckedAt : null;

        // The session cache wins when nothing is stored, or when the stored date is not newer than
        // the cache. A stored state with no date is treated as typed by hand and always beats the
        // cache.
        if (RucCache.TryGetValue(party.Ruc, out var cached)
            && (!tieneEstadoGuardado || (guardadoEl is { } g && cached.CheckedAt >= g)))
        {
            Apply(party, cached.Estado, cached.Condicion);
            party.Origen = "según consulta del " + cached.CheckedAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            party.HasStoredData = true;
            party.NeedsLookup = !IsFresh(cached.CheckedAt);
            return;
        }

        if (!tieneEstadoGuardado)
        {
            return;
        }

        Apply(party, profile!.SunatState?.Trim() ?? string.Empty, profile.SunatCondition?.Trim() ?? string.Empty);
        party.HasStoredData = true;
        if (guardadoEl is not { } checkedAt)
        {
            // A dated stored state is never marked like this, and a hand-written state is never
            // offered for a new lookup.
            party.Origen = "(escrito a mano)";
            party.NeedsLookup = false;
            return;
        }

        string fecha = checkedAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        if (IsFresh(checkedAt))
        {
            party.Origen = "según consulta del " + fecha;
            party.NeedsLookup = false;
            return;
        }

        // El dato vigente en Clientes y Proveedores es viejo: se muestra igual, pero se
        // ofrece la consulta y, en cuanto se haga, se guarda de vuelta.
        party.Origen = $"consulta del {fecha} (más de {StoredDataMaxDays} días): conviene consultar de nuevo";
        // The stale value stays on screen and counts toward ProveedoresPendientes and the button
        // text.
        party.NeedsLookup = true;
    }

    /// <summary>
    /// The stored time is taken as UTC whatever its Kind. The limit is inclusive: exactly 30.0 days
    /// old is fresh, 30.5 days old is not.
    /// </summary>
    private static bool IsFresh(DateTime checkedAtUtc)
        => (DateTime.UtcNow - DateTime.SpecifyKind(checkedAtUtc, DateTimeKind.Utc)).TotalDays <= StoredDataMaxDays;

    private static void Apply(SireCierreParty party, string estado, string condicion)
    {
        party.Estado = estado;
        party.Condicion = condicion;
        party.IsRisky = SireCierreChecks.IsRiskyTaxpayer(estado, condicion);
    }

    private void UpdateProveedoresSummary()
    {
        int riesgo = Proveedores.Count(p => p.IsRisky);
        int pendientes = ProveedoresPendientes;
        // Only suppliers with data that is both stored and recent are counted here, so a stale
        // entry counts as pending instead.
        int guardados = Proveedores.Count(p => p.HasStoredData && !p.NeedsLookup);
        // Suppliers whose lookup failed and that have no stored data have an unknown state; the
        // lookup marks them with EstadoNoConsultado.
        int sinConsultar = Proveedores.Count(p => p.Estado == EstadoNoConsultado);
        ProveedoresSummary = Proveedores.Count == 0
            ? "No hay proveedores con RUC en las compras del mes."
            : riesgo > 0
                ? $"{riesgo} proveedores no están ACTIVOS o HABIDOS: sus comprobantes pueden no dar crédito fiscal. Revisa antes de declarar."
                : pendientes > 0
                    ? $"{Proveedores.Count} proveedores en el mes; {guardados} con estado guardado en Clientes y Proveedores y {pendientes} sin dato reciente (más de {StoredDataMaxDays} días o sin consultar). La consulta usa el servicio RUC de Integraciones (consume consultas de tu plan) y guarda lo que trae."
                    : sinConsultar > 0
                        ? $"{sinConsultar} proveedores no se pudieron consultar en SUNAT: su estado es desconocido. Revisa antes de declarar."
                        : $"Los {Proveedores.Count} proveedores consultados están ACTIVOS y HABIDOS.";

        // ProveedoresPendientes and ConsultarText are computed properties, so change notification
        // has to be raised by hand after the collection changes.
        OnPropertyChanged(nameof(ProveedoresPendientes));
        OnPropertyChanged(nameof(ConsultarText));
    }

    /// <summary>
    /// With invariant N2, 1234.5 becomes "S/ 1,234.50": a comma for thousands and a point for
    /// decimals.
    /// </summary>
    private static string Money(decimal value)
        => "S/ " + value.ToString("N2", CultureInfo.InvariantCulture);
}
