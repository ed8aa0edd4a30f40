/*
 * Backs a dialog where a sales or purchase voucher is typed in by hand, or an existing manual one
 * is corrected. The constructor turns PerTributario into the period's first and last day, sets
 * defaults, and in edit mode fills the fields from the existing row. Amounts are kept as text and
 * read through Amount, which returns -1 for unreadable text; the displayed sum, UsarSuma and
 * Validate add the same five amounts. SaveAsync validates, builds a SireProposalRow, saves it and
 * then the cost-center glosa, and raises CloseRequested(true). Every async command opens its own
 * short-lived DI scope and holds IsBusy while it runs.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Agregar (o corregir) una venta o una compra ANOTÁNDOLA A MANO, sin XML. El
/// RUC/DNI se puede consultar y los importes se validan contra el total escrito.
///
/// El comprobante se arma como una venta o compra REAL (<see cref="SireProposalRow"/>)
/// y se guarda en el periodo con
/// <see cref="ISunatSireService.SaveManualRowAsync"/>.
/// </summary>
public sealed partial class SireManualViewModel : ObservableObject
{
    /// <summary>
    /// Each command creates a scope from this factory and disposes it when the command ends, so no
    /// service instance lives between clicks.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Non-null means edit mode; BuildRow copies its ManualId into the new row, so a correction
    /// carries the same identifier.
    /// </summary>
    private readonly SireProposalRow? _existing;
    /// <summary>
    /// Supplies the previously chosen cost center, budget and glosa text, which SaveAsync keeps or
    /// clears when it writes the glosa entry.
    /// </summary>
    private readonly SireComparisonRow? _existingRow;

    /// <summary>
    /// The first entry ("01") is the default type; LoadFrom maps an unknown code to "00", and
    /// RefTipoOptions keeps only "01", "03" and "12".
    /// </summary>
    public IReadOnlyList<SireCodeOption> TipoOptions { get; } =
    [
        new("01", "Factura"), new("03", "Boleta de venta"),
        new("07", "Nota de crédito"), new("08", "Nota de débito"),
        new("02", "Recibo por honorarios"),
        new("12", "Ticket o cinta de máquina registradora"),
        new("14", "Recibo de servicios públicos (luz, agua, teléfono)"),
        new("10", "Recibo por arrendamiento"),
        new("50", "Declaración Única de Aduanas (DUA)"),
        new("91", "Comprobante de no domiciliado"),
        new("00", "Otros (documentos sustentatorios)"),
    ];

    /// <summary>
    /// The first entry ("6") is the default and the LoadFrom fallback. Validate checks the length
    /// for "6" and "1", and only "0" may have an empty number.
    /// </summary>
    public IReadOnlyList<SireCodeOption> TipoDocOptions { get; } =
    [
        new("6", "RUC"), new("1", "DNI"), new("4", "Carnet de extranjería"),
        new("7", "Pasaporte"), new("0", "Sin documento / no domiciliado"),
    ];

    public IReadOnlyList<string> MonedaOptions { get; } = ["PEN", "USD"];

    /// <summary>Centros de costo del catálogo, para anotarlo a mano por fila.</summary>
    public IReadOnlyList<CatalogOption> CostCenterOptions { get; }

    /// <summary>Partidas de presupuesto del catálogo; puede estar vacía, y el campo
    /// es opcional.</summary>
    public IReadOnlyList<CatalogOption> PresupuestoOptions { get; }

    /// <summary>Si el catálogo tiene partidas: para ocultar el campo cuando no.</summary>
    public bool HasPresupuesto => PresupuestoOptions.Count > 0;

    public SireBook Book { get; }
    /// <summary>
    /// The first four characters are read as the year and the rest as the month; the constructor
    /// throws if they are not digits or the month is out of range.
    /// </summary>
    public string PerTributario { get; }
    public string PeriodDisplay { get; }
    /// <summary>
    /// PeriodStart and PeriodEnd bound the allowed emission dates in Validate and choose the
    /// default emission date.
    /// </summary>
    public DateTime PeriodStart { get; }
    public DateTime PeriodEnd { get; }

    public bool IsVentas => Book == SireBook.Ventas;
    public bool IsCompras => !IsVentas;
    public bool IsEdit => _existing is not null;
    public string Title => $"{(IsEdit ? "Editar" : "Agregar")} {(IsVentas ? "venta" : "compra")} a mano · {PeriodDisplay}";
    public string ContraparteLabel => IsVentas ? "Cliente" : "Proveedor";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNota))]
    private SireCodeOption _tipo;

    [ObservableProperty]
    private SireCodeOption _tipoDoc;

    [ObservableProperty]
    private string _nroDoc = string.Empty;

    [ObservableProperty]
    private string _razonSocial = string.Empty;

    [ObservableProperty]
    private DateTime? _fechaEmision;

    [ObservableProperty]
    private DateTime? _fechaVencimiento;

    [ObservableProperty]
    private string _serie = string.Empty;

    [ObservableProperty]
    private string _numero = string.Empty;

    /// <summary>
    /// IsDolares compares against "USD", so changing the currency also changes whether an exchange
    /// rate is required.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDolares))]
    private string _moneda;

    [ObservableProperty]
    private string _tipoCambio = string.Empty;

    // Los importes se escriben en la moneda del comprobante.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCalculadoText))]
    private string _baseGravada = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCalculadoText))]
    private string _igv = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCalculadoText))]
    private string _noGravado = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCalculadoText))]
    private string _otrosTributos = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalCalculadoText))]
    private string _icbper = string.Empty;

    /// <summary>
    /// Total is not linked to the displayed sum: it is typed or filled by UsarSuma, and Validate
    /// compares the two.
    /// </summary>
    [ObservableProperty]
    private string _total = string.Empty;

    /// <summary>En compras: si lleva detracción.</summary>
    [ObservableProperty]
    private bool _detraccion;

    /// <summary>
    /// The four reference fields are copied into the row only when IsNota is true.
    /// </summary>
    [ObservableProperty]
    private DateTime? _refFecha;

    [ObservableProperty]
    private SireCodeOption? _refTipo;

    [ObservableProperty]
    private string _refSerie = string.Empty;

    [ObservableProperty]
    private string _refNumero = string.Empty;

    /// <summary>
    /// Written by SaveAsync and TraerTipoCambioAsync; the next SaveAsync replaces whatever message
    /// is here.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _lookupMessage = string.Empty;

    /// <summary>
    /// Set to true for the length of each async command and cleared in its finally block, also on
    /// early return or error.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Centro de costo y presupuesto elegidos; se guardan en el archivo de
    /// glosas (<see cref="ISunatSireService.SaveGlosasAsync"/>) al guardar el
    /// comprobante.</summary>
    [ObservableProperty] private string _centroCosto = string.Empty;
    [ObservableProperty] private string _presupuesto = string.Empty;

    /// <summary>Lo cierra quien abrió el diálogo: <c>true</c> con el comprobante
    /// guardado, <c>false</c> si se canceló.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>
    /// "07" is a credit note and "08" a debit note; the reference fields apply to both.
    /// </summary>
    public bool IsNota => Tipo.Code is "07" or "08";
    public bool IsDolares => Moneda == "USD";

    /// <summary>En una nota de crédito o débito, el comprobante que modifica.</summary>
    public IReadOnlyList<SireCodeOption> RefTipoOptions =>
        TipoOptions.Where(t => t.Code is "01" or "03" or "12").ToList();

    /// <summary>Suma de los importes, tal como quedaría el total.</summary>
    public string TotalCalculadoText
    {
        get
        {
            // An unreadable field adds -1, so "100" and "abc" show "Suma: 99.00" until the text is
            // corrected.
            decimal suma = Amount(BaseGravada) + Amount(Igv) + Amount(NoGravado)
                + Amount(OtrosTributos) + Amount(Icbper);
            return "Suma: " + suma.ToString("N2", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Strips spaces, "S/" and "$". Example: "S/ 1,234.50" has both separators, so the comma goes
    /// and the result is 1234.50; "12,5" has only a comma, which becomes the decimal point, giving
    /// 12.5. Empty text gives 0.
    /// </summary>
    public static decimal Amount(string? text)
    {
        string s = (text ?? string.Empty).Trim().Replace(" ", string.Empty)
            .Replace("S/", string.Empty).Replace("$", string.Empty);
        if (s.Length == 0) return 0;

        // Con coma y punto, la coma es de miles; si solo hay coma, es el decimal.
        if (s.Contains(',') && s.Contains('.')) s = s.Replace(",", string.Empty);
        else s = s.Replace(',', '.');

        // The absolute value is returned so that no parsed amount falls below zero; that leaves -1
        // free to mean "not a number", which callers test with < 0.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? Math.Abs(v)
            : -1m;
    }

    public SireManualViewModel(IServiceScopeFactory scopeFactory, SireBook book,
        string perTributario, string periodDisplay, SireProposalRow? existing = null,
        IReadOnlyList<CatalogOption>? costCenterOptions = null,
        IReadOnlyList<CatalogOption>? presupuestoOptions = null,
        SireComparisonRow? existingRow = null)
    {
        _scopeFactory = scopeFactory;
        Book = book;
        PerTributario = perTributario;
        PeriodDisplay = periodDisplay;
        _existing = existing;
        // Missing catalogs become empty lists; with an empty catalog Validate accepts any typed
        // code.
        CostCenterOptions = costCenterOptions ?? Array.Empty<CatalogOption>();
        PresupuestoOptions = presupuestoOptions ?? Array.Empty<CatalogOption>();

        _existingRow = existingRow;
        // The backing fields are set directly, so no change notification is raised while the
        // object is being built.
        _centroCosto = existingRow?.CentroCostoElegido ?? string.Empty;
        _presupuesto = existingRow?.PresupuestoElegido ?? string.Empty;

        int y = int.Parse(perTributario[..4], CultureInfo.InvariantCulture);
        int m = int.Parse(perTributario[4..], CultureInfo.InvariantCulture);
        PeriodStart = new DateTime(y, m, 1);
        // Going one month forward and one day back gives the last day of the month. For month 4,
        // the start is day 1 and the end is day 30.
        PeriodEnd = PeriodStart.AddMonths(1).AddDays(-1);

        _tipo = TipoOptions[0];
        _tipoDoc = TipoDocOptions[0];
        _moneda = "PEN";
        // Today is used when it lies inside the period; otherwise the period's last day is used,
        // so a past period opens on its final day.
        _fechaEmision = DateTime.Today > PeriodEnd || DateTime.Today < PeriodStart
            ? PeriodEnd : DateTime.Today;

        // Runs after the defaults and overwrites them with the stored values.
        if (existing is not null) LoadFrom(existing);
    }

    /// <summary>
    /// Zero is shown as an empty field; the absolute value undoes the negative sign that BuildRow
    /// gives credit notes.
    /// </summary>
    private static string Text(decimal value) =>
        value == 0 ? string.Empty : Math.Abs(value).ToString("0.00", CultureInfo.InvariantCulture);

    private void LoadFrom(SireProposalRow r)
    {
        Tipo = TipoOptions.FirstOrDefault(t => t.Code == r.TipoCp) ?? TipoOptions.First(t => t.Code == "00");
        TipoDoc = TipoDocOptions.FirstOrDefault(t => t.Code == r.TipoDocIdentidad) ?? TipoDocOptions[0];
        NroDoc = r.NroDocIdentidad;
        RazonSocial = r.RazonSocial;
        FechaEmision = r.FechaEmision;
        FechaVencimiento = r.FechaVencimiento;
        Serie = r.Serie;
        Numero = r.Numero;
        Moneda = r.Moneda.Length > 0 ? r.Moneda : "PEN";
        // A missing rate, or a rate of exactly 1 (what BuildRow stores for PEN), is shown as an
        // empty field.
        TipoCambio = r.TipoCambio is { } tc and not 1m
            ? tc.ToString("0.000", CultureInfo.InvariantCulture) : string.Empty;

        BaseGravada = Text(r.BaseImponible);
        Igv = Text(r.Igv);
        // In sales, exonerated and unaffected amounts are merged into one field; BuildRow writes
        // the field back only to Inafecto.
        NoGravado = Text(IsVentas ? r.Exonerado + r.Inafecto : r.NoGravado);
        OtrosTributos = Text(r.OtrosTributos);
        Icbper = Text(r.Icbper);
        Total = Text(r.Total);
        Detraccion = SireComparer.IsYes(r.Detraccion);
        RefFecha = r.RefFecha;
        // An unknown code leaves RefTipo null; BuildRow then stores "01".
        RefTipo = TipoOptions.FirstOrDefault(t => t.Code == r.RefTipo);
        RefSerie = r.RefSerie;
        RefNumero = r.RefNumero;
    }

    [RelayCommand]
    private void CalcularIgv()
    {
        // A base that is empty (0) or unreadable (-1) leaves Igv unchanged. Otherwise IGV is 18%
        // rounded away from zero: a base of 100.25 gives 18.045, which is written as 18.05.
        decimal b = Amount(BaseGravada);
        if (b <= 0) return;
        Igv = (Math.Round(b * 0.18m, 2, MidpointRounding.AwayFromZero))
            .ToString("0.00", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void UsarSuma()
    {
        // Unreadable fields add -1 here as well; Validate rejects them before saving.
        decimal suma = Amount(BaseGravada) + Amount(Igv) + Amount(NoGravado)
            + Amount(OtrosTributos) + Amount(Icbper);
        Total = suma.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Consulta la razón social del RUC o del DNI escrito y fija el tipo de
    /// documento que le corresponde.
    /// </summary>
    [RelayCommand]
    private async Task BuscarAsync()
    {
        LookupMessage = string.Empty;
        string doc = NroDoc.Trim();
        // && binds tighter than ||, so this rejects any length other than 11 or 8, and any
        // non-digit.
        if (doc.Length != 11 && doc.Length != 8 || !doc.All(char.IsDigit))
        {
            LookupMessage = "Escribe un RUC (11 dígitos) o un DNI (8).";
            return;
        }

        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lookup = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
            // When lookup is switched off, the method returns with a message; the finally block
            // still clears IsBusy.
            if (!await lookup.IsEnabledAsync())
            {
                LookupMessage = "La consulta de RUC/DNI no está configurada "
                    + "(Utilitarios → Integraciones). Escribe la razón social.";
                return;
            }

            // Eleven digits are looked up as a RUC and eight as a DNI.
            var result = doc.Length == 11
                ? await lookup.ResolveRucAsync(doc)
                : await lookup.ResolveAsync(doc);
            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.FullName))
            {
                RazonSocial = result.FullName.Trim();
                // The document type is set to match the lookup, so Validate's length check agrees
                // with the number.
                TipoDoc = TipoDocOptions.First(t => t.Code == (doc.Length == 11 ? "6" : "1"));
            }
            else
            {
                // On failure RazonSocial is left as typed, and only the message changes.
                LookupMessage = result.ErrorMessage ?? "No se encontró. Escribe la razón social.";
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with the number, shown to the user and not rethrown.
            Log.Warning(ex, "SIRE: no se pudo consultar el documento {Doc}", doc);
            LookupMessage = "No se pudo consultar: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>El tipo de cambio SUNAT (venta) de la fecha de emisión.</summary>
    [RelayCommand]
    private async Task TraerTipoCambioAsync()
    {
        // Without an emission date the command does nothing and shows no message.
        if (FechaEmision is not { } fecha) return;
        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var lookup = scope.ServiceProvider.GetRequiredService<IDniLookupService>();
            SunatExchangeRateResult rate = await lookup.GetSunatExchangeRateAsync(fecha);
            if (rate.Found)
            {
                // Relies on Found meaning Sell has a value; three decimals match the format used
                // by LoadFrom.
                TipoCambio = rate.Sell!.Value.ToString("0.000", CultureInfo.InvariantCulture);
            }
            else
            {
                // The failure goes to ErrorMessage, not LookupMessage, so it appears where save
                // errors appear.
                ErrorMessage = rate.Error
                    ?? "No se encontró el tipo de cambio de esa fecha. Escríbelo.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo traer el tipo de cambio");
            ErrorMessage = "No se pudo traer el tipo de cambio: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns the first failing rule as a user message, or null. Checks run in this order:
    /// counterparty, date, series and number, exchange rate, number format, totals, note reference,
    /// catalogs.
    /// </summary>
    private string? Validate()
    {
        string doc = NroDoc.Trim();
        if (TipoDoc.Code == "6" && (doc.Length != 11 || !doc.All(char.IsDigit)))
            return "El RUC debe tener 11 dígitos.";
        if (TipoDoc.Code == "1" && (doc.Length != 8 || !doc.All(char.IsDigit)))
            return "El DNI debe tener 8 dígitos.";
        // For the other types only a non-empty number is required; type "0" may be left empty.
        if (TipoDoc.Code != "0" && doc.Length == 0)
            return "Falta el documento del " + ContraparteLabel.ToLowerInvariant() + ".";
        if (RazonSocial.Trim().Length == 0)
            return "Falta la razón social del " + ContraparteLabel.ToLowerInvariant() + ".";

        if (FechaEmision is not { } fecha) return "Falta la fecha de emisión.";
        // Both books reject dates after the period; earlier dates depend on the book.
        if (fecha.Date > PeriodEnd)
            return "La fecha de emisión es posterior a " + PeriodDisplay
                + ": agrégalo en su periodo.";
        // Una venta se anota en el mes en que se emite.
        if (IsVentas && fecha.Date < PeriodStart)
            return "Una venta va en el mes en que se emitió: la fecha debe ser de "
                + PeriodDisplay + ".";
        // Una compra se puede anotar hasta 12 meses después.
        if (IsCompras && fecha.Date < PeriodStart.AddMonths(-12))
            return "La compra tiene más de 12 meses: ya no se puede anotar en este periodo.";

        // Series may be blank only for types "00", "91" and "50".
        if (Serie.Trim().Length == 0 && Tipo.Code is not ("00" or "91" or "50"))
            return "Falta la serie.";
        if (Serie.Trim().Length > 20) return "La serie es muy larga (máx. 20).";
        string numero = Numero.Trim();
        if (numero.Length == 0) return "Falta el número.";
        if (numero.Length > 20) return "El número es muy largo (máx. 20).";

        // An unreadable rate gives -1, so this check also catches it before the number loop below.
        if (IsDolares && Amount(TipoCambio) <= 0) return "Falta el tipo de cambio (es en dólares).";

        // Any unreadable field stops validation here, so the sums further down never include a -1.
        foreach ((string name, string value) in new[]
        {
            ("base gravada", BaseGravada), ("IGV", Igv), ("no gravado", NoGravado),
            ("otros tributos", OtrosTributos), ("ICBPER", Icbper), ("total", Total),
            ("tipo de cambio", IsDolares ? TipoCambio : string.Empty),
        })
        {
            if (Amount(value) < 0) return "El importe de " + name + " no es un número.";
        }

        decimal suma = Amount(BaseGravada) + Amount(Igv) + Amount(NoGravado)
            + Amount(OtrosTributos) + Amount(Icbper);
        if (suma <= 0) return "Escribe los importes del comprobante.";
        // IGV needs a taxable base; an amount with no base is rejected even when the total
        // matches.
        if (Amount(Igv) > 0 && Amount(BaseGravada) == 0)
            return "Hay IGV sin base gravada.";

        decimal total = Amount(Total);
        if (total == 0) return "Escribe el total del comprobante (o pulsa «Usar la suma»).";
        // Allows half a cent of difference: with a sum of 118.00, a total of 118.004 passes and
        // 118.01 fails.
        if (Math.Abs(total - suma) > 0.005m)
            return $"El total ({total.ToString("N2", CultureInfo.InvariantCulture)}) no cuadra con la suma de los importes ({suma.ToString("N2", CultureInfo.InvariantCulture)}).";

        // Only the referenced number is required; the reference series, date and type may stay
        // empty.
        if (IsNota && RefNumero.Trim().Length == 0)
            return "Una nota de crédito o débito necesita el comprobante que modifica.";

        // Un centro de costo/presupuesto escrito debe existir en el catálogo.
        if (CentroCosto.Trim().Length > 0 && CostCenterOptions.Count > 0
            && !CostCenterOptions.Any(o => o.Code == CentroCosto.Trim()))
            return "El centro de costo " + CentroCosto.Trim() + " no está en FENRINO.";
        // As with cost centers, an empty budget catalog accepts any typed code.
        if (Presupuesto.Trim().Length > 0 && PresupuestoOptions.Count > 0
            && !PresupuestoOptions.Any(o => o.Code == Presupuesto.Trim()))
            return "La partida de presupuesto " + Presupuesto.Trim() + " no está en FENRINO.";

        return null;
    }

    /// <summary>El comprobante armado como una venta o compra real.</summary>
    private SireProposalRow BuildRow()
    {
        // Una nota de crédito resta.
        decimal sign = Tipo.Code == "07" ? -1 : 1;
        // For a credit note with base 100, IGV 18 and total 118, the row stores -100, -18 and
        // -118; the exchange rate is not signed.
        decimal b = Amount(BaseGravada) * sign;
        decimal igv = Amount(Igv) * sign;
        decimal noGravado = Amount(NoGravado) * sign;

        // A new entry gets an empty ManualId; FechaEmision is non-null because Validate ran first.
        var row = new SireProposalRow
        {
            Manual = true,
            ManualId = _existing?.ManualId ?? string.Empty,
            Periodo = PerTributario,
            FechaEmision = FechaEmision!.Value.Date,
            FechaVencimiento = FechaVencimiento?.Date,
            TipoCp = Tipo.Code,
            Serie = Serie.Trim().ToUpperInvariant(),
            Numero = Numero.Trim(),
            TipoDocIdentidad = TipoDoc.Code,
            NroDocIdentidad = NroDoc.Trim(),
            RazonSocial = RazonSocial.Trim().ToUpperInvariant(),
            BaseImponible = b,
            Igv = igv,
            OtrosTributos = Amount(OtrosTributos) * sign,
            Icbper = Amount(Icbper) * sign,
            Total = Amount(Total) * sign,
            Moneda = Moneda,
            TipoCambio = IsDolares ? Amount(TipoCambio) : 1m,
            // En compras, la detracción se marca con «1».
            Detraccion = IsCompras && Detraccion ? "1" : string.Empty,
            RawLine = "Agregado a mano en Solvedex",
        };

        // Sales store the merged non-taxed amount only as Inafecto; Exonerado is left unset.
        if (IsVentas) row.Inafecto = noGravado;
        else
        {
            // En compras, la base y el IGV van también en las columnas DG.
            row.NoGravado = noGravado;
            row.BaseDg = b;
            row.IgvDg = igv;
        }

        // For other types, the reference fields of the row are not set.
        if (IsNota)
        {
            row.RefFecha = RefFecha?.Date;
            row.RefTipo = RefTipo?.Code ?? "01";
            row.RefSerie = RefSerie.Trim().ToUpperInvariant();
            row.RefNumero = RefNumero.Trim();
        }

        return row;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation runs before any scope is created, so invalid input never reaches the service.
        ErrorMessage = Validate() ?? string.Empty;
        if (ErrorMessage.Length > 0) return;

        IsBusy = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            var row = BuildRow();
            // The row is saved before the glosa; if this throws, no glosa is written and the
            // dialog stays open with the message.
            await sire.SaveManualRowAsync(Book, PerTributario, row);

            // El centro de costo y el presupuesto van en el archivo de glosas,
            // con la clave del comprobante (SireComparer.BuildKey). Si el
            // comprobante ya tenía uno guardado y se borró, también se guarda,
            // para que no quede el anterior.
            string cc = CentroCosto.Trim(), pres = Presupuesto.Trim();
            // The glosa is written when a value is typed now or was stored before, so clearing a
            // field removes the old value.
            if (cc.Length > 0 || pres.Length > 0 ||
                _existingRow?.CentroCostoElegido is not null ||
                _existingRow?.PresupuestoElegido is not null)
            {
                // The key is built from the row's normalized values (upper-cased series, trimmed
                // number), so it matches the saved voucher.
                string key = SireComparer.BuildKey(Book, row.TipoCp, row.Serie, row.Numero,
                    row.NroDocIdentidad);
                // Keeps the existing glosa text and origin and replaces only the cost center and
                // budget; empty strings clear them.
                await sire.SaveGlosasAsync(Book, PerTributario,
                    new Dictionary<string, SireGlosaEntry>(StringComparer.Ordinal)
                    {
                        [key] = new(_existingRow?.Glosa ?? string.Empty,
                            _existingRow?.GlosaOrigen ?? string.Empty,
                            CentroCosto: cc, Presupuesto: pres),
                    });
            }

            // Raised only after both saves succeed; cancelling is reported by whoever opened the
            // dialog.
            CloseRequested?.Invoke(true);
        }
        catch (InvalidOperationException ex)
        {
            // Shown as it is and not logged; any other exception is logged and prefixed.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo guardar el comprobante manual");
            ErrorMessage = "No se pudo guardar: " + ex.Message;
        }
        finally { IsBusy = false; }
    }
}
