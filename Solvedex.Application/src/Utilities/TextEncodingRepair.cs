using System.Text;

namespace Solvedex.Application.Utilities;

/// <summary>
/// Arregla textos de FENRINO que llegan con tildes rotas: UTF-8 leído como Windows-1252
/// ("CompaÃ±Ã­a" → "Compañía"). Un texto que no tiene esa forma se devuelve igual.
/// </summary>
public static class TextEncodingRepair
{
    private static readonly Encoding Windows1252;
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    static TextEncodingRepair()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1252 = Encoding.GetEncoding(1252);
    }

    public static string Repair(string? text)
    {
        if (string.IsNullOrEmpty(text) || (text.IndexOf('Ã') < 0 && text.IndexOf('Â') < 0))
            return text ?? string.Empty;

        try
        {
            return StrictUtf8.GetString(Windows1252.GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }
}
