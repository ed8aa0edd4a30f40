/*
 * Loads the saved master-database settings into editable properties and compares each edit with
 * that saved snapshot to decide whether the user must confirm. Changes are written back through
 * AppSettingsWriter. It also lists each company's database from the master context, and it can
 * move or relink file-based company databases and a file-based master, always copying and
 * validating the copy before any path changes. LoadAsync has to run first, because it fills the
 * _saved* fields that IsChangingProvider, IsChangingLocation, MasterMoveBlocker and
 * LoadCompaniesAsync read. The move and relink methods do not repeat the permission and provider
 * checks of RelocateBlocker and MasterMoveBlocker, so the caller has to run those first.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Configuration;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Utilitarios → Base de datos: el motor y la ubicación de la base principal (Database:Provider y
/// MasterDatabase del archivo de sobrescritura, vía <see cref="AppSettingsWriter"/>), y dónde vive la
/// base de cada empresa. Mover o cambiar de archivo solo se puede con bases de Access.
/// </summary>
public partial class DatabaseSettingsViewModel : ObservableObject
{
    /// <summary>Clave del baúl de credenciales con la contraseña del servidor de la base principal.</summary>
    public const string MasterPasswordCredentialKey = "Solvedex:MySQL:Master";

    /// <summary>
    /// Each database or service call creates its own scope and disposes it at the end, so no
    /// resolved service outlives one operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Supplies the permission check and the id of the company open on this PC.
    /// </summary>
    private readonly ICompanyContext _companyContext;

    // Lo que está guardado, para saber si el usuario cambia de motor o de ubicación.
    private DatabaseProvider _savedProvider;
    private string _savedHost = string.Empty;
    /// <summary>
    /// The port is kept as text so it compares directly with the Port box; Same trims both sides,
    /// so a saved 5000 and a typed " 5000 " count as unchanged.
    /// </summary>
    private string _savedPort = string.Empty;
    private string _savedDatabase = string.Empty;
    private string _savedFilePath = string.Empty;

    /// <summary>
    /// Nothing is read here; the properties stay empty until LoadAsync runs.
    /// </summary>
    public DatabaseSettingsViewModel(IServiceScopeFactory scopeFactory, ICompanyContext companyContext)
    {
        _scopeFactory = scopeFactory;
        _companyContext = companyContext;
    }

    /// <summary>
    /// LoadCompaniesAsync clears and refills this collection on every load, move and relink.
    /// </summary>
    public ObservableCollection<CompanyDatabaseRow> CompanyDatabases { get; } = [];

    /// <summary>
    /// Switching the provider changes which fields apply and, when it differs from _savedProvider,
    /// turns on the confirmation requirement.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMySql), nameof(IsSqlServer), nameof(IsAccess), nameof(IsServerProvider),
        nameof(IsChangingProvider), nameof(IsChangingLocation), nameof(RequiresConfirmation))]
    private DatabaseProvider selectedProvider;

    /// <summary>
    /// Host, port and database name only count as a location change while a server provider is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangingLocation), nameof(RequiresConfirmation))]
    private string host = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangingLocation), nameof(RequiresConfirmation))]
    private string port = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangingLocation), nameof(RequiresConfirmation))]
    private string databaseName = string.Empty;

    /// <summary>
    /// Username and SSL take no part in the location comparison, so editing only these needs no
    /// confirmation.
    /// </summary>
    [ObservableProperty] private string username = string.Empty;
    [ObservableProperty] private bool useSsl;

    /// <summary>
    /// The file path only counts as a location change while a file-based provider is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangingLocation), nameof(RequiresConfirmation))]
    private string filePath = string.Empty;

    /// <summary>«Entiendo que no se copia nada»: hace falta para cambiar de motor o de ubicación.</summary>
    [ObservableProperty] private bool confirmationOk;

    /// <summary>Ruta de la base principal de Access que se está usando.</summary>
    [ObservableProperty] private string currentMasterPath = string.Empty;

    /// <summary>
    /// Holds the validation problem or the company and user counts of an Access master, and stays
    /// empty for server providers.
    /// </summary>
    [ObservableProperty] private string masterInfo = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    public bool IsMySql => SelectedProvider == DatabaseProvider.MySql;
    public bool IsSqlServer => SelectedProvider == DatabaseProvider.SqlServer;
    public bool IsAccess => SelectedProvider == DatabaseProvider.Access;
    /// <summary>
    /// Any provider that needs no file path is treated as a server, so this is the single switch
    /// between the two forms and the two save paths.
    /// </summary>
    public bool IsServerProvider => !DatabaseConnectionStringBuilder.RequiresFilePath(SelectedProvider);

    /// <summary>Cambiar de motor, de ubicación o mover bases es tarea de quien administra las empresas.</summary>
    public bool CanChangeEngine => _companyContext.HasPermission("Empresas.Crear");

    /// <summary>
    /// _savedProvider is a plain field, so changing it raises no notification; LoadAsync raises the
    /// dependent ones itself.
    /// </summary>
    public bool IsChangingProvider => SelectedProvider != _savedProvider;

    /// <summary>Apunta a otra base: otro archivo, otro servidor u otro motor.</summary>
    public bool IsChangingLocation => IsChangingProvider || (IsServerProvider
        ? !Same(Host, _savedHost) || !Same(Port, _savedPort) || !Same(DatabaseName, _savedDatabase)
        : !SamePath(FilePath, _savedFilePath));

    /// <summary>
    /// IsChangingLocation already includes a provider change, so both conditions lead to the same
    /// result.
    /// </summary>
    public bool RequiresConfirmation => IsChangingProvider || IsChangingLocation;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The snapshot below is filled before the bound properties so that each setter's
        // notifications compare against the new saved values.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var saved = AppSettingsWriter.ReadMasterDatabase();
            _savedProvider = saved.Provider;
            _savedHost = saved.Host;
            // The stored port is numeric and becomes text here, e.g. 5000 becomes "5000".
            _savedPort = saved.Port.ToString();
            _savedDatabase = saved.Database;
            _savedFilePath = saved.FilePath;

            SelectedProvider = saved.Provider;
            Host = saved.Host;
            Port = _savedPort;
            DatabaseName = saved.Database;
            Username = saved.Username;
            UseSsl = saved.UseSsl;
            FilePath = saved.FilePath;
            CurrentMasterPath = saved.FilePath;
            // Clears a confirmation ticked for an earlier edit so it does not carry over to this
            // load.
            ConfirmationOk = false;
            // When the reloaded values equal the current ones the setters raise nothing, yet the
            // snapshot may have changed, so the dependent flags are refreshed explicitly.
            OnPropertyChanged(nameof(IsChangingProvider));
            OnPropertyChanged(nameof(IsChangingLocation));
            OnPropertyChanged(nameof(RequiresConfirmation));

            if (saved.Provider == DatabaseProvider.Access)
            {
                // Only an Access master can be checked from this PC; a null Problem gives a
                // summary such as "3 empresa(s), 5 usuario(s).".
                var check = await MasterDatabaseFile.ValidateAccessAsync(saved.FilePath);
                MasterInfo = check.Problem ?? $"{check.Companies} empresa(s), {check.Users} usuario(s).";
            }
            else
            {
                MasterInfo = string.Empty;
            }

            // Runs after the snapshot because LoadCompaniesAsync decides between file rows and
            // server rows from _savedProvider.
            await LoadCompaniesAsync();
        }
        catch (Exception ex)
        {
            // Failures from the settings read, the validation or the company query all end here,
            // and the finally block always clears IsBusy.
            Log.Error(ex, "Error al cargar la configuración de la base de datos");
            ErrorMessage = "No se pudo leer la configuración de la base de datos: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Guarda motor y ubicación de la base principal. Devuelve el error a mostrar, o null.</summary>
    public async Task<string?> SaveAsync(string password)
    {
        // Errors are returned to the caller rather than put into ErrorMessage or StatusMessage,
        // which are only cleared here.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // Permission is checked before confirmation, and neither check applies when only the
        // username, SSL or password changed.
        if (RequiresConfirmation && !CanChangeEngine)
            return "Tu usuario no tiene permiso para cambiar el motor o la ubicación de la base de datos.";
        if (RequiresConfirmation && !ConfirmationOk)
            return "Marca la casilla de confirmación: el cambio no copia ningún dato.";

        try
        {
            // The branch follows the selected provider, not the saved one, so switching engines
            // saves the new engine's fields.
            if (!IsServerProvider)
            {
                if (string.IsNullOrWhiteSpace(FilePath))
                    return "Elige el archivo de la base de datos.";
                // An existing file must be a Solvedex master; a new name is created empty at the next start.
                if (File.Exists(FilePath))
                {
                    // Only an existing file is validated; a name that does not exist yet passes
                    // straight to the settings write.
                    var check = await MasterDatabaseFile.ValidateAccessAsync(FilePath);
                    if (check.Problem is not null) return check.Problem;
                }

                AppSettingsWriter.UpdateMasterDatabaseAccess(FilePath.Trim());
            }
            else
            {
                // Blank host, database or user is rejected before anything is written.
                if (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(DatabaseName) || string.IsNullOrWhiteSpace(Username))
                    return "Completa servidor, base de datos y usuario.";
                // The port must parse as a positive integer: "abc" and "0" are rejected, "5000"
                // passes.
                if (!int.TryParse(Port, out var portNumber) || portNumber <= 0)
                    return "El puerto tiene que ser un número.";

                // The settings are written before the password is stored, so if storing the secret
                // throws, the new settings are already in place and the catch reports the failure.
                AppSettingsWriter.UpdateMasterDatabase(SelectedProvider, Host.Trim(), portNumber, DatabaseName.Trim(), Username.Trim(), UseSsl);
                // An empty password leaves the stored secret as it is; only a non-empty one is
                // written under MasterPasswordCredentialKey.
                if (password.Length > 0)
                {
                    using var scope = _scopeFactory.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<ICredentialStore>().SetSecretAsync(MasterPasswordCredentialKey, password);
                }
            }

            // The snapshot is not updated after a save, so until LoadAsync runs again, changes are
            // still measured against the previously loaded values.
            Log.Information("Base de datos: guardado {Provider} (antes {Old}) desde {Pc}", SelectedProvider, _savedProvider, Environment.MachineName);
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al guardar la configuración de la base de datos");
            return "No se pudo guardar: " + ex.Message;
        }
    }

    /// <summary>Motivo por el que la base de una empresa no se puede mover ni cambiar de archivo, o null.</summary>
    public string? RelocateBlocker(CompanyDatabaseRow row)
    {
        // The checks run in this order: permission, then a file-based database, then not the
        // company open in this session.
        if (!CanChangeEngine)
            return "Tu usuario no tiene permiso para mover bases de empresas.";
        if (!row.CanRelocate)
            return "Solo la base de una empresa en Access (un archivo) se puede mover o cambiar de archivo.";
        if (row.CompanyId == _companyContext.CompanyId)
            return $"{row.Name} es la empresa abierta en esta PC: entra a otra empresa para mover su base.";
        return null;
    }

    /// <summary>Motivo por el que la base principal no se puede mover, o null.</summary>
    public string? MasterMoveBlocker()
    {
        // Uses the saved provider, not the selected one, so unsaved edits in the form do not
        // affect whether the master can be moved.
        if (!CanChangeEngine)
            return "Tu usuario no tiene permiso para mover la base principal.";
        if (_savedProvider != DatabaseProvider.Access)
            return "La base principal está en un servidor: solo una base principal de Access (un archivo) se mueve desde aquí.";
        if (!File.Exists(CurrentMasterPath))
            return $"No se encuentra la base principal en {CurrentMasterPath}.";
        return null;
    }

    /// <summary>Copia la base de la empresa a la carpeta, comprueba que la copia abre y recién entonces cambia la ruta.</summary>
    public async Task<(bool Ok, string Message)> MoveCompanyDatabaseAsync(CompanyDatabaseRow row, string folder)
    {
        // The file name is kept and only the folder changes, e.g. D:\a\emp.accdb moved to E:\b
        // becomes E:\b\emp.accdb.
        var source = row.Location;
        var target = Path.Combine(folder, Path.GetFileName(source));
        if (!File.Exists(source))
            return (false, $"No se encuentra el archivo {source}. Usa «Usar otro archivo» si la base está en otro lugar.");
        // Compares full, normalised paths case-insensitively, so a relative or differently cased
        // folder that resolves to the same place is caught.
        if (SamePath(source, target))
            return (false, "La base ya está en esa carpeta.");
        // An existing file in the target folder is never overwritten.
        if (File.Exists(target))
            return (false, $"En la carpeta nueva ya hay un archivo {Path.GetFileName(target)}. Elige otra carpeta.");
        // Refuses a database that is in use before copying anything, naming the machines when
        // MachinesInLockFile reports any.
        if (CompanyDatabaseFile.IsInUse(source))
            return (false, InUseMessage($"La base de {row.Name} está abierta", source));

        IsBusy = true;
        try
        {
            // Copies rather than moves, so the source stays as a backup; File.Copy without
            // overwrite also throws if the target appears in the meantime.
            await Task.Run(() => File.Copy(source, target));
            // A null result means the copy opened as a company database.
            var problem = await CompanyDatabaseFile.ValidateAccessAsync(target);
            if (problem is not null)
            {
                // Removes the unusable copy so the same folder can be chosen again.
                TryDelete(target);
                return (false, "La copia no abre, no se cambió nada: " + problem);
            }

            using var scope = _scopeFactory.CreateScope();
            // The stored path changes only after a valid copy exists. If this call throws, the
            // copy stays at the target and the company keeps its old path.
            await scope.ServiceProvider.GetRequiredService<ICompanyAdminService>().UpdateCompanyDatabasePathAsync(row.CompanyId, target);
            // The rows are rebuilt so the list shows the new path and file details.
            await LoadCompaniesAsync();
            return (true, $"Listo: la base de {row.Name} está ahora en {target}. El archivo anterior quedó como respaldo en {source}.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Base de empresa: no se pudo mover {Source} a {Target}", source, target);
            return (false, "No se pudo mover la base: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Hace que la empresa use otro archivo, si es una base de empresa de Solvedex que abre.</summary>
    public async Task<(bool Ok, string Message)> RelinkCompanyDatabaseAsync(CompanyDatabaseRow row, string file)
    {
        // Nothing is copied and no in-use check is made; the chosen file only has to validate
        // before the company's path is switched to it.
        IsBusy = true;
        try
        {
            var problem = await CompanyDatabaseFile.ValidateAccessAsync(file);
            if (problem is not null)
                return (false, problem);

            using var scope = _scopeFactory.CreateScope();
            // Runs only when the validation returned no problem.
            await scope.ServiceProvider.GetRequiredService<ICompanyAdminService>().UpdateCompanyDatabasePathAsync(row.CompanyId, file);
            await LoadCompaniesAsync();
            return (true, $"Listo: {row.Name} usa ahora {file}.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Base de empresa: no se pudo cambiar {Company} a {File}", row.Name, file);
            return (false, "No se pudo cambiar el archivo: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copia la base principal a la carpeta, comprueba que abre, cambia la ruta de esta PC y deja el
    /// aviso de traslado junto a la vieja para que las demás PCs pasen solas a la nueva.
    /// </summary>
    public async Task<(bool Ok, string Message)> MoveMasterDatabaseAsync(string folder)
    {
        // Uses the current master path, which LoadAsync and a previous move keep in step with the
        // saved settings.
        var source = CurrentMasterPath;
        // The file name is kept and only the folder changes, as for company databases.
        var target = Path.Combine(folder, Path.GetFileName(source));
        if (SamePath(source, target))
            return (false, "La base principal ya está en esa carpeta.");
        if (File.Exists(target))
            return (false, $"En la carpeta nueva ya hay un archivo {Path.GetFileName(target)}. Elige otra carpeta.");

        // Machine names read by MachinesInLockFile for the master, minus this PC's own name
        // compared case-insensitively, so only other PCs block the move.
        var others = MasterDatabaseFile.MachinesInLockFile(source)
            .Where(m => !string.Equals(m, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (others.Count > 0)
            return (false, $"Solvedex está abierto en: {string.Join(", ", others)}. Ciérralo en esas PCs y vuelve a intentar.");

        IsBusy = true;
        try
        {
            // This PC keeps the master open; pooled connections are released and the file is read
            // with shared access.
            CompanyDatabaseFile.ReleasePooledConnections();
            // The source is opened read-only while allowing others to read and write, and
            // CreateNew throws if the target exists by the time of the copy.
            await Task.Run(() =>
            {
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                input.CopyTo(output);
            });

            // The copy must open as a master before any setting or redirect is written.
            var check = await MasterDatabaseFile.ValidateAccessAsync(target);
            if (check.Problem is not null)
            {
                TryDelete(target);
                return (false, "La copia no abre, no se cambió nada: " + check.Problem);
            }

            // This PC's settings are written first and the redirect next to the old file second;
            // if the redirect write throws, this PC already points to the target and the catch
            // still reports failure.
            AppSettingsWriter.UpdateMasterDatabaseAccess(target);
            MasterDatabaseFile.WriteRedirect(source, target);
            Log.Information("Base maestra: movida de {Source} a {Target} desde {Pc}", source, target, Environment.MachineName);
            // Updating the snapshot together with the displayed path keeps the moved location from
            // counting as an unconfirmed location change.
            _savedFilePath = target;
            CurrentMasterPath = target;
            FilePath = target;
            return (true, $"La base principal está ahora en {target}. El archivo anterior quedó como respaldo en {source}.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Base maestra: no se pudo mover {Source} a {Target}", source, target);
            return (false, "No se pudo mover la base principal: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads every company from the master context without tracking, ordered by RazonSocial, and
    /// builds one row each. The row's shape depends on the master's saved provider.
    /// </summary>
    private async Task LoadCompaniesAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var companies = await scope.ServiceProvider.GetRequiredService<MasterDbContext>().Companies
            .AsNoTracking()
            .OrderBy(c => c.RazonSocial)
            .ToListAsync();

        // With a file-based master, each company's DatabaseName holds its file path, which is why
        // FileInfo is built from it below.
        var files = DatabaseConnectionStringBuilder.RequiresFilePath(_savedProvider);
        CompanyDatabases.Clear();
        foreach (var c in companies)
        {
            if (!files)
            {
                // Server-hosted databases are not checked from here and are always shown with the
                // Warning state.
                CompanyDatabases.Add(new CompanyDatabaseRow(c.RazonSocial, c.RUC, $"{c.Host}:{c.Port} · {c.DatabaseName}",
                    $"Usuario {c.DatabaseUsername}", c.IsActive, CompanyCheckState.Warning, "en el servidor (no se comprueba aquí)", c.Id));
                continue;
            }

            var file = new FileInfo(c.DatabaseName);
            // Sizes are in MiB with one decimal, e.g. 5,242,880 bytes / 1048576 = 5.0 MB. Missing
            // files still allow relocation, so a new file can be linked.
            CompanyDatabaseRow row = file.Exists
                ? new(c.RazonSocial, c.RUC, file.FullName, $"{file.Length / 1048576.0:N1} MB · modificada {file.LastWriteTime:dd/MM/yyyy HH:mm}",
                    c.IsActive, CompanyCheckState.Ok, "encontrada", c.Id, CanRelocate: true)
                : new(c.RazonSocial, c.RUC, c.DatabaseName, "Esta PC no ve el archivo.",
                    c.IsActive, CompanyCheckState.Missing, "no se encuentra", c.Id, CanRelocate: true);
            CompanyDatabases.Add(row);
        }
    }

    /// <summary>
    /// Names the machines found by MachinesInLockFile for the path, or falls back to a generic
    /// message when none are found.
    /// </summary>
    private static string InUseMessage(string what, string path)
    {
        var machines = MasterDatabaseFile.MachinesInLockFile(path);
        return machines.Count > 0
            ? $"{what} en: {string.Join(", ", machines)}. Ciérrala ahí y vuelve a intentar."
            : $"{what} en alguna PC. Ciérrala y vuelve a intentar.";
    }

    /// <summary>
    /// Only I/O and access errors are swallowed and logged; any other exception reaches the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "No se pudo borrar la copia {Path}", path);
        }
    }

    /// <summary>
    /// Trims both values and ignores case, so " Srv " equals "srv".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank values fall back to text comparison; otherwise both paths are resolved, so
    /// C:\data\..\db\m.accdb equals c:\db\M.accdb. Paths that cannot be resolved also fall back to
    /// text comparison.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return Same(a, b);
        try
        {
            return string.Equals(Path.GetFullPath(a.Trim()), Path.GetFullPath(b.Trim()), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Same(a, b);
        }
    }
}
