using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Pairs one comparison row with the column moves proposed for it; the move list is read-only
    /// once the proposal is built.
    /// </summary>
    public sealed record ColumnMoveProposal(SireComparisonRow Row, IReadOnlyList<SireColumnMove> Moves);

    /// <summary>
    /// Running counters for one automatic description pass; FromAi and FromRule split how each
    /// written description was produced.
    /// </summary>
    private sealed class AutoGlosaStats
    {
        public int Total;
        public int Done;
        public int Written;
        public int FromAi;
        public int FromRule;
        public int Batches;
        public bool UsedAi;
        /// <summary>
        /// Volatile because the AI switch can be turned off from another thread while batches run,
        /// and readers must see the change at once.
        /// </summary>
        public volatile bool AiOn;
        public string? AiProblem;
    }

    public static IReadOnlyList<CatalogOption> TipoBienOptions { get; } =
    [
        new("1", "Mercadería, materia prima, suministro, envases y embalajes"),
        new("2", "Activo fijo"),
        new("3", "Otros activos no considerados en 1 y 2"),
        new("4", "Gastos de educación, recreación, salud, culturales, representación, capacitación, viaje, mantenimiento de vehículos y premios"),
        new("5", "Otros gastos no incluidos en 4"),
    ];

    /// <summary>
    /// Codes are trimmed before lookup; an unknown code yields an empty key rather than failing.
    /// </summary>
    private string ChartTypeOf(CatalogOption o) =>
        _chartTypeByCode.TryGetValue(o.Code.Trim(), out var t) ? t : string.Empty;

    // Bancarización: al entrar a obligación los pagos deben ser trazables — medios de pago, no efectivo.
    /// <summary>Monto a partir del cual el pago exige medio bancarizado (SOLES).</summary>
    public static readonly decimal BancarizacionSoles = 2000m;
    /// <summary>Monto a partir del cual el pago exige medio bancarizado (DÓLARES).</summary>
    public static readonly decimal BancarizacionDolares = 500m;

    /// <summary>Neto de un comprobante según su tipo: las notas de crédito (07) RESTAN; las notas de
    /// débito (08) y el resto SUMAN — el monto se toma siempre en valor absoluto y el signo manda.</summary>
    internal static decimal Neto(SireComparisonRow r, decimal? value) =>
        (r.TipoCp == "07" ? -1m : 1m) * Math.Abs(value ?? 0);

    /// <summary>
    /// Captures "done / total" pairs such as "12 / 40", tolerating spaces around the slash.
    /// </summary>
    static readonly Regex ProgressCountRegex = new(@"(\d+)\s*/\s*(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Wait before starting automatic descriptions.
    /// </summary>
    static readonly TimeSpan AutoGlosaStartDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>Etiqueta corta de qué respaldó cada medio de pago ("de SUNAT",
    /// "venta de FENRINO" o "elegido antes") para leerla sin hacer clic en (i).</summary>
    internal static string FuenteBreve(string source) => source switch
    {
        "SUNAT" => "de SUNAT",
        "FENRINO" => "venta de FENRINO",
        _ => "elegido antes",
    };
}
