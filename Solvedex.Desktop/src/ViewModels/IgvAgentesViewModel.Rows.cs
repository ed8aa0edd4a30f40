using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;
using Microsoft.Win32;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Solvedex.Desktop.ViewModels;

/// Una fila del resultado del cruce, ya con color/iconos.
public sealed partial class IgvAgentRow : ObservableObject
{
    [ObservableProperty]
    private bool isSelected = true;

    public IgvAgentRow(IgvAgentKind kind, IgvAgentComparisonRow row)
    {
        Kind = kind;
        Row = row;
    }

    /// Solo se puede "llevar" lo recibido que SUNAT tiene y FENRINO no.
    public bool CanLlevar => Status == IgvAgentMatchStatus.MissingInSolvedex && Row.Origen == "Recibido";

    /// Clave estable de la fila, para conservar las selecciones al re-renderizar la tabla.
    internal string SelectionKey => $"{Kind}|{Row.Ruc.Trim()}|{Row.Comprobante.Trim()}";

    public IgvAgentKind Kind { get; }
    public IgvAgentComparisonRow Row { get; }
    public IgvAgentMatchStatus Status => Row.Status;
    public bool IsRetencion => Kind == IgvAgentKind.RetencionIGV;
    public bool Practicada => Row.Origen == "Emitido";
    /// <summary>
    /// "Cargo" counts as received here, but CanLlevar and AplicaMarcaAgente accept only "Recibido".
    /// </summary>
    public bool Recibida => Row.Origen is "Recibido" or "Cargo";
    public string Tipo => IsRetencion
        ? Row.Origen switch
        {
            "Recibido" => "Retención recibida",
            "Emitido" => "Retención practicada",
            "Abono" => "Retención (abono en FENRINO)",
            _ => "Retención (FENRINO)",
        }
        : Row.Origen switch
        {
            "Recibido" => "Percepción cobrada",
            "Emitido" => "Percepción practicada",
            "Abono" => "Percepción (abono en FENRINO)",
            _ => "Percepción (FENRINO)",
        };

    /// Mostramos el régimen que venga, sin inventar una tasa.
    public string Tasa => Row.Regimen.Length > 0 ? Row.Regimen : string.Empty;
    public string Comprobante => Row.Comprobante;
    /// <summary>
    /// Invariant culture keeps the day/month/year separators fixed regardless of the machine's
    /// regional settings.
    /// </summary>
    public string FechaTexto => Row.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
    public string Agente => Row.RazonSocial.Length > 0 ? Row.RazonSocial : "(sin nombre en FENRINO)";
    public string Ruc => Row.Ruc;
    /// <summary>
    /// SUNAT's amount takes precedence; the FENRINO amount is used only when SUNAT has none, and 0
    /// when neither exists, so a missing-in-SUNAT row shows the accounting figure.
    /// </summary>
    public decimal Importe => Row.MontoSunat ?? Row.MontoFenrino ?? 0m;
    public string ImporteTexto => "S/ " + Importe.ToString("N2", CultureInfo.InvariantCulture);
    public string Voucher => Row.Voucher;
    public string Cuenta => Row.Cuenta;
    public string CentroCosto => Row.CentroCosto;
    /// CC <código> · Pres. <código> en una sola línea, solo las que existan.
    public string CentroCostoTexto => string.Join(" · ", new[]
    {
        Row.CentroCosto.Length > 0 ? "CC " + Row.CentroCosto : string.Empty,
        Row.Presupuesto.Length > 0 ? "Pres. " + Row.Presupuesto : string.Empty,
    }.Where(t => t.Length > 0));
    public string Detalle => Row.Detalle;

    /// Si tiene sentido marcar al emisor como agente de retención/percepción en Clientes y
    /// Proveedores: solo vale para lo recibido con un RUC de 11 dígitos.
    public bool AplicaMarcaAgente => Row.Origen == "Recibido" && Ruc.Trim().Length == 11;

    /// <summary>
    /// Stays null until a lookup fills it; only an explicit false counts as unmarked, so an unknown
    /// state shows no hint.
    /// </summary>
    public bool? FiguraComoAgente { get; set; }

    public bool AgenteSinMarcar => FiguraComoAgente == false;

    public string AgenteHint => !AgenteSinMarcar
        ? string.Empty
        : "No figura como agente de " + (IsRetencion ? "retención" : "percepción") + " en Clientes y Proveedores";

    /// <summary>
    /// On a mismatch with a FENRINO amount present, show that amount so it can be compared against
    /// Importe, which holds the SUNAT figure; otherwise fall back to the row's own status text.
    /// </summary>
    public string EstadoTexto => Status == IgvAgentMatchStatus.Mismatch
        && Row.MontoFenrino is { } monto
        ? $"FENRINO S/ {monto.ToString("N2", CultureInfo.InvariantCulture)}"
        : Row.StatusText;

    /// <summary>
    /// The order of arms matters: each guarded arm must come before the unguarded arm for the same
    /// status, or the guarded case would never be reached. Unlisted statuses fall to "Bajar de
    /// SUNAT".
    /// </summary>
    public string QueHacer => Status switch
    {
        IgvAgentMatchStatus.Ok => "Nada",
        IgvAgentMatchStatus.Mismatch => "Corregir en FENRINO",
        IgvAgentMatchStatus.MissingInSolvedex when Row.Origen == "Recibido"
            => $"Llevar a FENRINO ({IgvAgentKindExtensions.FenrinoAccountPrefix(Kind)})",
        IgvAgentMatchStatus.MissingInSolvedex => "Registrar en FENRINO",
        IgvAgentMatchStatus.MissingInSunat when Row.Origen == "Cargo" => "Revisar: SUNAT no lo tiene",
        IgvAgentMatchStatus.MissingInSunat => "Revisar",
        IgvAgentMatchStatus.SisconCaidoEnSunat when Row.MontoFenrino is > 0m => "Revertido: quitar de FENRINO",
        IgvAgentMatchStatus.SisconCaidoEnSunat => "Nada (revertido)",
        _ => "Bajar de SUNAT",
    };

    /// <summary>
    /// A reversed receipt is highlighted as missing only while FENRINO still holds a positive
    /// amount; at zero or null it becomes quiet, matching "Nada (revertido)" above.
    /// </summary>
    public string Tono => Status switch
    {
        IgvAgentMatchStatus.Ok => "ok",
        IgvAgentMatchStatus.MissingInSolvedex => "miss",
        IgvAgentMatchStatus.Mismatch or IgvAgentMatchStatus.MissingInSunat => "diff",
        IgvAgentMatchStatus.SisconCaidoEnSunat when Row.MontoFenrino is > 0m => "miss",
        _ => "quiet",
    };
}
