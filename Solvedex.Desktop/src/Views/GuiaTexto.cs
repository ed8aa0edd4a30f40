using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Solvedex.Desktop.Views
{
    /// <summary>
    /// Propiedad adjunta que, en lugar de mostrar el texto con el marcado
    /// literal (que WPF pinta como texto plano), lo convierte en elementos
    /// Inline: cada &lt;b&gt;...&lt;/b&gt; pasa a ser un Bold real y el resto queda
    /// como texto normal, de forma que el marcado en HTML se ve formateado.
    /// </summary>
    public static class GuiaTexto
    {
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached(
                "Html", typeof(string), typeof(GuiaTexto),
                new PropertyMetadata(null, OnHtmlChanged));

        /// <summary>
        /// The capture group makes Split keep each bold chunk in its output. The lazy match ends at
        /// the first closing tag, and Singleline lets a bold span cross line breaks.
        /// </summary>
        private static readonly Regex Negritas =
            new(@"(<b>.*?</b>)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static string? GetHtml(DependencyObject d) => (string?)d.GetValue(HtmlProperty);
        public static void SetHtml(DependencyObject d, string? value) => d.SetValue(HtmlProperty, value);

        private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a TextBlock is filled; on any other element the value is ignored.
            if (d is not TextBlock tb) return;

            // Clearing first makes a new value replace the previous inlines instead of appending
            // to them.
            tb.Inlines.Clear();
            var texto = e.NewValue as string ?? string.Empty;

            // "a <b>b</b> c" splits into "a ", "<b>b</b>" and " c".
            foreach (var partes in Negritas.Split(texto))
            {
                // Split yields empty strings when the text starts or ends with a bold chunk, or
                // when two chunks are adjacent.
                if (partes.Length == 0) continue;

                if (partes.StartsWith("<b>", StringComparison.OrdinalIgnoreCase) &&
                    partes.EndsWith("</b>", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the 3 characters of the opening tag and the 4 of the closing tag.
                    var contenido = partes[3..^4];
                    tb.Inlines.Add(new Bold(new Run(Decode(contenido))));
                }
                else
                {
                    tb.Inlines.Add(new Run(Decode(partes)));
                }
            }
        }

        // Decodifica las entidades HTML (&amp;, &eacute;, ...) para que el
        // usuario las vea legibles.
        private static string Decode(string s) => System.Net.WebUtility.HtmlDecode(s);
    }
}
