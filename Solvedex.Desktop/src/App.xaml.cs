/*
 * Drives the program's whole lifetime. OnStartup sets up the log, handles the scheduled-backup
 * mode, claims a per-session mutex, builds the service container and migrates the master database
 * before showing the login. Login, company selection and company opening are chained through
 * window events: each window owns a scope that is disposed on close, and closing it without
 * success shuts the program down. OpenCompanyAsync checks the licence, opens the company database,
 * then swaps in the session values, the long-lived company scope and the licence seat with its
 * heartbeat loop. `_licenseSession` and `_heartbeat` are shared by opening, switching and exit,
 * and `_switching` stops the old main window's close from ending the program.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Auditing;
using Solvedex.Application.Licensing;
using Solvedex.Application.Security;
using Solvedex.Desktop.Configuration;
using Solvedex.Desktop.Services;
using Solvedex.Desktop.ViewModels;
using Solvedex.Desktop.Views;
using Solvedex.Infrastructure.Security;
using Solvedex.Persistence;
using Solvedex.Persistence.Backups;
using Solvedex.Persistence.Master;
using Solvedex.Persistence.Routing;

namespace Solvedex.Desktop;

/// <summary>
/// Arranque: configuración (appsettings.json + la sobrescritura de esta PC), log, contenedor de
/// servicios y base maestra (se migra); luego inicio de sesión, elección de empresa y la ventana
/// principal. Con <c>--backup {empresa}</c> solo corre el backup programado y sale.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// The `Local\` prefix scopes the mutex to the current Windows session, so one instance can run
    /// per logged-in session.
    /// </summary>
    private const string SingleInstanceName = @"Local\Solvedex.Desktop";

    /// <summary>
    /// Holds the mutex only while this instance owns it. It is null when another instance owns it
    /// or after it was released for an update or a restart.
    /// </summary>
    private Mutex? _singleInstance;
    private ServiceProvider? _services;
    /// <summary>
    /// The scope of the company that is open now. MainViewModel resolves its services from it, so
    /// it is disposed only when the next company replaces it or at exit.
    /// </summary>
    private IServiceScope? _companyScope;
    /// <summary>
    /// The API URL and session id of the licence seat this instance holds. It is null when no seat
    /// is held or when heartbeats gave up on it.
    /// </summary>
    private (string ApiUrl, int SessionId)? _licenseSession;
    private CancellationTokenSource? _heartbeat;
    /// <summary>
    /// True only while SwitchCompanyAsync runs, so the old MainWindow's Closed handler neither
    /// closes the licence seat again nor shuts the program down.
    /// </summary>
    private bool _switching;

    /// <summary>
    /// The order of steps matters. The log comes first, and the backup mode exits before the mutex
    /// is taken. The container must exist before CloseLeftLicenseSessionsAsync, the update check
    /// and the login, because all of them resolve services from `_services`.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Writes a daily rolling file in the data folder's logs subfolder and keeps 60 files.
        // `shared: true` lets a backup-mode process and an interactive instance, which both pass
        // through this method, write the same file.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppPaths.DataDirectory, "logs", "solvedex-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60, shared: true)
            .CreateLogger();
        AppPaths.EnsureDataDirectory();

        // La tarea del Programador de Windows (BackupScheduler) llama al programa con --backup {empresa}.
        if (e.Args is [BackupScheduler.RunArgument, var companyId])
        {
            // The runner's result becomes the process exit code. In this mode no mutex, container
            // or window is ever set up.
            Shutdown(await ScheduledBackupRunner.RunAsync(companyId, new WindowsCredentialStore()));
            return;
        }

        // Creates the named mutex and keeps it only if this call became its owner. Otherwise
        // `_singleInstance` stays null and the program exits below.
        ReacquireSingleInstance();
        if (_singleInstance is null)
        {
            MessageBox.Show("Solvedex ya está abierto en esta PC.", "Solvedex ERP");
            Shutdown();
            return;
        }

        // Manejadores de clase para todo el programa (grids, cajas de texto, scroll del touchpad).
        DataGridHorizontalWheel.Register();
        EnterCommitsBinding.Register();
        WheelScrollFix.Register();

        try
        {
            // Preferences are applied before any window is created, so the theme resources and the
            // default Window font reach all of them.
            ApplyPreferences(new UiPreferencesService().Load());
            var (provider, masterOptions) = await MasterOptionsAsync();
            // The root provider built here lives until OnExit. Every later scope, including the
            // per-company one, is created from it.
            _services = new ServiceCollection().AddSolvedex(provider, masterOptions).AddSolvedexViews().BuildServiceProvider();
            using (var scope = _services.CreateScope())
            {
                // This short scope exists only to resolve the scoped MasterDbContext, migrate with
                // it and dispose it. Migration creates the database when it does not exist yet.
                var master = scope.ServiceProvider.GetRequiredService<MasterDbContext>();
                await master.Database.MigrateAsync();
                ExtraPermissionsSeeder.Ensure(master);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "No se pudo abrir la base principal");
            MessageBox.Show("No se pudo abrir la base principal de Solvedex: " + ex.GetBaseException().Message +
                $"\n\nRevisa Database y MasterDatabase en appsettings.json ({AppPaths.UserSettingsPath} o junto al programa).",
                "Solvedex ERP");
            // Exit code 1 marks a failed start, and no login is shown.
            Shutdown(1);
            return;
        }

        // Asientos con fecha de otro ejercicio que la base de FENRINO integrada: se pregunta al
        // usuario (los servicios lo llaman también desde otros hilos).
        Solvedex.Persistence.CompanyDb.FenrinoPeriodGuard.Ask = question => Dispatcher.Invoke(() =>
            AppDialog.Confirm(Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? MainWindow, question, "Ejercicio de FENRINO"));

        // Frees licence seats recorded by an earlier run that ended without closing them, before
        // anyone logs in.
        await CloseLeftLicenseSessionsAsync();

        var updater = new AppUpdateService();
        // CheckAsync yields update info or null, and the update window appears only when info
        // comes back.
        if (await updater.CheckAsync() is { } info)
        {
            // The window receives the methods that release and retake the single-instance mutex,
            // so it can let go of the lock and take it back.
            var update = new UpdateWindow(updater, info, ReleaseSingleInstance, ReacquireSingleInstance);
            update.ShowDialog();
            if (update.ExitApp)
            {
                Shutdown();
                return;
            }
        }

        ShowLogin();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The company scope is disposed before the root provider that created it. The mutex is
        // released and the log flushed afterwards.
        _companyScope?.Dispose();
        _services?.Dispose();
        ReleaseSingleInstance();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>Tema, letra, renderizado y valores por defecto guardados en Apariencia.</summary>
    private void ApplyPreferences(UiPreferences prefs)
    {
        AppearanceSettingsViewModel.Apply(prefs);
        if (prefs.SoftwareRendering)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        // The theme is a ResourceDictionary stored in the application resources under the theme's
        // name. Its entries are copied to the top level so their keys resolve directly. An unknown
        // name leaves the resources as they are.
        if (Resources[prefs.Theme] is ResourceDictionary theme)
            foreach (var key in theme.Keys)
                Resources[key] = theme[key];
        // Only "Calibri" and "Times" are recognised. Any other value, including null, falls back
        // to Segoe UI.
        var font = prefs.Font switch { "Calibri" => "Calibri", "Times" => "Times New Roman", _ => "Segoe UI" };
        // Overriding the metadata on Window with Inherits makes this font the default for every
        // window and its children. WPF accepts one such override per type, so this runs once per
        // process.
        Control.FontFamilyProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(new FontFamily(font), FrameworkPropertyMetadataOptions.Inherits));
    }

    /// <summary>El motor y la conexión de la base principal (AppSettingsWriter combina los dos archivos).</summary>
    private static async Task<(DatabaseProvider, Action<DbContextOptionsBuilder>)> MasterOptionsAsync()
    {
        // The values come from the merged settings files. `filePath` is used only for Access, and
        // the server fields only for the other engines.
        var (provider, host, port, database, username, useSsl, filePath) = AppSettingsWriter.ReadMasterDatabase();
        if (provider == DatabaseProvider.Access)
        {
            // Otra PC movió la base: el aviso junto a la vieja trae la ruta nueva.
            if (MasterDatabaseFile.ReadRedirect(filePath) is { } moved)
            {
                // ReadRedirect returns the new path when a notice sits next to the old file.
                // Writing it back to the settings makes later starts go straight to the moved
                // file.
                AppSettingsWriter.UpdateMasterDatabaseAccess(moved);
                filePath = moved;
            }

            var access = DatabaseConnectionStringBuilder.BuildAccess(filePath);
            // Jet migrations come from their own assembly. Ignoring PendingModelChangesWarning
            // keeps that warning from being raised when MigrateAsync runs at startup.
            return (provider, o => o
                .UseJetOleDb(access, jet => jet.MigrationsAssembly("Solvedex.Persistence.Migrations.Access.Master"))
                .AddInterceptors(JetDecimalParameterInterceptor.Instance, JetOpenRetryInterceptor.Instance)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));
        }

        // Server engines read the password from the Windows credential store, and a missing secret
        // becomes an empty password.
        var password = await new WindowsCredentialStore().GetSecretAsync(DatabaseSettingsViewModel.MasterPasswordCredentialKey) ?? string.Empty;
        var connection = DatabaseConnectionStringBuilder.Build(provider, host, port, database, username, password, useSsl);
        if (provider == DatabaseProvider.SqlServer)
            return (provider, o => o.UseSqlServer(connection, sql => sql.MigrationsAssembly("Solvedex.Persistence.Migrations.SqlServer.Master")));

        // Se detecta una vez, contra el servidor (la base puede no existir todavía: la crea la migración).
        var version = ServerVersion.AutoDetect(
            DatabaseConnectionStringBuilder.BuildServerOnly(provider, host, port, username, password, useSsl));
        // Every provider other than Access and SqlServer ends up here and is configured as MySQL
        // with the version detected above.
        return (provider, o => o.UseMySql(connection, version));
    }

    private void ShowLogin()
    {
        // The login window and its scope live until the window closes. Closing it without a
        // successful login ends the program.
        var services = _services!;
        var scope = services.CreateScope();
        var login = scope.ServiceProvider.GetRequiredService<LoginWindow>();
        login.AppServices = services;
        var signedIn = false;
        ((LoginViewModel)login.DataContext).LoginSucceeded += async (_, result) =>
        {
            // Set first because `login.Close` at the end raises Closed, which shuts down while
            // this is still false.
            signedIn = true;
            var session = services.GetRequiredService<SessionCompanyContext>();
            session.CurrentUserId = result.UserId;
            session.Username = result.Username;
            // Permissions are read with the login scope's MasterDbContext, which is still alive
            // because the window has not closed yet.
            session.Permissions = await LoadPermissionsAsync(scope.ServiceProvider.GetRequiredService<MasterDbContext>(), result.UserId);
            ShowCompanySelection(result);
            login.Close();
        };
        login.Closed += (_, _) =>
        {
            scope.Dispose();
            if (!signedIn) Shutdown();
        };
        login.Show();
    }

    /// <summary>Códigos de permiso de los roles del usuario.</summary>
    private static async Task<IReadOnlyCollection<string>> LoadPermissionsAsync(MasterDbContext db, Guid userId) =>
        await (from ur in db.UserRoles
               join rp in db.RolePermissions on ur.RoleId equals rp.RoleId
               join p in db.Permissions on rp.PermissionId equals p.Id
               where ur.UserId == userId
               select p.Code).Distinct().ToListAsync();

    private void ShowCompanySelection(AuthResult result)
    {
        // Follows the same pattern as ShowLogin: the window owns a scope that is disposed on
        // close, and closing without opening a company ends the program.
        var services = _services!;
        var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var vm = new CompanySelectionViewModel(
            sp.GetRequiredService<ICompanyAdminService>(),
            sp.GetRequiredService<SessionCompanyContext>(),
            result.UserId,
            result.Companies,
            sp.GetRequiredService<DatabaseProvider>(),
            async () =>
            {
                // The licence lookup creates its own short scope on each call, independent of the
                // window's scope.
                using var s = services.CreateScope();
                return await LicenseReuse.FindAsync(
                    s.ServiceProvider.GetRequiredService<MasterDbContext>(),
                    s.ServiceProvider.GetRequiredService<ICredentialStore>());
            });
        var window = new CompanySelectionWindow(vm);
        var opened = false;
        vm.CompanyCreated += (_, message) => AppDialog.Info(window, message);
        vm.CompanySelected += async (_, company) =>
        {
            // When the company could not be opened, the selection window stays open for another
            // choice.
            if (!await OpenCompanyAsync(window, company)) return;
            opened = true;
            window.Close();
        };
        window.Closed += (_, _) =>
        {
            scope.Dispose();
            if (!opened) Shutdown();
        };
        window.Show();
    }

    /// <summary>
    /// Abre otra empresa desde Utilitarios → Empresas; si no se puede, sigue la actual.
    /// </summary>
    public async Task<bool> SwitchCompanyAsync(Window owner, CompanySummary company)
    {
        // Captured before opening because OpenCompanyAsync replaces MainWindow with the new
        // window.
        var old = MainWindow;
        _switching = true;
        try
        {
            if (!await OpenCompanyAsync(owner, company)) return false;
            // Close raises the old window's Closed event while `_switching` is still true, so its
            // handler returns without closing the seat or shutting down.
            old?.Close();
            return true;
        }
        finally
        {
            _switching = false;
        }
    }

    /// <summary>
    /// Licencia de la empresa, su base (se crea o migra al abrirla) y la ventana principal. Si la
    /// licencia no da acceso, la empresa no se abre: se ofrece ingresar el token de la licencia y,
    /// si se guarda, se vuelve a intentar.
    /// </summary>
    private async Task<bool> OpenCompanyAsync(Window owner, CompanySummary company)
    {
        var services = _services!;
        // Declared outside the licence scope because it is still needed after that scope is
        // disposed.
        LicenseAccessDecision decision;
        using (var licenceScope = services.CreateScope())
        {
            var sp = licenceScope.ServiceProvider;
            decision = await sp.GetRequiredService<ILicenseValidationService>().CheckAccessAsync(company.CompanyId);
            if (!decision.Allowed)
            {
                Log.Warning("Licencia: sin acceso a {Company}: {Message}", company.RazonSocial, decision.Message);
                var master = sp.GetRequiredService<MasterDbContext>();
                var store = sp.GetRequiredService<ICredentialStore>();
                // El servidor no reconoce el token: se borra de todas partes donde esté guardado.
                if (decision.IsLicenseRejected
                    && await LicenseReuse.FindForCompanyAsync(master, store, company.CompanyId) is { } rejected)
                    await LicenseReuse.RemoveTokenEverywhereAsync(master, store, rejected.Token);

                // With no master record there is nothing to attach a token to, so only a warning
                // is shown.
                var entity = await master.Companies.FindAsync(company.CompanyId);
                if (entity is null)
                {
                    AppDialog.Warning(owner, $"No se puede abrir {company.RazonSocial}: {decision.Message}");
                    return false;
                }

                var credentialVm = new LicenseCredentialViewModel(
                    sp.GetRequiredService<ICompanyAdminService>(), sp.GetRequiredService<ILicenseValidationService>(), entity)
                {
                    StatusMessage = decision.Message,
                };
                // Cancelling the token dialog gives up. Saving falls through to the retry below.
                if (new LicenseCredentialWindow(credentialVm) { Owner = owner }.ShowDialog() != true) return false;
            }
        }

        // Retries with a fresh licence check. Each denial shows the dialog again, so the recursion
        // ends only when access is granted, the record is missing or the user cancels.
        if (!decision.Allowed) return await OpenCompanyAsync(owner, company);

        var session = services.GetRequiredService<SessionCompanyContext>();
        // The previous values are kept so that a failed database open restores the company that is
        // open now.
        var previous = (session.CompanyId, session.CompanyRazonSocial, session.LicenseModulos, session.LicenseApiUrl);
        session.CompanyId = company.CompanyId;
        session.CompanyRazonSocial = company.RazonSocial;
        // When the decision came from the cache, the cached module list is used instead of the
        // live one.
        session.LicenseModulos = decision.WasFromCache ? decision.CachedModulos : decision.Modulos;
        session.LicenseApiUrl = decision.ApiUrl;

        var scope = services.CreateScope();
        // The new scope becomes the company scope only if the database opens. On failure it is
        // disposed and the session is restored.
        if (!await OpenCompanyDatabaseAsync(owner, scope.ServiceProvider, company))
        {
            scope.Dispose();
            (session.CompanyId, session.CompanyRazonSocial, session.LicenseModulos, session.LicenseApiUrl) = previous;
            return false;
        }

        // The previous company's seat and heartbeat are released only now, after the new company
        // has opened, so a failed open keeps the old seat.
        await CloseLicenseSessionAsync();
        // A heartbeat and a pending record are set up only when the decision carries both a
        // session id and an API URL. The pending record lets a later start close the seat if this
        // run ends abruptly.
        if (decision is { SessionId: { } sessionId, ApiUrl: { } apiUrl })
        {
            _licenseSession = (apiUrl, sessionId);
            PendingLicenseSession.Save(company.CompanyId, apiUrl, sessionId);
            _heartbeat = new CancellationTokenSource();
            // Runs as fire-and-forget. The loop ends on cancellation or after too many failed
            // heartbeats.
            _ = SendHeartbeatsAsync(apiUrl, sessionId, _heartbeat.Token);
        }

        // The old company scope is disposed only once the new one is ready.
        _companyScope?.Dispose();
        _companyScope = scope;
        // The username is read through the delegate each time it is needed, so it follows the
        // session.
        AuditSink.Attach(services.GetRequiredService<IServiceScopeFactory>(), () => session.Username ?? string.Empty);
        AuditTrail.Record(AuditActions.SesionIngreso, company.RazonSocial, company.CompanyId.ToString());

        var main = new MainWindow(new MainViewModel(scope.ServiceProvider, session));
        // Closing the main window outside a switch releases the licence seat and ends the program.
        main.Closed += async (_, _) =>
        {
            if (_switching) return;
            await CloseLicenseSessionAsync();
            Shutdown();
        };
        MainWindow = main;
        main.Show();
        Log.Information("Empresa abierta: {Company} por {User}", company.RazonSocial, session.Username);
        return true;
    }

    /// <summary>
    /// Abre (y migra) la base de la empresa. Si en un servidor la conexión falla, pide la
    /// contraseña de la base y vuelve a intentar.
    /// </summary>
    private async Task<bool> OpenCompanyDatabaseAsync(Window owner, IServiceProvider sp, CompanySummary company)
    {
        var factory = sp.GetRequiredService<ICompanyDbContextFactory>();
        var provider = sp.GetRequiredService<DatabaseProvider>();
        // Loops until the database opens, the user cancels the password dialog, or no retry is
        // possible.
        while (true)
        {
            try
            {
                // Only whether creation succeeds matters here, so the context is disposed right
                // away.
                await using var db = await factory.CreateAsync(company.CompanyId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "No se pudo abrir la base de {Company}", company.RazonSocial);
                // Access has no server password to ask for, so a failure there is final.
                var entity = provider == DatabaseProvider.Access
                    ? null
                    : await sp.GetRequiredService<MasterDbContext>().Companies.FindAsync(company.CompanyId);
                if (entity is null)
                {
                    AppDialog.Warning(owner, $"No se pudo abrir la base de {company.RazonSocial}: {ex.GetBaseException().Message}");
                    return false;
                }

                var credentialVm = new CompanyConnectionCredentialViewModel(sp.GetRequiredService<ICredentialStore>(), entity, provider);
                var window = new CompanyConnectionCredentialWindow(credentialVm) { Owner = owner };
                // Saving closes the dialog with a true result, and the loop then tries to open the
                // database again.
                credentialVm.Saved += (_, _) => window.DialogResult = true;
                if (window.ShowDialog() != true) return false;
            }
        }
    }

    /// <summary>
    /// Mientras la empresa está abierta, un heartbeat cada <see cref="HeartbeatInterval"/>. Si fallan
    /// <see cref="MaxFailedHeartbeats"/> seguidos, el servidor dejó de responder: se desvincula la sesión.
    /// </summary>
    private async Task SendHeartbeatsAsync(string apiUrl, int sessionId, CancellationToken cancellationToken)
    {
        // The loop uses its own scope because it outlives whoever started it. The scope is
        // disposed when the loop ends.
        using var scope = _services!.CreateScope();
        var licence = scope.ServiceProvider.GetRequiredService<ILicenseValidationService>();
        // The first heartbeat goes out one interval (20 s) after the company opens, not
        // immediately.
        using var timer = new PeriodicTimer(HeartbeatInterval);
        var failed = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // A success resets the counter. With the limit at 5, the seat is dropped after
                // five failures in a row, about 100 s without an answer.
                failed = await licence.SendHeartbeatAsync(apiUrl, sessionId, cancellationToken) ? 0 : failed + 1;
                if (failed < MaxFailedHeartbeats) continue;
                Log.Warning("Licencia: {Failed} heartbeats seguidos sin respuesta; se desvincula la sesión {SessionId}", failed, sessionId);
                // `_licenseSession` is cleared only if it still refers to this session, because a
                // company switch may already have replaced it.
                if (_licenseSession?.SessionId == sessionId) _licenseSession = null;
                PendingLicenseSession.Remove(sessionId);
                return;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(20);
    private const int MaxFailedHeartbeats = 5;

    /// <summary>Libera el puesto de la licencia de la empresa que se deja.</summary>
    private async Task CloseLicenseSessionAsync()
    {
        // Heartbeats stop first so that none is sent for a seat that is being closed.
        _heartbeat?.Cancel();
        _heartbeat = null;
        if (_licenseSession is not { } open) return;
        // Cleared before the await, so a second call made during the close finds nothing to close.
        _licenseSession = null;
        using var scope = _services!.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ILicenseValidationService>().CloseSessionAsync(open.ApiUrl, open.SessionId);
        PendingLicenseSession.Remove(open.SessionId);
    }

    /// <summary>Sesiones de licencia que quedaron abiertas (el programa se cerró sin avisar).</summary>
    private async Task CloseLeftLicenseSessionsAsync()
    {
        using var scope = _services!.CreateScope();
        var licence = scope.ServiceProvider.GetRequiredService<ILicenseValidationService>();
        // Each pending record is closed on the server and then removed, one at a time.
        foreach (var left in PendingLicenseSession.Load())
        {
            await licence.CloseSessionAsync(left.ApiUrl, left.SessionId);
            PendingLicenseSession.Remove(left.SessionId);
        }
    }

    /// <summary>Arranca otra instancia (vuelve al inicio de sesión); quien llama cierra esta.</summary>
    public bool RestartToLogin()
    {
        // The mutex is released first so the new process can take it. If the start fails, it is
        // taken back.
        ReleaseSingleInstance();
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo reiniciar Solvedex");
            ReacquireSingleInstance();
            return false;
        }
    }

    private void ReleaseSingleInstance()
    {
        // Each step checks for null, so repeated calls after the first do nothing.
        _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        _singleInstance = null;
    }

    private void ReacquireSingleInstance()
    {
        // Does nothing if the mutex is already held. Otherwise the new mutex is kept only when
        // this call became its owner.
        if (_singleInstance is not null) return;
        var mutex = new Mutex(true, SingleInstanceName, out var owned);
        if (owned) _singleInstance = mutex; else mutex.Dispose();
    }
}
