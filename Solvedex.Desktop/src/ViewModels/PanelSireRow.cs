using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila de comprobante del panel SIRE. Une una fila del comparador
/// Comprobantes (SireComparisonRow) o de Recibos por Honorarios (RH) con su
/// <see cref="SireBook"/> y periodo, y expone los datos ya formateados para
/// la UI. Es mutable (IsSelected) para los checkboxes.
/// </summary>
public sealed partial class PanelSireRow : ObservableObject
{
    /// <summary>Constructor Comprobantes (Ventas/Compras).</summary>
    public PanelSireRow(SireComparisonRow row, SireBook book, string periodo, string periodDisplay, string reason)
    {
        // Rows built by this constructor have no Honorario, so Tag is "SIRE" and Title uses type,
        // series and number.
        Row = row;
        Book = book;
        Periodo = periodo;
        PeriodDisplay = periodDisplay;
        Reason = reason;
    }

    /// <summary>
    /// Constructor Recibos por Honorarios. Envuelve el recibo en una
    /// <see cref="SireComparisonRow"/> (Libro 80000) cuyo total Sunat es el
    /// neto del recibo.
    /// </summary>
    public PanelSireRow(HonorarioComparisonRow honorario, string periodo, string periodDisplay, string reason)
        : this(new SireComparisonRow
               {
                   TipoCp = "RH",
                   Serie = honorario.Recibo.Split('-')[0],
                   Numero = honorario.Recibo.Contains('-')
                       ? honorario.Recibo[(honorario.Recibo.IndexOf('-') + 1)..]
                       : honorario.Recibo,
                   RazonSocial = honorario.Nombre,
                   DocumentoContraparte = honorario.Ruc,
                   FechaEmision = honorario.Fecha,
                   Sunat = new SireProposalRow
                   {
                       Total = honorario.NetoSunat ?? 0m,
                       Moneda = "PEN",
                       FechaEmision = honorario.Fecha,
                       NroDocIdentidad = honorario.Ruc,
                       RazonSocial = honorario.Nombre
                   }
               },
               SireBook.RecibosHonorarios, periodo, periodDisplay, reason)
    {
        // Setting Honorario switches Tag, Title and TotalNote to their receipt forms.
        Honorario = honorario;
    }

    public SireComparisonRow Row { get; }

    /// <summary>Recibo de honorarios origen (null si es fila de Comprobantes).</summary>
    public HonorarioComparisonRow? Honorario { get; }

    /// <summary>Etiqueta corta de la fuente (RH para honorarios, SIRE para comprobantes).</summary>
    public string Tag => Honorario is not null ? "RH" : "SIRE";
    public SireBook Book { get; }
    public string Periodo { get; }
    public string PeriodDisplay { get; }

    /// <summary>Motivo técnico de match; vacío cuando la fila es por llevar.</summary>
    public string Reason { get; }
    /// <summary>
    /// An empty Reason marks a row still to be carried over; any text means it matched.
    /// </summary>
    public bool IsMatch => Reason.Length > 0;

    public string Title => Honorario is not null
        ? $"Recibo {Honorario.Recibo}"
        : $"{Row.TipoCp} {Row.Serie}-{Row.Numero}";

    /// <summary>
    /// Trim is applied to both parts, so untrimmed padding in either does not reach the UI.
    /// </summary>
    public string PartyText => $"{Row.RazonSocial.Trim()} · {Row.DocumentoContraparte.Trim()}";

    /// <summary>
    /// A missing Sunat side or currency is treated as PEN; only a currency that normalizes to USD
    /// shows "US$".
    /// </summary>
    public string CurrencyLabel =>
        SireComparer.NormalizeCurrency(Row.Sunat?.Moneda ?? "PEN") == "USD" ? "US$" : "S/";

    /// <summary>
    /// Always non-negative: the absolute value of the Sunat total, or 0 when there is no Sunat
    /// side.
    /// </summary>
    public decimal Total => Math.Abs(Row.Sunat?.Total ?? 0m);

    public string TotalNote => Honorario is not null ? "neto" : string.Empty;

    /// <summary>
    /// Empty when there is no issue date, so the UI shows nothing instead of a placeholder.
    /// </summary>
    public string DateText => Row.FechaEmision is { } emitido ? $"emitido {emitido:dd/MM/yyyy}" : string.Empty;

    public string ReasonText => IsMatch ? Reason : "Por llevar a FENRINO";

    [ObservableProperty]
    private bool isSelected;
}
