using System.IO;
using System.Text.Json;
using Solvedex.Application.Banking;

namespace Solvedex.Desktop.Services;

/// <summary>
/// Preferencias de apariencia guardadas en ApplicationData\Solvedex\ui-preferences.json.
/// </summary>
public record UiPreferences(
    string Theme,
    string Font,
    bool UseTabbedWindows = false,
    bool SendDirectToFenrino = false,
    string GlosaCargo = "",
    string GlosaAbono = "",
    string GlosaReglas = "",
    bool SoftwareRendering = false,
    string DefaultFlujoEfectivo = "",
    string DefaultMedioPago = "",
    // Separan el default de flujo que se aplica al crear un ingreso vs. un egreso.
    string DefaultFlujoEfectivoIngreso = "",
    string DefaultFlujoEfectivoEgreso = "",
    // Umbrales y cuentas para sugerencias automaticas de mov.
    decimal DetraccionPercent = 0m,
    string DetraccionAccount = "",
    decimal RetencionPercent = 0m,
    string RetencionAccount = "",
    decimal ComisionPercent = 0m,
    string ComisionAccount = "",
    // Defaults para ingresos/egresos no identificados.
    string UnidentifiedIncomeAccount = "",
    string UnidentifiedIncomeGlosa = "",
    string UnidentifiedExpenseAccount = "",
    string UnidentifiedExpenseGlosa = "",
    // Flag de migracion: se pone en true la primera vez que se aplican los defaults.
    // Asi, si el usuario vacia los campos despues, no se vuelven a sobreescribir.
    bool GlosaDefaultsApplied = false,
    string FenrinoPartiesHiddenColumns = "",
    bool CatalogDefaultsApplied = false,
    bool OnByDefaultApplied = false)
{
    /// <summary>
    /// These defaults already turn on SendDirectToFenrino and SoftwareRendering. ApplyOnByDefault
    /// also forces both on once for existing files.
    /// </summary>
    public static UiPreferences Default => new(
        Theme: "Corporativa", Font: "Normal",
        UseTabbedWindows: false, SendDirectToFenrino: true,
        GlosaCargo: "", GlosaAbono: "", GlosaReglas: "",
        SoftwareRendering: true,
        DefaultFlujoEfectivo: "", DefaultMedioPago: "",
        DefaultFlujoEfectivoIngreso: "",
        DefaultFlujoEfectivoEgreso: "");
}

public class UiPreferencesService
{
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Solvedex", "ui-preferences.json");

    public UiPreferences Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return ApplyGlosaDefaults(UiPreferences.Default);
            var json = File.ReadAllText(FilePath);
            // Properties missing from the JSON take the constructor's default values. A file saved
            // before a flag existed therefore reads that flag as false, and its one-time defaults
            // are applied on this load.
            var prefs = JsonSerializer.Deserialize<UiPreferences>(json);
            return ApplyGlosaDefaults(prefs ?? UiPreferences.Default);
        }
        catch
        {
            // A corrupt or unreadable file falls back to the defaults in memory. No one-time step
            // runs and nothing is saved, so the broken file stays on disk.
            return UiPreferences.Default;
        }
    }

    /// <summary>
    /// Aplica primero los defaults de catalogo y de opciones activadas; luego, si las glosas
    /// estan vacias y todavia no se aplicaron defaults, pone los de GlosaTemplates y persiste.
    /// Asi abriendo mov por primera vez las glosas ya traen un valor razonable.
    /// </summary>
    private UiPreferences ApplyGlosaDefaults(UiPreferences prefs)
    {
        // The order matters. The catalog and on-by-default steps run before the glosa step, and
        // each one saves on its own, so a first load can write the file up to three times. Each
        // flag makes its step run once only, even on files from older builds that lack the flag.
        prefs = ApplyOnByDefault(ApplyCatalogDefaults(prefs));
        if (prefs.GlosaDefaultsApplied) return prefs;

        var tieneAlguna = !string.IsNullOrWhiteSpace(prefs.GlosaCargo)
                       || !string.IsNullOrWhiteSpace(prefs.GlosaAbono)
                       || !string.IsNullOrWhiteSpace(prefs.GlosaReglas);

        UiPreferences aplicadas;
        if (tieneAlguna)
        {
            // El usuario ya tiene algo guardado: solo marcamos el flag para no tocarlo despues.
            aplicadas = prefs with { GlosaDefaultsApplied = true };
        }
        else
        {
            aplicadas = prefs with
            {
                GlosaCargo = GlosaTemplates.DefaultCargo,
                GlosaAbono = GlosaTemplates.DefaultAbono,
                GlosaReglas = GlosaTemplates.DefaultReglas,
                GlosaDefaultsApplied = true,
            };
        }

        // A failed write still returns the applied values. The flag was not persisted, so this
        // step runs again on the next load.
        try { Save(aplicadas); } catch { /* si no se puede escribir, devolvemos igual
            los defaults en memoria para que la UI los pinte */ }
        return aplicadas;
    }

    /// <summary>
    /// Si no hay ningun flujo ni medio de pago por defecto y todavia no se aplicaron,
    /// pone los codigos de catalogo habituales y persiste.
    /// </summary>
    private UiPreferences ApplyCatalogDefaults(UiPreferences prefs)
    {
        // Once the flag is set, later empty values are kept as the user left them.
        if (prefs.CatalogDefaultsApplied) return prefs;

        var tieneAlguno = !string.IsNullOrWhiteSpace(prefs.DefaultFlujoEfectivoIngreso)
                       || !string.IsNullOrWhiteSpace(prefs.DefaultFlujoEfectivoEgreso)
                       || !string.IsNullOrWhiteSpace(prefs.DefaultFlujoEfectivo)
                       || !string.IsNullOrWhiteSpace(prefs.DefaultMedioPago);

        UiPreferences aplicadas;
        if (tieneAlguno)
        {
            aplicadas = prefs with { CatalogDefaultsApplied = true };
        }
        else
        {
            // Only the income and expense flows and the payment method are filled in.
            // DefaultFlujoEfectivo stays empty.
            aplicadas = prefs with
            {
                DefaultFlujoEfectivoIngreso = "O101",
                DefaultFlujoEfectivoEgreso = "O110",
                DefaultMedioPago = "001",
                CatalogDefaultsApplied = true,
            };
        }

        try { Save(aplicadas); } catch { }
        return aplicadas;
    }

    /// <summary>
    /// Activa una unica vez el renderizado por software y el envio directo, y persiste.
    /// </summary>
    private UiPreferences ApplyOnByDefault(UiPreferences prefs)
    {
        // This runs even when the user had turned these options off before the flag existed, and
        // it overrides them once.
        if (prefs.OnByDefaultApplied) return prefs;

        var aplicadas = prefs with
        {
            SoftwareRendering = true,
            SendDirectToFenrino = true,
            OnByDefaultApplied = true,
        };

        try { Save(aplicadas); } catch { }
        return aplicadas;
    }

    public void Save(UiPreferences prefs)
    {
        // The folder may not exist on first save. WriteAllText does not create it.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
    }
}
