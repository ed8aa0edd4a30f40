/*
 * Backs the backup administration screen. It loads the saved backup job, the items that can be
 * backed up, the Google Drive folders found on this PC and the past backup records, then exposes
 * them as bindable properties and writes the edited settings back. Each command opens its own DI
 * scope and resolves IBackupService, passing license access when a license API URL and a stored
 * secret both exist. LoadAsync runs once per instance and checks the permission before calling
 * ReloadAsync. ReloadAsync and SaveAsync both end in ApplyOverview, which resets the screen from
 * the service's overview. BuildJob turns the current screen into a BackupJob, used for saving, for
 * the unsaved-change list and for the next-run preview.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Backups;
using Solvedex.Application.Abstractions;
using Solvedex.Infrastructure.Security;
using Solvedex.Persistence.Backups;
using Solvedex.Persistence.Master;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels
{
    /// <summary>
    /// Pantalla Administración → Backups: lo que va a cada sector, dónde, cada cuánto y los backups
    /// hechos. Guarda la configuración y programa el backup automático en Windows (Task Scheduler).
    /// </summary>
    public partial class BackupsViewModel : ObservableObject
    {
        /// <summary>
        /// Used by CreateScope so that each command resolves its services from a fresh scope.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly SessionCompanyContext _session;
        /// <summary>
        /// Set on the first LoadAsync call so later calls return at once; ReloadAsync does not
        /// check it.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Job from the last overview, or null when nothing has been saved yet; UnsavedChanges
        /// compares the screen against it.
        /// </summary>
        private BackupJob? _savedJob;

        /// <summary>
        /// La configuración tal y como está en pantalla ahora mismo (lo que se guardaría). Se compara
        /// con la última guardada para saber qué cambió.
        /// </summary>
        private BackupJob BuildJob()
        {
            // Only targets whose IsSelected is true are included. For Google Drive,
            // DestinationFolder is the selected drive path combined with the subfolder, or empty
            // when no drive is selected. A blank subfolder becomes "Backups Solvedex", and
            // ScheduleStart keeps only the date part.
            var job = new BackupJob
            {
                CompanyId = _session.CompanyId,
                CompanyName = _session.CompanyRazonSocial,
                Targets = Targets.Where(t => t.IsSelected).Select(t => t.Target.Clone()).ToList(),
                DestinationKind = UseGoogleDrive ? BackupDestinationKind.GoogleDrive : BackupDestinationKind.Folder,
                DestinationFolder = UseGoogleDrive
                    ? (SelectedDriveLocation is { } drive ? GoogleDriveLocator.Combine(drive.Path, DriveSubfolder) : string.Empty)
                    : DestinationFolder?.Trim() ?? string.Empty,
                DriveRoot = SelectedDriveLocation?.Path ?? string.Empty,
                DriveSubfolder = string.IsNullOrWhiteSpace(DriveSubfolder) ? "Backups Solvedex" : DriveSubfolder.Trim(),
                KeepLast = KeepLast,
                KeepDays = KeepDays,
                ScheduleEnabled = ScheduleEnabled,
                Frequency = SelectedFrequency.Value,
                Time = Time?.Trim() ?? string.Empty,
                WeekDay = SelectedWeekDay.Value,
                MonthDay = MonthDay,
                ScheduleStart = ScheduleStart.Date,
            };
            return job;
        }

        /// <summary>Cambios entre la configuración guardada y la de pantalla, con el valor anterior de cada uno.</summary>
        public IReadOnlyList<string> UnsavedChanges => BuildJob().DescribeChangesFrom(_savedJob);

        /// <summary>Hay cambios sin guardar.</summary>
        public bool HasUnsavedChanges => UnsavedChanges.Count > 0;

        /// <summary>Hay alguna configuración ya guardada (su historial se puede borrar).</summary>
        public bool HasSavedJob => _savedJob is not null;

        /// <summary>
        /// Index 0 (Daily) is the default in the constructor and the fallback in ApplyOverview when
        /// a saved frequency has no matching option.
        /// </summary>
        public IReadOnlyList<BackupFrequencyOption> FrequencyOptions { get; } =
        [
            new(BackupFrequency.Daily, "Diario"),
            new(BackupFrequency.Weekly, "Semanal"),
            new(BackupFrequency.Biweekly, "Quincenal (cada 15 días)"),
            new(BackupFrequency.Monthly, "Mensual"),
        ];

        /// <summary>
        /// Index 6 is Sunday, used as the default and as the fallback for a saved weekday that has
        /// no matching option.
        /// </summary>
        public IReadOnlyList<BackupWeekDayOption> WeekDayOptions { get; } =
        [
            new(DayOfWeek.Monday, "Lunes"),
            new(DayOfWeek.Tuesday, "Martes"),
            new(DayOfWeek.Wednesday, "Miércoles"),
            new(DayOfWeek.Thursday, "Jueves"),
            new(DayOfWeek.Friday, "Viernes"),
            new(DayOfWeek.Saturday, "Sábado"),
            new(DayOfWeek.Sunday, "Domingo"),
        ];

        /// <summary>
        /// Days 1 to 28 only; ApplyOverview clamps a saved MonthDay into this same range.
        /// </summary>
        public IReadOnlyList<int> MonthDayOptions { get; } = Enumerable.Range(1, 28).ToArray();

        public BackupsViewModel(IServiceScopeFactory scopeFactory, SessionCompanyContext session)
        {
            _scopeFactory = scopeFactory;
            _session = session;
            // Assigns the backing fields directly, so no change notifications fire. IsWeekly and
            // the other derived properties read these non-nullable fields, so they need a value
            // from the start.
            selectedFrequency = FrequencyOptions[0];
            selectedWeekDay = WeekDayOptions[6];
        }

        /// <summary>
        /// Set to true for the duration of ReloadAsync, SaveAsync and RunNowAsync, and reset in
        /// each method's finally block.
        /// </summary>
        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string busyText = "Trabajando…";

        [ObservableProperty]
        private string errorMessage = string.Empty;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        /// <summary>
        /// Starts true and is replaced in LoadAsync by the permission check. SaveAsync and
        /// RunNowAsync do nothing while it is false.
        /// </summary>
        [ObservableProperty]
        private bool canManage = true;

        // --- Qué respaldar ---

        public ObservableCollection<BackupTargetItemViewModel> Targets { get; } = new();

        /// <summary>
        /// True when at least one target is available, whether or not it is selected.
        /// </summary>
        [ObservableProperty]
        private bool hasTargets;

        [ObservableProperty]
        private bool fromLicense;

        [ObservableProperty]
        private string catalogNote = string.Empty;

        // --- Dónde se guarda ---

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UseFolder))]
        private bool useGoogleDrive;

        [ObservableProperty]
        private string destinationFolder = string.Empty;

        public ObservableCollection<DriveLocationOption> DriveLocations { get; } = new();

        [ObservableProperty]
        private DriveLocationOption? selectedDriveLocation;

        [ObservableProperty]
        private string driveSubfolder = "Backups Solvedex";

        [ObservableProperty]
        private string driveStatus = string.Empty;

        /// <summary>
        /// Maximum number of backups kept. keepDays defaults to 0, which per RetentionHint means no
        /// deletion by age.
        /// </summary>
        [ObservableProperty]
        private int keepLast = 30;

        [ObservableProperty]
        private int keepDays;

        // --- Cuándo se hace ---

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private bool scheduleEnabled;

        /// <summary>
        /// The Is* flags and NextRunText are derived from this value, so their notifications are
        /// raised with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWeekly))]
        [NotifyPropertyChangedFor(nameof(IsBiweekly))]
        [NotifyPropertyChangedFor(nameof(IsMonthly))]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private BackupFrequencyOption selectedFrequency;

        /// <summary>
        /// Free text in HH:mm form; NextRunText checks it with BackupScheduler.ParseTime before
        /// computing a date.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private string time = "02:00";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private BackupWeekDayOption selectedWeekDay;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private int monthDay = 1;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NextRunText))]
        private DateTime scheduleStart = DateTime.Today;

        /// <summary>
        /// Filled only by ApplyOverview, from the saved job and from whether the service found the
        /// Windows task.
        /// </summary>
        [ObservableProperty]
        private string taskStatus = string.Empty;

        public ObservableCollection<BackupRecord> History { get; } = new();

        /// <summary>
        /// Result of the last GoogleDriveLocator.Find in ReloadAsync; ApplyDriveLocations rebuilds
        /// the drive list from it.
        /// </summary>
        private IReadOnlyList<GoogleDriveLocation> _drives = Array.Empty<GoogleDriveLocation>();

        public bool IsWeekly => SelectedFrequency.Value == BackupFrequency.Weekly;

        public bool IsBiweekly => SelectedFrequency.Value == BackupFrequency.Biweekly;

        public bool IsMonthly => SelectedFrequency.Value == BackupFrequency.Monthly;

        /// <summary>Próxima fecha y hora en que se hará el backup (vista previa, hora local).</summary>
        public string NextRunText
        {
            get
            {
                // Checks run in order: schedule off, then a time that cannot be parsed, then the
                // computed run. A null result from NextRun shows an empty string.
                if (!ScheduleEnabled)
                {
                    return "Backup automático desactivado.";
                }
                // The next run is computed from the unsaved job on screen and the local clock, for
                // example "Próximo backup automático: lunes 03/06/2024 a las 02:00", with the
                // weekday name taken from the current culture.
                return BackupScheduler.ParseTime(Time) is null
                    ? "Escribe la hora como HH:mm (ej. 02:00)."
                    : BackupScheduler.NextRun(BuildJob(), DateTime.Now) is { } next
                        ? $"Próximo backup automático: {next:dddd dd/MM/yyyy 'a las' HH:mm}"
                        : string.Empty;
            }
        }

        /// <summary>
        /// Every caller disposes the scope with using, so services resolved from it live only for
        /// one command.
        /// </summary>
        private Microsoft.Extensions.DependencyInjection.IServiceScope CreateScope() => _scopeFactory.CreateScope();

        public bool UseFolder => !UseGoogleDrive;

        public string LocationHint => "Carpeta de esta PC (ej. D:\\Backups) o carpeta compartida de otra PC de la red (ej. \\\\SERVIDOR\\Backups). Se crea una subcarpeta «Solvedex - <empresa>».";

        public string DriveHint =>
            "Solvedex no se conecta a Google: guarda el backup en tu «Mi unidad» de Google Drive para escritorio y esa aplicación lo sube a tu cuenta. " +
            "Esta PC debe tener Google Drive para escritorio instalado y con la sesión iniciada. " +
            "Se crea una subcarpeta «Solvedex - <empresa>» dentro de la carpeta que elijas.";

        public string RetentionHint =>
            "Se aplican las dos reglas: nunca quedan más backups que la cantidad indicada y, si pones días, " +
            "también se borran los de más de esos días (siempre se conserva el más reciente). 0 días = no borrar por antigüedad.";

        /// <summary>
        /// _loaded is set before the permission check, so a user without permission does not
        /// trigger the check again; the screen then stays empty apart from the error.
        /// </summary>
        [RelayCommand]
        private async Task LoadAsync()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            CanManage = _session.HasPermission("Integraciones.Configurar");
            if (!CanManage)
            {
                ErrorMessage = "Tu usuario no tiene permiso para configurar backups. Pide a un administrador el permiso «Integraciones → Configurar».";
                return;
            }
            await ReloadAsync();
        }

        [RelayCommand]
        private async Task ReloadAsync()
        {
            // BusyText is changed after IsBusy, and ErrorMessage is cleared so an old error does
            // not stay next to fresh data.
            IsBusy = true;
            BusyText = "Leyendo la configuración…";
            ErrorMessage = string.Empty;
            try
            {
                using var scope = CreateScope();
                var license = await GetLicenseAccessAsync(scope);
                // Drive detection runs on the thread pool so the await does not block the calling
                // thread.
                _drives = await Task.Run(GoogleDriveLocator.Find);
                var overview = await scope.ServiceProvider.GetRequiredService<IBackupService>().GetOverviewAsync(license);
                ApplyOverview(overview);
            }
            catch (Exception ex)
            {
                // On any failure the screen keeps its earlier values and only the error text
                // changes.
                ErrorMessage = "No se pudo leer la configuración de backups: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns null when no license API URL is configured or no secret is stored under the
        /// company's credential key. Otherwise it pairs the URL with the secret.
        /// </summary>
        private async Task<LicenseApiAccess?> GetLicenseAccessAsync(Microsoft.Extensions.DependencyInjection.IServiceScope scope)
        {
            if (string.IsNullOrWhiteSpace(_session.LicenseApiUrl))
            {
                return null;
            }
            var secret = await scope.ServiceProvider.GetRequiredService<ICredentialStore>()
                .GetSecretAsync(CompanyAdminService.GetLicenseCredentialKey(_session.CompanyId));
            return string.IsNullOrWhiteSpace(secret) ? null : new LicenseApiAccess(_session.LicenseApiUrl, secret);
        }

        /// <summary>
        /// The target list is rebuilt from the available targets, not from the saved job. Example:
        /// saved keys {A} and available A, B gives A selected and B not; with no saved job, every
        /// target starts selected.
        /// </summary>
        private void ApplyOverview(BackupOverview overview)
        {
            var job = overview.Job;
            var savedKeys = job?.Targets.Select(t => t.Key).ToHashSet();
            Targets.Clear();
            foreach (var target in overview.AvailableTargets)
            {
                var selected = savedKeys is null || savedKeys.Contains(target.Key);
                Targets.Add(new BackupTargetItemViewModel(target, selected));
            }
            HasTargets = Targets.Any(t => t.IsAvailable);
            FromLicense = overview.FromLicense;
            CatalogNote = overview.CatalogNote ?? string.Empty;

            _savedJob = overview.Job;
            // With no saved job the destination and schedule fields keep whatever they held
            // before.
            if (job is not null)
            {
                UseGoogleDrive = job.DestinationKind == BackupDestinationKind.GoogleDrive;
                DestinationFolder = job.DestinationKind == BackupDestinationKind.Folder ? job.DestinationFolder : string.Empty;
                DriveSubfolder = string.IsNullOrWhiteSpace(job.DriveSubfolder) ? "Backups Solvedex" : job.DriveSubfolder;
                KeepLast = job.KeepLast;
                KeepDays = job.KeepDays;
                ScheduleEnabled = job.ScheduleEnabled;
                SelectedFrequency = FrequencyOptions.FirstOrDefault(f => f.Value == job.Frequency) ?? FrequencyOptions[0];
                Time = job.Time;
                SelectedWeekDay = WeekDayOptions.FirstOrDefault(d => d.Value == job.WeekDay) ?? WeekDayOptions[6];
                // An out-of-range saved day is pulled into 1–28, for example 31 becomes 28 and 0
                // becomes 1.
                MonthDay = Math.Clamp(job.MonthDay, 1, 28);
                // A default (unset) start date is shown as today.
                ScheduleStart = job.ScheduleStart == default ? DateTime.Today : job.ScheduleStart.Date;
            }

            ApplyDriveLocations(overview.Job?.DriveRoot);

            // Shown only when the saved job has the schedule on; it then reports whether the
            // service found the Windows task.
            TaskStatus = overview.Job?.ScheduleEnabled == true
                ? overview.TaskRegistered
                    ? "La tarea programada de Windows está creada."
                    : "⚠ El backup automático está activado, pero no se encontró la tarea en Windows. Vuelve a guardar para crearla."
                : string.Empty;

            History.Clear();
            foreach (var record in overview.History)
            {
                History.Add(record);
            }
            // Raised explicitly because NextRunText also depends on the clock and on values that
            // may not have changed, and unchanged setters send no notification.
            OnPropertyChanged(nameof(NextRunText));
        }

        private void ApplyDriveLocations(string? savedRoot)
        {
            // Keeps the saved root if there is one, otherwise the current selection, so a reload
            // does not lose an unsaved choice.
            var keep = string.IsNullOrWhiteSpace(savedRoot) ? SelectedDriveLocation?.Path : savedRoot;
            DriveLocations.Clear();
            foreach (var drive in _drives)
            {
                DriveLocations.Add(new DriveLocationOption(drive.Label, drive.Path));
            }
            // Si la ubicación guardada no está detectada (Drive por reinstalar), se conserva igual y se marca.
            if (!string.IsNullOrWhiteSpace(keep) && !DriveLocations.Any(d => string.Equals(d.Path, keep, StringComparison.OrdinalIgnoreCase)))
            {
                // The kept path is added with a suffix in its label, so the saved choice stays
                // selectable even when detection misses it.
                DriveLocations.Add(new DriveLocationOption(keep + " (no se detecta ahora)", keep));
            }
            // Paths compare case-insensitively. If the kept path is absent, the first entry is
            // chosen, or null when the list is empty.
            SelectedDriveLocation = DriveLocations.FirstOrDefault(d => string.Equals(d.Path, keep, StringComparison.OrdinalIgnoreCase))
                                    ?? DriveLocations.FirstOrDefault();
            // Based only on detected drives, so the message appears even when a kept saved path is
            // still listed.
            DriveStatus = _drives.Count == 0
                ? "No se encontró Google Drive para escritorio en esta PC. Instálalo desde drive.google.com/drive/download, inicia sesión y pulsa ↻. También puedes indicar la carpeta «Mi unidad» con «Otra ubicación…»."
                : string.Empty;
        }

        /// <summary>Selecciona la carpeta elegida con «Otra ubicación…» (se añade a la lista como personalizada).</summary>
        public void AddDriveLocation(string folder)
        {
            // A case-insensitive match reuses an existing entry instead of adding a duplicate; a
            // new entry uses the path as its label.
            var existing = DriveLocations.FirstOrDefault(d => string.Equals(d.Path, folder, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new DriveLocationOption(folder, folder);
                DriveLocations.Add(existing);
            }
            SelectedDriveLocation = existing;
            DriveStatus = string.Empty;
        }

        /// <summary>
        /// Only updates the folder text; nothing is saved until SaveAsync runs.
        /// </summary>
        public void SetDestination(string folder) => DestinationFolder = folder;

        [RelayCommand]
        private async Task SaveAsync()
        {
            // Returns silently without permission; LoadAsync has already shown the reason.
            if (!CanManage)
            {
                return;
            }
            IsBusy = true;
            BusyText = "Guardando y programando el backup…";
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            try
            {
                using var scope = CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IBackupService>();
                var license = await GetLicenseAccessAsync(scope);
                // Guarda la configuración y devuelve un aviso si no pudo programar la tarea.
                var schedulingWarning = await service.SaveAsync(BuildJob(), license);

                // Reads the overview again after saving so _savedJob, the targets, TaskStatus and
                // History match what the service now reports.
                var overview = await service.GetOverviewAsync(license);
                ApplyOverview(overview);
                // A scheduling warning takes the place of the success message, so the user never
                // sees both.
                if (schedulingWarning is not null)
                {
                    ErrorMessage = schedulingWarning;
                }
                else
                {
                    StatusMessage = ScheduleEnabled
                        ? "Configuración guardada. El backup automático quedó programado en Windows."
                        : "Configuración guardada. El backup automático está desactivado (solo backups manuales).";
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                // These two exception types show their own message unchanged; any other type gets
                // the generic prefix.
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorMessage = "No se pudo guardar la configuración: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <returns>
        /// Los backups hechos, o null si no se pudo hacer (sin permiso o por un error).
        /// </returns>
        public async Task<IReadOnlyList<BackupRecord>?> RunNowAsync()
        {
            // Returns null in both the no-permission case and the exception cases, so callers
            // cannot tell them apart by the result.
            if (!CanManage)
            {
                return null;
            }
            IsBusy = true;
            BusyText = "Haciendo el backup… (puede tardar unos minutos)";
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            try
            {
                using var scope = CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IBackupService>();
                // The run itself takes no license; license access is fetched only for the overview
                // that follows.
                var records = await service.RunNowAsync();
                var license = await GetLicenseAccessAsync(scope);
                var overview = await service.GetOverviewAsync(license);
                // Only History is refreshed from the overview, so unsaved edits to the settings on
                // screen are kept.
                History.Clear();
                foreach (var record in overview.History)
                {
                    History.Add(record);
                }
                // Example: three records with one failure gives one "Falló el backup de …" line in
                // ErrorMessage and "2 de 3 bases se respaldaron bien." If all fail, StatusMessage
                // stays empty; a single success shows its file path and size.
                var failures = records.Where(r => !r.Succeeded).ToList();
                if (failures.Count == 0)
                {
                    StatusMessage = records.Count == 1
                        ? $"Backup terminado y verificado (se puede leer): {records[0].FilePath} ({records[0].SizeLabel})."
                        : $"Backup terminado y verificado de {records.Count} bases. Revisa el registro para ver cada archivo.";
                }
                else
                {
                    ErrorMessage = string.Join("\n", failures.Select(r => "Falló el backup de " + r.Database + ": " + r.Message));
                    if (failures.Count < records.Count)
                    {
                        StatusMessage = $"{records.Count - failures.Count} de {records.Count} bases se respaldaron bien.";
                    }
                }
                return records;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
            {
                ErrorMessage = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                ErrorMessage = "No se pudo hacer el backup: " + ex.Message;
                return null;
            }
            finally
            {
                // Cleared on every path, including early returns from the catch blocks.
                IsBusy = false;
            }
        }
    }
}
