using System.Globalization;
using System.Text.RegularExpressions;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Corrige el tiempo verbal de los avisos de vencimiento ya congelados
/// en el texto de la bandeja de notificaciones, usando la fecha embebida en el
/// cuerpo (dd/MM/yyyy) contra hoy. Es solo presentación (display-time); no muta
/// datos ni reenvía correos. Devuelve <c>false</c> si el texto no es un aviso de
/// vencimiento o no trae fecha parseable, para que el llamador no lo toque.
/// </summary>
public static class LicenseTense
{
    // Fecha en el cuerpo: "… le vencerá el 30/06/2026 …" / "… venció el …" / "… se ha vencido el …".
    private static readonly Regex DateInText = new(
        @"\b(?:venci[oó]|vencer[aá]|vence|ha\s+vencido)\s+el\s+(\d{1,2}/\d{1,2}/\d{4})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Verbo incrustado en el título: "Licencia por vencer en 5 días" / "... venció/por vencer".
    private static readonly Regex VerbInTitle = new(
        @"\b(?:venci[oó]|ha\s+vencido|vencer[aá]\s+(?:en\s+\d+\s*d[ií]as?|mañana|manana)|vence\s+(?:en\s+\d+\s*d[ií]as?|mañana|manana|hoy))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Si el mensaje menciona una fecha absoluta, reescribe título y mensaje en
    /// pasado, hoy o futuro según la diferencia días = (fecha − hoy).
    /// </summary>
    public static bool TryFix(string titulo, string mensaje, out string fixedTitulo, out string fixedMensaje, out DateTime fecha)
    {
        fixedTitulo = titulo;
        fixedMensaje = mensaje;
        fecha = default;

        var m = DateInText.Match(mensaje);
        if (!m.Success) return false;
        // Accepts both padded and unpadded day and month. An impossible date such as 31/02/2026
        // fails to parse, and the text is left untouched.
        if (!DateTime.TryParseExact(m.Groups[1].Value, new[] { "dd/MM/yyyy", "d/M/yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
            return false;

        // Compares calendar days against the local date. For example, an expiry of 30/06/2026 read
        // on 25/06/2026 gives 5, and the same expiry read on 01/07/2026 gives -1.
        var dias = (fecha.Date - DateTime.Today).Days;

        // The date is always written back zero-padded, so "5/6/2026" is shown as "05/06/2026".
        var f = fecha.ToString("dd/MM/yyyy");
        var suffix = dias < 0 ? $"venció el {f}"
            : dias == 0 ? $"vence hoy, {f}"
            : $"vencerá el {f}";

        // 1) Ajustar el verbo del cuerpo sin tocar el resto de la frase.
        fixedMensaje = DateInText.Replace(mensaje, suffix);

        // 1b) El CTA depende de si ya venció: antes del vencimiento invita a renovar
        //     con tiempo; después, a contactar para reactivar el acceso.
        if (dias >= 0)
            fixedMensaje = Regex.Replace(fixedMensaje,
                @"Cont[aá]ctanos para renovarla y reactivar el acceso\.?",
                "Renueva con tiempo para no perder el acceso.",
                RegexOptions.IgnoreCase);
        else
            fixedMensaje = Regex.Replace(fixedMensaje,
                @"Renueva con tiempo para no perder el acceso\.?",
                "Contáctanos para renovarla y reactivar el acceso.",
                RegexOptions.IgnoreCase);

        // 2) Y en el título, si lo hay. Solo se reemplaza el PRIMER verbo
        //    para no romper títulos compuestos como "Licencia por vencer en 5 días".
        var verb = dias == 0 ? "vence hoy" : dias == 1 ? "vencerá mañana" : (dias < 0 ? "venció" : $"vencerá en {dias} días");
        // Replaces at most one match. The title keeps its text when the regex finds nothing, while
        // the method still returns true. For example, dias = 1 gives "vencerá mañana" and dias = 5
        // gives "vencerá en 5 días".
        fixedTitulo = VerbInTitle.Replace(titulo, verb, 1);
        return true;
    }
}
