/*
 * Stores per-user PLE export preferences in a JSON file under local application data: two flags
 * per company, keyed by the digits of its RUC, and one program path for the device. Every getter
 * and setter reloads the whole file under Gate. Setters change the loaded object and rewrite all
 * of it, so the other companies' entries survive. GetProgramPath falls back to scanning shortcuts
 * when no usable path is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Configuración del Export PLE por usuario, en un archivo JSON local.
/// "Con declaración" y el diario simplificado son por empresa (RUC).
/// <para>
/// La ruta del programa PLE de la SUNAT es por dispositivo porque depende de la
/// instalación en la máquina; si no hay una guardada válida, se busca su acceso directo.
/// </para>
/// </summary>
public static class PlePreferences
{
    private static readonly object Gate = new();

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Solvedex", "sunat-ple.json");

    public static bool GetPresentWithPle(string? ruc)
    {
        lock (Gate)
        {
            // A RUC that was never saved returns false. "20-123456" and "20123456" reach the same
            // entry after Normalize.
            return Load().Companies.TryGetValue(Normalize(ruc), out var company) && company.PresentWithPle;
        }
    }

    public static void SetPresentWithPle(string? ruc, bool value)
    {
        UpdateCompany(ruc, c => c.PresentWithPle = value);
    }

    public static bool GetSimplifiedDiario(string? ruc)
    {
        lock (Gate)
        {
            return Load().Companies.TryGetValue(Normalize(ruc), out var company) && company.SimplifiedDiario;
        }
    }

    public static void SetSimplifiedDiario(string? ruc, bool value)
    {
        UpdateCompany(ruc, c => c.SimplifiedDiario = value);
    }

    /// <summary>
    /// A saved path is used only while its file still exists. Otherwise detection runs on every
    /// call, and its result is not saved.
    /// </summary>
    public static string? GetProgramPath()
    {
        lock (Gate)
        {
            var saved = Load().ProgramPath;
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
            {
                return saved;
            }
        }

        // Detection reads only the shortcut folders, not the preferences file, so it runs outside
        // the lock.
        return DetectProgram();
    }

    public static void SetProgramPath(string? path)
    {
        lock (Gate)
        {
            var data = Load();
            // A blank or null path clears the saved value, which sends GetProgramPath back to
            // detection.
            data.ProgramPath = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
            Save(data);
        }
    }

    /// <summary>
    /// Searches the all-users Start Menu, the user's Start Menu, the all-users Desktop and then the
    /// user's Desktop. It returns the path of the first matching .lnk file, not the shortcut's
    /// target.
    /// </summary>
    public static string? DetectProgram()
    {
        foreach (var folder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                continue;
            }

            try
            {
                // An inaccessible subfolder throws during recursive enumeration. That abandons the
                // whole folder, and the search moves on to the next one.
                var shortcut = Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories)
                    .FirstOrDefault(f =>
                    {
                        var name = Path.GetFileNameWithoutExtension(f).ToUpperInvariant();
                        // Names are compared upper-cased and without extension. "Libros
                        // Electrónicos" contains "LIBROS ELECTR" and "PLE Sunat" starts with "PLE
                        // ", while "Simple" passes none of the tests.
                        return name.Contains("LIBROS ELECTR") || name == "PLE"
                            || name.StartsWith("PLE ", StringComparison.Ordinal)
                            || name.Contains("SUNATPLE") || name.Contains("SUNAT PLE");
                    });
                if (shortcut is not null)
                {
                    return shortcut;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return null;
    }

    private static void UpdateCompany(string? ruc, Action<Company> change)
    {
        var key = Normalize(ruc);
        // A RUC with no digits is ignored, so no flags are stored under an empty key.
        if (key.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            var data = Load();
            if (!data.Companies.TryGetValue(key, out var company))
            {
                // A new company starts with both flags false, which matches what the getters
                // return for an unknown RUC.
                company = new Company();
                data.Companies[key] = company;
            }

            change(company);
            // Because Load read every company first, the rewrite keeps the entries that were not
            // changed.
            Save(data);
        }
    }

    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "PLE: no se pudo leer la configuración");
        }

        return new Data();
    }

    private static void Save(Data data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "PLE: no se pudo guardar la configuración");
        }
    }

    /// <summary>
    /// Keeps only the characters that char.IsDigit accepts. Null becomes an empty string.
    /// </summary>
    private static string Normalize(string? ruc)
        => new((ruc ?? string.Empty).Where(char.IsDigit).ToArray());

    private sealed class Company
    {
        public bool PresentWithPle { get; set; }
        public bool SimplifiedDiario { get; set; }
    }

    /// <summary>
    /// These property names are the JSON file format, so renaming them loses saved values.
    /// </summary>
    private sealed class Data
    {
        public string? ProgramPath { get; set; }
        public Dictionary<string, Company> Companies { get; set; } = new();
    }
}
