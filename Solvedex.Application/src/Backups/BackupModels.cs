namespace Solvedex.Application.Backups;

using System.Globalization;
using System.Text.Json.Serialization;

/// <summary>
/// De donde sale un respaldo de una corrida.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupTargetSource
{
    /// <summary>
    /// Only Sistema targets with a catalog survive RemoveObsoleteTargets.
    /// </summary>
    Sistema,

    /// <summary>La estructura de datos de la aplicacion.</summary>
    Integraciones,

    /// <summary>Base que manda la licencia en línea (el mismo valor que Sistema).</summary>
    License = Sistema,
}

/// <summary>
/// A que base de datos apunta un respaldo: la base de Integraciones, una base
/// con licencia, o un catalogo. Lleva lo necesario para sacar su backup en
/// cualquiera de los motores que la aplicacion administra.
/// </summary>
public sealed class BackupTarget
{
    /// <summary>Identificador estable del respaldo.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Serialized by name through JsonStringEnumConverter, so renaming a member breaks saved
    /// configurations.
    /// </summary>
    public BackupTargetSource Source { get; set; }

    /// <summary>Nombre con que se lista el respaldo.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Id de la base con licencia; null si el respaldo no sale de una.</summary>
    public int? LicenseDatabaseId { get; set; }

    /// <summary>"local" o "cloud", como llega del registro de licencia.</summary>
    public string Location { get; set; } = "local";

    public BackupEngineKind Engine { get; set; }

    public string? CloudProvider { get; set; }

    public string? Notes { get; set; }

    /// <summary>Nombre del catalogo, si el respaldo es de uno.</summary>
    public string? CatalogName { get; set; }

    public string? FilePath { get; set; }

    public string? Host { get; set; }

    public int? Port { get; set; }

    public string? DatabaseName { get; set; }

    public string? Username { get; set; }

    public string? CredentialKey { get; set; }

    /// <summary>Motivo por el que no puede respaldarse en la corrida; null si el respaldo es posible.</summary>
    [JsonIgnore]
    public string? BlockedReason { get; set; }

    /// <summary>
    /// Not persisted: the blocked state is recomputed each run, and a null or empty reason means
    /// available.
    /// </summary>
    [JsonIgnore]
    public bool IsAvailable => string.IsNullOrEmpty(BlockedReason);

    /// <summary>
    /// Any casing of "cloud" counts; every other value, including empty, is local.
    /// </summary>
    public bool IsCloud => string.Equals(Location, "cloud", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any engine other than Access and SqlServer is shown as MySQL.
    /// </summary>
    public string EngineLabel => Engine switch
    {
        BackupEngineKind.Access => "Access",
        BackupEngineKind.SqlServer => "SQL Server",
        _ => "MySQL",
    };

    /// <summary>Donde vive la base, para mostrarlo junto con su nombre.</summary>
    public string DatabaseLabel =>
        Engine == BackupEngineKind.Access
            ? Path.GetFileName(FilePath ?? string.Empty)
            : DatabaseName + " en " + Host;

    /// <summary>
    /// Shallow copy; all members are strings, numbers or enums, so editing the clone leaves the
    /// original untouched.
    /// </summary>
    public BackupTarget Clone() => (BackupTarget)MemberwiseClone();
}

/// <summary>
/// Configuracion persistida de los respaldos automaticos de una empresa.
/// </summary>
public sealed class BackupJob
{
    /// <summary>
    /// Quita los respaldos que no son de Sistema o no tienen catalogo.
    /// Devuelve cuantos quito.
    /// </summary>
    public int RemoveObsoleteTargets() => Targets.RemoveAll(
        t => t.Source != BackupTargetSource.Sistema || string.IsNullOrWhiteSpace(t.CatalogName));

    /// <summary>
    /// Que se cambio respecto de lo guardado, en palabras, para informar la
    /// consecuencia de guardar. Si no cambio nada, vuelve vacio.
    /// </summary>
    public IReadOnlyList<string> DescribeChangesFrom(BackupJob? saved)
    {
        // An empty list means nothing changed, so callers can test Count.
        var changes = new List<string>();
        if (saved is null)
        {
            changes.Add("toda la configuración");
            return changes;
        }

        // Only keys are compared, so renaming a target or changing its connection does not count
        // as a selection change.
        var wasSelected = saved.Targets.Select(t => t.Key).ToHashSet();
        if (!Targets.Select(t => t.Key).ToHashSet().SetEquals(wasSelected))
        {
            changes.Add("las bases a respaldar");
        }

        // Folder comparison trims and ignores case; DriveRoot and DriveSubfolder are not compared.
        if (DestinationKind != saved.DestinationKind ||
            !string.Equals(DestinationFolder?.Trim(), saved.DestinationFolder?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            changes.Add("dónde se guardan");
        }

        if (KeepLast != saved.KeepLast || KeepDays != saved.KeepDays)
        {
            changes.Add("la retención (cantidad o días)");
        }

        // The schedule details are only compared when it stays enabled, so edits while disabled
        // are not reported.
        if (ScheduleEnabled != saved.ScheduleEnabled)
        {
            changes.Add(ScheduleEnabled ? "activar el backup automático" : "desactivar el backup automático");
        }
        else if (ScheduleEnabled && ScheduleDiffers(saved))
        {
            changes.Add("la programación del backup automático (frecuencia, hora o día)");
        }

        return changes;
    }

    /// <summary>
    /// Time is compared trimmed but exactly, so "2:00" and "02:00" differ. Only the field the
    /// frequency uses is checked, e.g. MonthDay only for Mensual.
    /// </summary>
    private bool ScheduleDiffers(BackupJob saved) =>
        Frequency != saved.Frequency ||
        !string.Equals(Time?.Trim(), saved.Time?.Trim(), StringComparison.Ordinal) ||
        Frequency switch
        {
            BackupFrequency.Semanal => WeekDay != saved.WeekDay,
            BackupFrequency.Quincenal => ScheduleStart.Date != saved.ScheduleStart.Date,
            BackupFrequency.Mensual => MonthDay != saved.MonthDay,
            _ => false,
        };

    /// <summary>Los respaldos elegidos.</summary>
    public List<BackupTarget> Targets { get; set; } = [];

    /// <summary>
    /// Legacy single-database fields; WhenWritingNull plus UpgradeLegacy nulling them means they
    /// disappear from the file on the next save.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackupEngineKind? Engine { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FilePath { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Host { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Port { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DatabaseName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CredentialKey { get; set; }

    public Guid CompanyId { get; set; }

    public string CompanyName { get; set; } = string.Empty;

    public BackupDestinationKind DestinationKind { get; set; }

    /// <summary>Carpeta de destino cuando el respaldo se guarda en una carpeta del equipo.</summary>
    public string DestinationFolder { get; set; } = string.Empty;

    /// <summary>Raiz de Google Drive, detectada o indicada por el usuario.</summary>
    public string DriveRoot { get; set; } = string.Empty;

    public string DriveSubfolder { get; set; } = "Backups Solvedex";

    public bool ScheduleEnabled { get; set; }

    public BackupFrequency Frequency { get; set; }

    public string Time { get; set; } = "02:00";

    public DayOfWeek WeekDay { get; set; }

    public int MonthDay { get; set; } = 1;

    /// <summary>
    /// Default evaluated when the object is created, so a new job starts on that day's date.
    /// </summary>
    public DateTime ScheduleStart { get; set; } = DateTime.Today;

    /// <summary>
    /// KeepDays defaults to 0 while KeepLast defaults to 30; both are compared in
    /// DescribeChangesFrom.
    /// </summary>
    public int KeepLast { get; set; } = 30;

    public int KeepDays { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string UpdatedBy { get; set; } = string.Empty;

    /// <summary>
    /// Convierte la configuracion escrita antes de los respaldos por origen: una
    /// sola base suelta con su motor pasa a ser una entrada de la lista. Asi
    /// guardar la configuracion nueva no pierde nada.
    /// </summary>
    public void UpgradeLegacy()
    {
        // Only converts when no list exists, so an already upgraded job is never duplicated. An
        // engine with neither path nor name adds nothing.
        if (Targets.Count == 0 && Engine is { } engine)
        {
            if (FilePath is not null || DatabaseName is not null)
            {
                Targets.Add(new BackupTarget
                {
                    Key = BackupTargetKeys.Integraciones,
                    Source = BackupTargetSource.Integraciones,
                    Name = engine == BackupEngineKind.Access
                        ? Path.GetFileNameWithoutExtension(FilePath ?? string.Empty)
                        : DatabaseName ?? string.Empty,
                    Engine = engine,
                    FilePath = FilePath,
                    Host = Host,
                    Port = Port,
                    DatabaseName = DatabaseName,
                    Username = Username,
                    CredentialKey = CredentialKey,
                });
            }
        }

        // Cleared in every case, even when no target was created, so legacy data without a file or
        // name is dropped.
        Engine = null;
        FilePath = Host = CredentialKey = Username = DatabaseName = null;
        Port = null;
    }
}

/// <summary>Clave de cada casilla del dialogo de backups.</summary>
public static class BackupTargetKeys
{
    public const string Integraciones = "integraciones";

    /// <summary>
    /// Invariant culture keeps the key free of group separators, e.g. 1234 gives "lic-1234".
    /// </summary>
    public static string ForLicense(int id) =>
        "lic-" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Trimmed and lower-cased, so " Ventas" and "ventas" share one key.
    /// </summary>
    public static string ForCatalog(string name) => "cat-" + name.Trim().ToLowerInvariant();
}

/// <summary>
/// Base de datos registrada en las licencias de la instalacion.
/// </summary>
public sealed record LicensedDatabase(
    int Id,
    string Name,
    string Type,
    string Location,
    string? CloudProvider,
    string? Path,
    string Notes);

/// <summary>
/// Resultado de consultar las bases de licencias: la lista y, si la consulta
/// falla, el motivo.
/// </summary>
public sealed class LicensedDatabasesResult
{
    public bool Success { get; init; }

    public IReadOnlyList<LicensedDatabase> Databases { get; init; } = [];

    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Como pregunta una instalacion por sus bases de licencias: la direccion del
/// API y el token.
/// </summary>
public sealed record LicenseApiAccess(string ApiUrl, string Token);

/// <summary>Una corrida de respaldo, para la pestana de historial.</summary>
public sealed class BackupRecord
{
    /// <summary>
    /// A new id is generated on construction; deserialization then overwrites it with the stored
    /// value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime StartedAt { get; set; }

    public DateTime? FinishedAt { get; set; }

    /// <summary>Manual o Programado.</summary>
    public string Trigger { get; set; } = "Manual";

    public BackupEngineKind Engine { get; set; }

    public string Database { get; set; } = string.Empty;

    public bool Succeeded { get; set; }

    public string? FilePath { get; set; }

    public long? SizeBytes { get; set; }

    public string? Method { get; set; }

    public string? Message { get; set; }

    /// <summary>Resultado de la prueba de restauracion: true, false o null si no se hizo.</summary>
    public bool? Verified { get; set; }

    public string? VerificationMessage { get; set; }

    /// <summary>
    /// Captured when the object is created, so it records the machine that built the record unless
    /// a stored value replaces it.
    /// </summary>
    public string Machine { get; set; } = Environment.MachineName;

    public string User { get; set; } = Environment.UserName;

    /// <summary>Si la retencion borro el archivo despues de creado.</summary>
    public bool FileDeleted { get; set; }

    public DateTime? DeletedAt { get; set; }

    public string? DeletedReason { get; set; }

    /// <summary>
    /// Deletion only counts for a successful run; a failed run with FileDeleted set still reads as
    /// "Error".
    /// </summary>
    [JsonIgnore]
    public bool IsDeleted => Succeeded && FileDeleted;

    /// <summary>Nombres de los archivos que la retencion borro al recortar.</summary>
    [JsonIgnore]
    public List<string> RetentionDeletedFiles { get; set; } = [];

    public string Result => Succeeded
        ? (FileDeleted ? "Eliminada" : "Correcto")
        : "Error";

    public string Detail
    {
        get
        {
            if (Succeeded)
            {
                // Example: "C:\b\x.bak — eliminada el 05/03/2024 10:15: retención". Invariant
                // culture keeps the slash separator fixed.
                return FileDeleted
                    ? $"{FilePath} — eliminada{(DeletedAt is { } at ? " el " + at.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) : string.Empty)}" +
                        (string.IsNullOrWhiteSpace(DeletedReason) ? string.Empty : $": {DeletedReason}")
                    : (FilePath ?? string.Empty) + (string.IsNullOrWhiteSpace(Message) ? string.Empty : " — " + Message);
            }

            return Message ?? string.Empty;
        }
    }

    [JsonIgnore]
    public string VerificationLabel => Verified switch
    {
        true => "✔ " + (VerificationMessage ?? "Se puede leer"),
        false => "✖ " + (VerificationMessage ?? "No se puede leer"),
        _ => string.IsNullOrWhiteSpace(VerificationMessage) ? string.Empty : "– " + VerificationMessage,
    };

    public string SizeLabel => SizeBytes is { } b ? FormatSize(b) : string.Empty;

    /// <summary>Tamano de un archivo en KB, MB o GB.</summary>
    public static string FormatSize(long b) =>
        b < 1024L * 1024 * 1024 ? (b < 1024L * 1024 ? $"{Math.Max(1L, b / 1024):N0} KB" : $"{b / 1024d / 1024d:N1} MB") : $"{b / 1024d / 1024d / 1024d:N2} GB";
}

/// <summary>
/// Lo que muestra el dialogo de Opciones · Respaldos: la configuracion guardada
/// de la empresa abierta y, entre otros, su historial de corridas.
/// </summary>
public sealed class BackupOverview
{
    public BackupJob? Job { get; init; }

    public IReadOnlyList<BackupTarget> AvailableTargets { get; init; } = [];

    public IReadOnlyList<BackupRecord> History { get; init; } = [];

    public bool FromLicense { get; init; }

    public string? CatalogNote { get; init; }

    public bool TaskRegistered { get; init; }
}
