using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Solvedex.Persistence.Integrations;
using Serilog;

namespace Solvedex.Persistence.Backups;

/// <summary>
/// Motor que lee la lista de bases de datos que manda la licencia en línea y hace el backup de cada una.
/// El usuario y la contraseña de cada base se sacan del catálogo local de FENRINO antes de respaldar.
/// </summary>
public class BackupService : IBackupService
{
    private readonly ICompanyContext _companyContext;
    private readonly ICredentialStore _credentialStore;
    private readonly ILicenseBackupCatalogService _catalog;

    public BackupService(ICompanyContext companyContext, ICredentialStore credentialStore, ILicenseBackupCatalogService catalog)
    {
        _companyContext = companyContext;
        _credentialStore = credentialStore;
        _catalog = catalog;
    }

    public async Task<BackupOverview> GetOverviewAsync(LicenseApiAccess? license, CancellationToken cancellationToken = default)
    {
        var companyId = _companyContext.CompanyId;
        var job = BackupStore.LoadJob(companyId);

        var (available, fromLicense, note) = await GetAvailableTargetsAsync(license, job, cancellationToken);
        // El registro pudo haber cambiado borrando archivos por la retención: se refresca antes de mostrarlo.
        var history = await Task.Run(() => BackupStore.RefreshDeleted(companyId), cancellationToken);

        return new BackupOverview
        {
            Job = job,
            AvailableTargets = available,
            FromLicense = fromLicense,
            CatalogNote = note,
            History = history,
            TaskRegistered = job != null && await Task.Run(() => BackupScheduler.Exists(job), cancellationToken)
        };
    }

    /// <summary>
    /// Guarda la configuración y registra la tarea del Programador. Una base solo se acepta si hoy aparece en la
    /// licencia en línea; la del registro guardado se acepta aun sin conexión para no perder la selección.
    /// </summary>
    public async Task<string?> SaveAsync(BackupJob job, LicenseApiAccess? license, CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        var saved = BackupStore.LoadJob(_companyContext.CompanyId);

        var (available, _, note) = await GetAvailableTargetsAsync(license, saved, cancellationToken);

        var targets = new List<BackupTarget>();
        foreach (var chosen in job.Targets)
        {
            // A chosen database must be in the current offer; when the license cannot be read, the
            // offer is the saved selection, so a saved choice still passes offline while a new one
            // fails.
            var candidate = available.FirstOrDefault(t => t.Key == chosen.Key)
                            ?? throw new InvalidOperationException(
                                $"La base «{chosen.Name}» ya no está en tu licencia. {note}".Trim());
            if (!candidate.IsAvailable)
                throw new InvalidOperationException($"No se puede respaldar «{candidate.Name}»: {candidate.BlockedReason}");

            // The clone is what gets the catalog credentials and is saved, so the offered list and
            // the saved entry are never changed through the chosen object.
            var target = candidate.Clone();
            await ApplyCatalogCredentialsAsync(target, cancellationToken);
            // A database reached twice, by the same key or by the same server and database under
            // another entry, is kept only once, the first time it appears, so one run never backs
            // it up twice.
            if (!targets.Any(t => t.Key == target.Key || BackupTargets.SameServerDatabase(t, target)))
                targets.Add(target);
        }

        if (targets.Count == 0)
            throw new InvalidOperationException("Marca al menos una base de datos para respaldar.");

        // La ruta se comprueba ANTES de registrar la tarea, para no dejar un backup programado hacia
        // una carpeta inválida.
        var destinationError = await Task.Run(() => PrepareDestination(job), cancellationToken);
        if (destinationError != null)
            throw new InvalidOperationException(destinationError);

        if (job.ScheduleEnabled && BackupScheduler.ParseTime(job.Time) == null)
            throw new InvalidOperationException("Escribe la hora del backup automático como HH:mm, por ejemplo 02:00 o 21:30.");
        // Checked after the destination has been prepared, so an invalid count can leave the
        // destination fields on the incoming job already rewritten even though nothing is saved.
        if (job.KeepLast is < 1 or > 999)
            throw new InvalidOperationException("La cantidad de backups a conservar debe estar entre 1 y 999.");
        // Zero is allowed here and means no deletion by age, although the message speaks of a
        // range starting at 1.
        if (job.KeepDays is < 0 or > 3650)
            throw new InvalidOperationException("Los días para borrar backups antiguos deben estar entre 1 y 3650 (o 0 para no borrar por antigüedad).");

        job.Targets = targets;
        job.CompanyId = _companyContext.CompanyId;
        // The month day is forced into 1 to 28, for example 31 becomes 28, so every month has that
        // day.
        job.MonthDay = Math.Clamp(job.MonthDay, 1, 28);
        job.UpdatedAt = DateTime.Now;
        job.UpdatedBy = Environment.UserName;
        // The configuration is saved before the task is registered, so a scheduling failure does
        // not throw; it only turns into the returned warning.
        BackupStore.SaveJob(job);

        // Registrar la tarea puede tardar: se hace fuera del hilo de la interfaz.
        var scheduling = await Task.Run(() => job.ScheduleEnabled
            ? BackupScheduler.Register(job)
            : BackupScheduler.Unregister(job), cancellationToken);
        // The scheduler message is lowered at its first letter to follow "pero", for example "No
        // se pudo..." becomes "...pero no se pudo...". Null means everything was saved and
        // scheduled.
        return scheduling == null ? null : $"La configuración se guardó, pero {char.ToLower(scheduling[0])}{scheduling[1..]}";
    }

    /// <summary>
    /// Deja la carpeta de destino lista para escribir. Con «Google Drive» la ruta se arma dentro de la raíz
    /// de Drive ya guardada en la configuración, que debe existir en esta PC.
    /// </summary>
    public static string? PrepareDestination(BackupJob job)
    {
        if (job.DestinationKind == BackupDestinationKind.GoogleDrive)
        {
            var detected = (job.DriveRoot ?? string.Empty).Trim();
            // An empty or missing Drive root stops here with the message and leaves the job
            // unchanged.
            if (detected.Length == 0 || !Directory.Exists(detected))
                return "No se encontró la carpeta de Google Drive para escritorio en esta PC. " +
                       "Instala «Google Drive para escritorio» (drive.google.com/drive/download), " +
                       "inicia sesión con tu cuenta y pulsa el botón de actualizar; o elige «Carpeta de esta PC o de la red».";

            // The trimmed root and the cleaned subfolder are written back into the job, so the
            // saved configuration holds the final path that was checked.
            job.DriveRoot = detected;
            job.DriveSubfolder = string.IsNullOrWhiteSpace(job.DriveSubfolder)
                ? "Backups Solvedex"
                : BackupEngine.SafeName(job.DriveSubfolder);
            job.DestinationFolder = GoogleDriveLocator.Combine(detected, job.DriveSubfolder);
        }
        else
        {
            // A null local folder becomes empty text, so validation always receives a string.
            job.DestinationFolder = job.DestinationFolder?.Trim() ?? string.Empty;
        }

        return BackupEngine.ValidateDestination(job.DestinationFolder, true);
    }

    /// <summary>Hace el backup de todas las bases de la configuración guardada, ahora mismo.</summary>
    public async Task<IReadOnlyList<BackupRecord>> RunNowAsync(CancellationToken cancellationToken = default)
    {
        EnsurePermission();
        var job = BackupStore.LoadJob(_companyContext.CompanyId);
        if (job == null || job.Targets.Count == 0)
            throw new InvalidOperationException("Primero elige las bases y la carpeta de destino y pulsa «Guardar configuración».");

        return await Task.Run(() => RunAllAsync(job, _credentialStore, "Manual", cancellationToken), cancellationToken);
    }

    /// <summary>Hace el backup de cada base registrada y guarda cada resultado en el registro.</summary>
    internal static async Task<IReadOnlyList<BackupRecord>> RunAllAsync(
        BackupJob job,
        ICredentialStore? credentialStore,
        string trigger,
        CancellationToken cancellationToken)
    {
        var records = new List<BackupRecord>();
        foreach (var target in job.Targets)
        {
            // Cancellation is checked only between databases, so records already appended to the
            // history stay there.
            cancellationToken.ThrowIfCancellationRequested();
            var record = await BackupEngine.RunAsync(job, target, credentialStore, trigger, cancellationToken);
            // A history write failure does not lose the backup result: it is logged and added to
            // the message, and the run goes on with the next database.
            try
            {
                BackupStore.AppendHistory(job.CompanyId, record);
                BackupStore.MarkDeleted(job.CompanyId, record.RetentionDeletedFiles, "lo borró la retención de Solvedex (backup antiguo).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error(ex, "No se pudo anotar el backup de {Database} en el registro", record.Database);
                record.Message = $"{record.Message} No se pudo anotar en el registro: {ex.Message}".Trim();
            }
            records.Add(record);
        }
        return records;
    }

    /// <summary>
    /// Bases que se ofrecen para elegir. La lista de la licencia manda; sin ella se muestran las ya guardadas.
    /// </summary>
    private async Task<(IReadOnlyList<BackupTarget> targets, bool fromLicense, string note)> GetAvailableTargetsAsync(
        LicenseApiAccess? license,
        BackupJob? saved,
        CancellationToken cancellationToken)
    {
        // Only entries that came from the license are reused as the fallback offer, each cloned.
        var savedTargets = saved?.Targets
            .Where(t => t.Source == BackupTargetSource.License)
            .Select(t => t.Clone())
            .ToList() ?? new List<BackupTarget>();

        if (license == null)
            return (savedTargets, false,
                "No hay licencia en línea para consultar las bases autorizadas." +
                (savedTargets.Count > 0 ? " Se muestran las bases ya guardadas." : string.Empty));

        var result = await _catalog.GetDatabasesAsync(license.ApiUrl, license.Token, cancellationToken);
        if (!result.Success)
            return (savedTargets, false,
                $"No se pudo consultar las bases de tu licencia ({result.ErrorMessage})." +
                (savedTargets.Count > 0 ? " Se muestran las bases ya guardadas." : string.Empty));

        // An empty list from the license is taken as the answer, with fromLicense true, so saved
        // entries are not offered and none can be saved.
        if (result.Databases.Count == 0)
            return (Array.Empty<BackupTarget>(), true,
                "Tu licencia todavía no tiene bases de datos definidas para backup, así que no hay nada que respaldar. " +
                "Pide que las definan en el panel de licencias.");

        var companyId = _companyContext.CompanyId;
        // The FENRINO catalog is read once for all databases, off the calling thread.
        var (catalog, targets, skipped) = await Task.Run(() =>
        {
            var read = FenrinoCompanyCatalog.Read(null);
            var found = new List<BackupTarget>();
            var unknown = new List<string>();
            foreach (var database in result.Databases)
            {
                // A database whose type is not recognized comes back null and is listed by name
                // and type in the note instead of being offered.
                var target = BackupTargets.FromLicense(database, companyId, read.Companies, read.Error);
                if (target != null)
                    found.Add(target);
                else
                    unknown.Add($"{database.Name} (tipo «{database.Type}»)");
            }
            return (read, found, unknown);
        }, cancellationToken);

        var notes = new List<string>
        {
            "Estas son las bases que manda tu licencia. Solo se respaldan las que también están en el catálogo de FENRINO de esta PC."
        };
        var notOnThisPc = targets.Count(t => !t.IsAvailable);
        // The count of databases missing from this PC is only shown when the catalog was read;
        // otherwise the catalog error explains it.
        if (notOnThisPc > 0 && catalog.Success)
            notes.Add($"{notOnThisPc} no está(n) en el catálogo de esta PC y no se pueden marcar.");
        if (!catalog.Success)
            notes.Add(catalog.Error);
        if (skipped.Count > 0)
            notes.Add("No se reconoce el tipo de: " + string.Join(", ", skipped) + ".");

        return (targets, true, string.Join(" ", notes));
    }

    /// <summary>
    /// Al respaldar una base, el usuario y la contraseña se sacan del catálogo de FENRINO.
    /// </summary>
    private async Task ApplyCatalogCredentialsAsync(BackupTarget target, CancellationToken cancellationToken)
    {
        // A Firebird file or a target with no credential key needs no password from the catalog.
        if (target.Engine == BackupEngineKind.FirebirdFile || string.IsNullOrWhiteSpace(target.CredentialKey))
            return;

        var catalog = await Task.Run(() => FenrinoCompanyCatalog.Read(null), cancellationToken);
        var company = string.IsNullOrWhiteSpace(target.CatalogName)
            ? null
            : catalog.Companies.FirstOrDefault(c =>
                c.Engine != FenrinoDatabaseType.Access && string.Equals(c.Name, target.CatalogName, StringComparison.OrdinalIgnoreCase));

        if (company != null)
        {
            target.Username = company.Username;
            // A password found in the catalog replaces the stored secret; with none, the stored
            // secret is used.
            if (!string.IsNullOrEmpty(company.Password))
            {
                await _credentialStore.SetSecretAsync(target.CredentialKey, company.Password, cancellationToken);
                return;
            }
        }

        var stored = await _credentialStore.GetSecretAsync(target.CredentialKey, cancellationToken);
        // It fails only when neither the catalog nor the store has a password, and the message
        // tells which of the two cases happened.
        if (stored == null)
            throw new InvalidOperationException(
                company == null
                    ? $"No se pudo leer la empresa «{target.CatalogName ?? target.Name}» del catálogo de FENRINO. {catalog.Error}".Trim()
                    : $"El catálogo de FENRINO no trae contraseña para «{target.Name}»: no se puede respaldar.");
    }

    private void EnsurePermission()
    {
        // Saving and running both need this permission; the overview does not check it.
        if (!_companyContext.HasPermission("Integraciones.Configurar"))
            throw new UnauthorizedAccessException("No tienes permiso para configurar ni ejecutar backups (Integraciones.Configurar).");
    }
}
