using System.Globalization;
using System.Text;

namespace Solvedex.Application.Sunat;

/// <summary>Un depósito del lote: proveedor, bien o servicio, cuenta del Banco de la Nación, monto y comprobante.</summary>
public sealed record DetraccionPagoLinea(
    string Ruc,
    string Codigo,
    string CuentaBn,
    decimal Monto,
    string Periodo,
    string TipoCp,
    string Serie,
    string Numero,
    string TipoOperacion);

/// <summary>
/// Archivo de pago masivo de detracciones que se sube en SUNAT (SOL): una cabecera con el
/// adquiriente, el lote y el total, y una línea de ancho fijo por depósito.
/// </summary>
public static class DetraccionPagoMasivo
{
    /// <summary>El lote: los 2 últimos dígitos del año y un correlativo de 4 (2026, 14 → «260014»).</summary>
    public static string Lote(int year, int correlativo) =>
        (year % 100).ToString("00", CultureInfo.InvariantCulture) + correlativo.ToString("0000", CultureInfo.InvariantCulture);

    public static bool IsValidLote(string lote) => lote.Length == 6 && lote.All(char.IsAsciiDigit);

    /// <summary>SOL solo acepta el archivo con este nombre: D + RUC + lote.</summary>
    public static string FileName(string ruc, string lote) => "D" + ruc.Trim() + lote + ".txt";

    public static string Build(string ruc, string razonSocial, string lote, IReadOnlyList<DetraccionPagoLinea> depositos)
    {
        var sb = new StringBuilder();
        sb.Append('*').Append(Fixed(ruc, 11)).Append(Fixed(Ascii(razonSocial), 35)).Append(lote)
          .Append(Importe(depositos.Sum(d => d.Monto))).Append("\r\n");
        foreach (var d in depositos)
        {
            sb.Append('6')
              .Append(Fixed(d.Ruc, 11))
              .Append(Fixed(string.Empty, 35))
              .Append(new string('0', 9))
              .Append(Fixed(d.Codigo.Trim().PadLeft(3, '0'), 3))
              .Append(Fixed(new string(d.CuentaBn.Where(char.IsAsciiDigit).ToArray()), 11))
              .Append(Importe(d.Monto))
              .Append(Fixed(d.TipoOperacion, 2))
              .Append(Fixed(d.Periodo, 6))
              .Append(Fixed(d.TipoCp, 2))
              .Append(Fixed(d.Serie.Trim().ToUpperInvariant(), 4))
              .Append(new string(d.Numero.Where(char.IsAsciiDigit).ToArray()).PadLeft(8, '0')[^8..])
              .Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>Importe en 15 posiciones, 13 enteros y 2 decimales sin punto (180 → «000000000018000»).</summary>
    private static string Importe(decimal monto) =>
        ((long)Math.Round(monto * 100m, 0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture).PadLeft(15, '0');

    private static string Fixed(string value, int width)
    {
        var text = value.Trim();
        return text.Length >= width ? text[..width] : text.PadRight(width);
    }

    /// <summary>El archivo va en ASCII: mayúsculas sin tildes; lo que no es ASCII se quita.</summary>
    private static string Ascii(string value)
    {
        var decomposed = value.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        return new string(decomposed.Where(c => c < 128).ToArray());
    }
}
