using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solvedex.Persistence;

namespace Solvedex.Desktop.Configuration;

/// <summary>
/// Escribe la configuración elegida desde la UI hacia
/// %ProgramData%\Solvedex\appsettings.json (sobrescritura por máquina; el
/// appsettings.json de la instalación queda solo de lectura).
/// </summary>
public static class AppSettingsWriter
{
    private const string InstallFileName = "appsettings.json";

    /// <summary>
    /// Escribe el proveedor elegido y los campos host/port/base/usuario/SSL del maestro
    /// en el archivo de sobrescritura. Si el archivo no existe, lo crea. El password nunca
    /// se toca.
    /// </summary>
    public static void UpdateMasterDatabase(
        DatabaseProvider provider,
        string host,
        int port,
        string database,
        string username,
        bool useSsl)
    {
        var root = ReadUserSettings();

        // Read-modify-write keeps any other keys already present in the override file.
        var dbSection = root["Database"]?.AsObject() ?? new JsonObject();
        dbSection["Provider"] = provider.ToString();
        root["Database"] = dbSection;

        var masterSection = root["MasterDatabase"]?.AsObject() ?? new JsonObject();
        masterSection["Host"] = host;
        masterSection["Port"] = port;
        masterSection["Database"] = database;
        masterSection["Username"] = username;
        masterSection["Ssl"] = useSsl;
        root["MasterDatabase"] = masterSection;

        WriteUserSettings(root);
    }

    /// <summary>
    /// Fija Database:Provider=Access y la ruta del archivo usado como maestro en el
    /// archivo de sobrescritura.
    /// </summary>
    public static void UpdateMasterDatabaseAccess(string filePath)
    {
        var root = ReadUserSettings();

        var dbSection = root["Database"]?.AsObject() ?? new JsonObject();
        // Only FilePath is written here. Host, port and the other server fields stay as they were
        // in the file.
        dbSection["Provider"] = "Access";
        root["Database"] = dbSection;

        var masterSection = root["MasterDatabase"]?.AsObject() ?? new JsonObject();
        masterSection["FilePath"] = filePath;
        root["MasterDatabase"] = masterSection;

        WriteUserSettings(root);
    }

    /// <summary>
    /// Lee los campos del maestro desde la sección MasterDatabase (combinando el
    /// archivo de instalación y la sobrescritura de usuario; el archivo de
    /// usuario tiene prioridad campo por campo).
    /// </summary>
    public static (DatabaseProvider Provider, string Host, int Port, string Database,
        string Username, bool UseSsl, string FilePath) ReadMasterDatabase()
    {
        var installSettings = LoadJsonObject(Path.Combine(AppContext.BaseDirectory, InstallFileName));
        var userSettings = ReadUserSettings();

        // Overrides are merged per key, not per section, so a user file containing only Host still
        // takes Port from the install file.
        static JsonNode? Pick(JsonObject user, JsonObject installDef, string section, string key)
            => user[section]?[key] ?? installDef[section]?[key];

        var provider = Enum.TryParse<DatabaseProvider>(
            Pick(userSettings, installSettings, "Database", "Provider")?.GetValue<string>(),
            ignoreCase: true,
            out var parsedProvider)
            ? parsedProvider
            : DatabaseProvider.MariaDb;

        var host = Pick(userSettings, installSettings, "MasterDatabase", "Host")?.GetValue<string>() ?? "localhost";
        var portNode = Pick(userSettings, installSettings, "MasterDatabase", "Port");
        // With no port in either file, the default depends on the provider: 1433 for SqlServer,
        // 3306 for everything else.
        var port = portNode is null ? provider == DatabaseProvider.SqlServer ? 1433 : 3306 : portNode.GetValue<int>();
        var database = Pick(userSettings, installSettings, "MasterDatabase", "Database")?.GetValue<string>() ?? "solvedex_master";
        var username = Pick(userSettings, installSettings, "MasterDatabase", "Username")?.GetValue<string>() ?? "solvedex_master";
        var ssl = Pick(userSettings, installSettings, "MasterDatabase", "Ssl")?.GetValue<bool>() ?? false;
        var file = Pick(userSettings, installSettings, "MasterDatabase", "FilePath")?.GetValue<string>() ?? string.Empty;

        return (provider, host, port, database, username, ssl, file);
    }

    private static JsonObject ReadUserSettings()
        => LoadJsonObject(AppPaths.UserSettingsPath);

    private static JsonObject LoadJsonObject(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        var content = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(content))
        {
            return new JsonObject();
        }

        // A file that is present but malformed makes JsonNode.Parse throw. Such errors are not
        // caught here.
        return JsonNode.Parse(content)?.AsObject() ?? new JsonObject();
    }

    private static void WriteUserSettings(JsonObject root)
    {
        // Ensures the folder exists and is writable by standard users before the temporary file is
        // created.
        AppPaths.EnsureDataDirectory();

        var options = new JsonSerializerOptions { WriteIndented = true };
        // Writing to a .tmp file and then moving it over the target means readers never see a
        // half-written settings file.
        var tempPath = AppPaths.UserSettingsPath + ".tmp";
        File.WriteAllText(tempPath, root.ToJsonString(options));
        File.Move(tempPath, AppPaths.UserSettingsPath, overwrite: true);
    }
}
