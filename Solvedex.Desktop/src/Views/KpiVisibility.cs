/*
 * Links a toggle button to a panel's visibility and keeps the hidden screens' keys as a JSON set.
 * The toggle starts checked unless its key is stored. Each change reloads the set, adds or removes
 * the key, and rewrites the file.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Botón «Indicadores» de cada pantalla: muestra u oculta su franja de KPIs y recuerda la
/// elección por pantalla en ApplicationData\Solvedex\kpi-hidden.json (lista de claves ocultas).
/// </summary>
public static class KpiVisibility
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvedex", "kpi-hidden.json");

    public static void AttachToggle(ToggleButton toggle, string key, FrameworkElement panel)
    {
        // A key that is not in the file counts as visible, so new screens show their indicators.
        toggle.IsChecked = !Load().Contains(key);
        panel.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        void Changed(object sender, RoutedEventArgs e)
        {
            var visible = toggle.IsChecked == true;
            panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Reloading before each change keeps keys that other screens changed after this toggle
            // was attached.
            var hidden = Load();
            if (visible) hidden.Remove(key); else hidden.Add(key);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(hidden));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "No se pudo guardar la visibilidad de indicadores");
            }
        }

        // Subscribing after the initial IsChecked is set keeps that first assignment from writing
        // the file.
        toggle.Checked += Changed;
        toggle.Unchecked += Changed;
    }

    private static HashSet<string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception)
        {
            // Un archivo ilegible deja todos los indicadores visibles.
            return [];
        }
    }
}
