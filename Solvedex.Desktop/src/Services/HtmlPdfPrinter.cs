/*
 * Turns an HTML string into a PDF by writing it to a uniquely named temporary file, loading that
 * file in a WebView2 hosted in a hidden window, and calling Chromium's print-to-PDF with fixed
 * page settings. The window, browser and temporary file are released in the finally block on every
 * path, including a failed navigation or an exception.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Convierte un reporte HTML a PDF con el navegador integrado de Windows (WebView2 con la
/// "impresión a PDF" de Chromium), navegando a un archivo temporal.
/// </summary>
public static class HtmlPdfPrinter
{
    /// <summary>
    /// Renderiza <paramref name="html"/> y lo imprime a PDF en <paramref name="pdfPath"/>.
    /// Devuelve true si lo generó correctamente.
    /// </summary>
    public static async Task<bool> PrintAsync(string html, string pdfPath, bool landscape)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "Solvedex");
        Directory.CreateDirectory(tempDir);
        // The GUID in the name keeps concurrent reports from overwriting each other's temporary
        // file.
        var htmlPath = Path.Combine(tempDir, $"reporte_{Guid.NewGuid():N}.html");
        File.WriteAllText(htmlPath, html, Encoding.UTF8);

        var browser = new WebView2();
        // The window is placed far off-screen, not activated and kept out of the taskbar, so the
        // browser can render without the user seeing it or losing focus.
        var window = new Window
        {
            Width = 1100,
            Height = 800,
            Left = -32000,
            Top = -32000,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Content = browser
        };

        try
        {
            window.Show();
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Solvedex",
                "WebView2");

            // A null browser folder selects the installed WebView2 runtime, and the fixed user
            // data folder under LocalApplicationData is reused across calls.
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await browser.EnsureCoreWebView2Async(environment);

            var navigation = new TaskCompletionSource<bool>();
            // The handler is attached before Navigate so the completion event cannot be missed,
            // and TrySetResult ignores any later completions.
            browser.CoreWebView2.NavigationCompleted += (_, e) => navigation.TrySetResult(e.IsSuccess);
            browser.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);

            // A failed navigation returns false without printing.
            if (!await navigation.Task)
            {
                return false;
            }

            var settings = browser.CoreWebView2.Environment.CreatePrintSettings();
            settings.Orientation = landscape
                ? CoreWebView2PrintOrientation.Landscape
                : CoreWebView2PrintOrientation.Portrait;
            settings.PageWidth = 8.27;            // A4 (pulgadas)
            settings.PageHeight = 11.69;
            settings.MarginTop = settings.MarginBottom = 0.4;
            settings.MarginLeft = settings.MarginRight = 0.4;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;

            return await browser.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
        }
        finally
        {
            window.Close();
            browser.Dispose();
            try
            {
                File.Delete(htmlPath);
            }
            catch
            {
                // Archivo temporal: no es crítico.
            }
        }
    }
}
