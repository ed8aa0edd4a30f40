using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Returns a single rate only when every dollar row resolves to the same rate rounded to three
    /// decimals; otherwise null and a message asking for the rate to be typed in.
    /// </summary>
    public async Task<(decimal? Rate, string Label)> TipoCambioPorFechaAsync(IReadOnlyList<SireComparisonRow> rows)
    {
        List<SireComparisonRow> dollars = rows.Where(UsesTipoCambio).ToList();
        if (dollars.Count == 0)
        {
            return (null, "Son ventas en soles: el tipo de cambio no se usa (va 1.000).");
        }

        // El de cada día de venta, desde FENRINO. Cada comprobante toma el de su fecha.
        FenrinoAppDefaults? defaults = null;
        // A failure reading FENRINO is only logged, so the loop falls back to SUNAT rates for each
        // date.
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            defaults = await scope.ServiceProvider.GetRequiredService<ISunatSireService>()
                .GetFenrinoDefaultsAsync(Book, PerTributario);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer el tipo de cambio de FENRINO");
        }

        // Caches SUNAT lookups by date so rows sharing an emission date query SUNAT once.
        var sunatPorFecha = new Dictionary<DateTime, decimal?>();
        var recuperados = new List<(decimal? Value, string Origin, DateTime? Fecha)>();
        foreach (SireComparisonRow row in dollars)
        {
            decimal? desdeFenrino = row.FechaEmision is { } f ? defaults?.SellRate(f) : null;
            // SUNAT is queried only when FENRINO gives no positive rate for that date.
            decimal? desdeSunat = desdeFenrino is not > 0m && row.FechaEmision is { } fecha ? await SunatRateForDateAsync(fecha, sunatPorFecha) : null;
            // Priority: the chosen rate, the rate the document declares in SUNAT, the row's SUNAT
            // rate, FENRINO for the date, SUNAT for the date.
            if (row.TipoCambioElegido is > 0m)
            {
                recuperados.Add((row.TipoCambioElegido, "elegido", row.FechaEmision));
            }
            else if (IsDollar(row) && row.Sunat?.TipoCambio is > 0m)
            {
                // El tipo de cambio que el propio comprobante declara en SUNAT.
                recuperados.Add((row.Sunat.TipoCambio, "SUNAT", row.FechaEmision));
            }
            else if (IsDollar(row) && row.TipoCambioSunat is > 0m)
            {
                recuperados.Add((row.TipoCambioSunat, "SUNAT", row.FechaEmision));
            }
            else if (desdeFenrino is > 0m)
            {
                recuperados.Add((desdeFenrino, "FENRINO", row.FechaEmision));
            }
            else if (desdeSunat is > 0m)
            {
                recuperados.Add((desdeSunat, "SUNAT", row.FechaEmision));
            }
            else
            {
                recuperados.Add((null, "sin T.C.", row.FechaEmision));
            }
        }

        // Rounding to three decimals makes 3.7501 and 3.7504 count as one rate, 3.750.
        List<decimal> candidatos = recuperados
            .Where(x => x.Value is > 0m)
            .Select(x => Math.Round(x.Value!.Value, 3))
            .Distinct()
            .ToList();
        int faltantes = recuperados.Count(x => x.Value is not > 0m);

        // Any row without a rate blocks the single-rate result even if all the others agree.
        if (candidatos.Count == 1 && faltantes == 0)
        {
            // El mismo para todos los comprobantes (lo habitual).
            string origen = string.Join(" y ", recuperados.Select(x => NombreOrigenTc(x.Origin)).Distinct());
            decimal unico = candidatos[0];
            // The date is shown only when all rows share one emission date; rows without a date
            // count as a distinct null date.
            DateTime? unicaFecha = recuperados.Select(x => x.Fecha?.Date).Distinct().ToList() is { Count: 1 } fechas ? fechas[0] : null;
            string cuando = unicaFecha is { } fechaRef ? $" del {fechaRef:dd/MM/yyyy}" : string.Empty;
            return (unico, $"Tipo de cambio {origen}{cuando}, fecha de emisión del comprobante.");
        }

        string estado = candidatos.Count == 0
            ? "Atención: no hay tipo de cambio en FENRINO ni en SUNAT para la fecha del comprobante: escríbelo aquí."
            : $"Tienen fechas distintas: cada uno usa el de su fecha ({string.Join(", ", candidatos.Take(4).Select(v => v.ToString("0.000", CultureInfo.InvariantCulture)))}{(candidatos.Count > 4 ? "…" : string.Empty)})."
              + (faltantes > 0 ? $" Atención: {faltantes} sin tipo de cambio en FENRINO ni en SUNAT para su fecha (escríbelo aquí)." : string.Empty);
        return (null, estado);
    }

    /// <summary>T.C. venta de SUNAT del día, leído una vez por fecha; null si SUNAT no lo tiene o no respondió.</summary>
    private async Task<decimal?> SunatRateForDateAsync(DateTime fecha, Dictionary<DateTime, decimal?> porFecha)
    {
        if (porFecha.TryGetValue(fecha.Date, out var cached))
            return cached;

        decimal? rate = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            var sunat = await scope.ServiceProvider.GetRequiredService<IExchangeRateService>().GetSellRateAsync(fecha.Date);
            rate = sunat.Found ? sunat.Rate : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer el tipo de cambio de SUNAT del {Fecha:dd/MM/yyyy}", fecha);
        }

        porFecha[fecha.Date] = rate;
        return rate;
    }

    /// <summary>De dónde salió el tipo de cambio, como se dice en el mensaje.</summary>
    private static string NombreOrigenTc(string origen) => origen switch
    {
        "elegido" => "elegido a mano",
        "SUNAT" => "de SUNAT",
        "FENRINO" => "de FENRINO",
        _ => origen,
    };
}
