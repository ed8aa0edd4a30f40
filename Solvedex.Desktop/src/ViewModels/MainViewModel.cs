/*
 * Drives the main window of the open company: it builds the navigation tree, shows the screen the
 * user picks, enforces license modules, searches the menu, tracks recently opened screens and
 * edits the user's profile. Screens are created on first activation, cached in _open keyed by
 * their menu item, and reused afterwards. _recent records activation order for the quick links.
 * The profile name and photo live in a per-user folder under ApplicationData, while the email and
 * password go through the master database and services. Every database or service call runs in its
 * own scope, and failures end up as log entries or returned messages rather than exceptions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Views;
using Solvedex.Infrastructure.Security;
using Solvedex.Persistence.Master;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// La ventana principal de la empresa abierta: el menú (árbol de <see cref="NavItemViewModel"/>),
/// la pantalla abierta, la búsqueda del inicio y los datos del usuario («Mis datos»).
/// Las pantallas se crean una vez por sesión de empresa y se conservan al cambiar de una a otra.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// _services resolves views and windows directly; _scopeFactory gives each database or service
    /// operation its own short-lived scope.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Entries are added on first activation and never removed here, so each screen keeps its state
    /// for as long as this view model lives.
    /// </summary>
    private readonly Dictionary<NavItemViewModel, FrameworkElement> _open = new();
    /// <summary>
    /// Most recent first, with no duplicates, because Show removes an item before inserting it at
    /// the front.
    /// </summary>
    private readonly List<NavItemViewModel> _recent = new();

    public MainViewModel(IServiceProvider services, SessionCompanyContext session)
    {
        _services = services;
        _scopeFactory = services.GetRequiredService<IServiceScopeFactory>();
        // Session must be assigned before BuildNavigation, because activating the home page runs
        // CheckLicensed, which reads Session.
        Session = session;
        BuildNavigation();
    }

    public SessionCompanyContext Session { get; }

    public ObservableCollection<NavItemViewModel> NavItems { get; } = new();
    public ObservableCollection<NavSearchResult> SearchResults { get; } = new();
    public ObservableCollection<NavItemViewModel> QuickLinks { get; } = new();

    [ObservableProperty] private object? currentView;
    [ObservableProperty] private string currentTitle = string.Empty;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool isAiAvailable;
    [ObservableProperty] private string userFullName = string.Empty;
    [ObservableProperty] private string userEmail = string.Empty;
    [ObservableProperty] private bool userHasRecoveryCode;
    [ObservableProperty] private ImageSource? userAvatar;

    /// <summary>
    /// One folder per user id, so several users of the same PC keep separate names and photos.
    /// </summary>
    private string ProfileFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvedex", "perfil", Session.CurrentUserId.ToString());
    private string FullNamePath => Path.Combine(ProfileFolder, "nombre.txt");
    private string AvatarPath => Path.Combine(ProfileFolder, "foto");

    private void BuildNavigation()
    {
        // The home page uses this view model as its DataContext instead of resolving a view model
        // from the container.
        var home = Group("Inicio", "Solid_House", null,
            Page("Inicio", "Solid_MagnifyingGlass", () => new HomeWelcomeView { DataContext = this }),
            Screen<HomeDashboardView>("Tablero", "Solid_ChartPie"));
        NavItems.Add(home);
        // Only the Bancos and SUNAT groups carry a license module. CheckLicensed reaches it by
        // walking Parent up from any child, so the children inherit the requirement. Groups with
        // null impose none.
        NavItems.Add(Group("Bancos", "Solid_BuildingColumns", "Bancos",
            Screen<BankAccountsView>("Cuentas bancarias", "Solid_CreditCard"),
            Screen<BankMovementsView>("Movimientos bancarios", "Solid_ArrowRightArrowLeft"),
            Screen<BankAnalysisView>("Análisis bancario", "Solid_MagnifyingGlassChart"),
            Screen<AccountingRulesView>("Reglas contables", "Solid_Sitemap")));
        NavItems.Add(Group("Contabilidad", "Solid_BookOpen", null,
            Screen<ChartOfAccountsView>("Plan de cuentas", "Solid_ListOl"),
            Screen<CustomersView>("Clientes", "Solid_UserTie"),
            Screen<SuppliersView>("Proveedores", "Solid_Truck"),
            Screen<AccountReceivableView>("Cuentas por cobrar", "Solid_HandHoldingDollar"),
            Screen<AccountPayableView>("Cuentas por pagar", "Solid_FileInvoiceDollar")));
        NavItems.Add(Group("FENRINO", "Solid_PaperPlane", null,
            Screen<IntegrationOutboxView>("Cola de integración", "Solid_Inbox"),
            Screen<IntegrationsView>("Conexión", "Solid_Plug"),
            Screen<FenrinoOrigenesView>("Orígenes", "Solid_Tags"),
            Screen<FenrinoPartiesView>("Anexos", "Solid_AddressBook"),
            Screen<FenrinoUpdateView>("Actualización masiva", "Solid_PenToSquare"),
            Dialog<PresupuestoWindow>("Presupuesto", "Solid_Coins"),
            Screen<QueryBuilderView>("Consultas", "Solid_Table"),
            Screen<VouImportView>("Importar VOU", "Solid_FileImport"),
            Screen<SalesImportView>("Importar ventas", "Solid_FileExcel")));
        NavItems.Add(Group("Reportes", "Solid_ChartLine", null,
            Screen<ReportesView>("Reportes", "Solid_FileLines"),
            Screen<AuditLogView>("Auditoría", "Solid_ClipboardList")));
        NavItems.Add(Group("SUNAT", "Solid_Landmark", "SUNAT",
            Screen<SunatPleView>("PLE", "Solid_BookBookmark"),
            Screen<SunatSireView>("SIRE", "Solid_FileInvoice"),
            Screen<SunatBuzonView>("Buzón", "Solid_Envelope"),
            Screen<SunatDetraccionesView>("Detracciones", "Solid_Percent"),
            Screen<DetraccionesComprasView>("Detracciones de compras", "Solid_CartShopping"),
            Screen<DetraccionesVentasView>("Detracciones de ventas", "Solid_Store"),
            Screen<SunatHonorariosView>("Honorarios", "Solid_UserPen"),
            Screen<SunatIgvAgentesView>("Agentes de IGV", "Solid_UserShield")));
        NavItems.Add(Group("Utilitarios", "Solid_Gear", null,
            Screen<CompaniesAdminView>("Empresas", "Solid_Building"),
            Screen<UsersAdminView>("Usuarios", "Solid_Users"),
            Screen<RolesAdminView>("Roles", "Solid_UserLock"),
            Screen<CompanySettingsView>("Empresa", "Solid_Briefcase"),
            Screen<AppearanceSettingsView>("Apariencia", "Solid_Palette"),
            Screen<DatabaseSettingsView>("Base de datos", "Solid_Database"),
            Screen<BackupsView>("Backups", "Solid_CloudArrowUp"),
            Screen<LogViewerView>("Registro (log)", "Solid_FileLines"),
            new NavItemViewModel("Licencia de esta PC", "Solid_Key",
                () => PcLicenseWindow.Open(System.Windows.Application.Current.MainWindow, _services)),
            new NavItemViewModel("Guía", "Solid_CircleQuestion",
                () => new GuiaWindow { Owner = System.Windows.Application.Current.MainWindow }.Show())));
        // Opens the first home page during construction, so CurrentView is set before the window
        // is shown.
        home.Children[0].ActivateCommand.Execute(null);
    }

    private static NavItemViewModel Group(string title, string icon, string? licenseModule, params NavItemViewModel[] children)
    {
        // The module is set only on the group. Its children are checked against it through their
        // Parent chain in CheckLicensed.
        var group = new NavItemViewModel(title, icon) { LicenseModule = licenseModule };
        foreach (var child in children)
            group.Children.Add(child);
        return group;
    }

    /// <summary>
    /// The view is resolved from the container only when the item is first activated; Show caches
    /// it after that.
    /// </summary>
    private NavItemViewModel Screen<TView>(string title, string icon) where TView : FrameworkElement
        => Page(title, icon, () => _services.GetRequiredService<TView>());

    /// <summary>Hoja del menú que muestra su pantalla en la ventana principal.</summary>
    private NavItemViewModel Page(string title, string icon, Func<FrameworkElement> create)
    {
        // The lambda captures the variable, not its value, so by the time the command runs, item
        // refers to the finished menu item it belongs to.
        NavItemViewModel item = null!;
        item = new NavItemViewModel(title, icon, () => Show(item, create));
        return item;
    }

    /// <summary>Hoja del menú que abre una ventana aparte (modal).</summary>
    private NavItemViewModel Dialog<TWindow>(string title, string icon) where TWindow : System.Windows.Window
    {
        // Dialog windows are resolved anew on each click and never stored in _open. They therefore
        // never appear in _recent, the quick links or FindBusyModuleTitle.
        NavItemViewModel item = null!;
        item = new NavItemViewModel(title, icon, () =>
        {
            if (!CheckLicensed(item)) return;
            var window = _services.GetRequiredService<TWindow>();
            window.Owner = System.Windows.Application.Current.MainWindow;
            window.ShowDialog();
        });
        return item;
    }

    private void Show(NavItemViewModel item, Func<FrameworkElement> create)
    {
        if (!CheckLicensed(item)) return;
        try
        {
            // create runs only on the first visit. If it throws, nothing is cached, so the next
            // click tries again.
            if (!_open.TryGetValue(item, out var view))
                _open[item] = view = create();
            CurrentView = view;
            CurrentTitle = item.Title;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "No se pudo abrir {Screen}", item.Title);
            AppDialog.Warning(System.Windows.Application.Current.MainWindow, $"No se pudo abrir «{item.Title}»: {ex.GetBaseException().Message}");
            // Returning here leaves the selection, the highlighted path and the recent list as
            // they were.
            return;
        }

        // Clears every node, so afterwards only item is selected and only its ancestors are marked
        // in the active path.
        foreach (var node in Flatten(NavItems))
        {
            node.IsSelected = node == item;
            node.IsInActivePath = false;
        }
        // For "Bancos > Movimientos bancarios", only the Bancos group is marked.
        for (var parent = item.Parent; parent is not null; parent = parent.Parent)
            parent.IsInActivePath = true;
        // Moves the item to the front. For example, [A, B, C] becomes [C, A, B] when C is opened.
        _recent.Remove(item);
        _recent.Insert(0, item);
    }

    /// <summary>La licencia de la empresa incluye el módulo del ítem (o el de su grupo); si no, avisa.</summary>
    private bool CheckLicensed(NavItemViewModel item)
    {
        // Walks from the item up to the root. Every level must pass, and the first level that
        // fails shows the message and blocks opening.
        for (var node = item; node is not null; node = node.Parent)
        {
            // A level passes if it has no module, if its module or submodule is licensed, or if
            // AlsoLicensedBy is licensed at all. For example, with modules
            // ["Bancos.Vinculaciones"], module "Bancos" with no submodule passes through the
            // "Bancos." prefix; submodule "X" needs "Bancos" or "Bancos.X".
            if (node.LicenseModule is null
                || IsLicensed(Session.LicenseModulos, node.LicenseModule, node.Submodule)
                || (node.AlsoLicensedBy is not null && IsLicensed(Session.LicenseModulos, node.AlsoLicensedBy, null)))
                continue;
            AppDialog.Info(System.Windows.Application.Current.MainWindow,
                $"«{item.Title}» no está incluido en la licencia de {Session.CompanyRazonSocial}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// El módulo entero («Bancos») da todos sus submódulos; un submódulo se da con «Bancos.Vinculaciones».
    /// Sin submódulo, basta cualquier submódulo del módulo (como los grupos de permisos).
    /// </summary>
    public static bool IsLicensed(IReadOnlyList<string> modulos, string module, string? submodule = null) =>
        modulos.Any(m => string.Equals(m, module, StringComparison.OrdinalIgnoreCase)
            || (submodule is null
                ? m.StartsWith(module + ".", StringComparison.OrdinalIgnoreCase)
                : string.Equals(m, module + "." + submodule, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Pre-order and depth first, so each parent comes before its children, in menu order. The
    /// whole tree is walked on every call.
    /// </summary>
    private static IEnumerable<NavItemViewModel> Flatten(IEnumerable<NavItemViewModel> items) =>
        items.SelectMany(i => new[] { i }.Concat(Flatten(i.Children)));

    /// <summary>Las hojas del menú cuya ruta («Bancos > Movimientos bancarios») contiene todas las palabras.</summary>
    public IReadOnlyList<NavSearchResult> SearchFlat(string text)
    {
        // Splits on spaces only. Every word must appear somewhere in the path, in any order.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Blank or whitespace-only text returns no results, which empties the search list.
        if (words.Length == 0) return [];
        // IgnoreNonSpace ignores accents and IgnoreCase ignores case, so "analisis bancario"
        // matches "Bancos > Análisis bancario".
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        // Only visible leaves are returned, but group titles are part of the path, so "bancos"
        // matches every child of the Bancos group.
        return Flatten(NavItems)
            .Where(i => !i.HasChildren && i.IsVisible)
            .Select(i => new NavSearchResult(PathOf(i), i))
            .Where(r => words.All(w => compare.IndexOf(r.Path, w, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
            .ToList();
    }

    /// <summary>
    /// Recurses up to the root, e.g. "FENRINO &gt; Consultas".
    /// </summary>
    private static string PathOf(NavItemViewModel item) =>
        item.Parent is null ? item.Title : PathOf(item.Parent) + " > " + item.Title;

    partial void OnSearchTextChanged(string value)
    {
        SearchResults.Clear();
        // Only the first 8 matches are listed, in menu order.
        foreach (var result in SearchFlat(value).Take(8))
            SearchResults.Add(result);
    }

    [RelayCommand]
    private void OpenNavResult(NavSearchResult? result) => result?.Item.ActivateCommand.Execute(null);

    /// <summary>Abre Consultas en modo IA con lo escrito en la búsqueda.</summary>
    [RelayCommand]
    private void AskAi()
    {
        // The item is found by its title. If the license check blocks it or its view fails to
        // open, _open has no view for it and the prompt is not set.
        var item = Flatten(NavItems).First(i => i.Title == "Consultas");
        item.ActivateCommand.Execute(null);
        // Activation comes first so the cached view exists; the AI settings are then applied to
        // that same instance.
        if (_open.TryGetValue(item, out var view) && view.DataContext is QueryBuilderViewModel query)
        {
            query.IsAiMode = true;
            query.AiPrompt = SearchText.Trim();
        }
    }

    /// <summary>Accesos rápidos: las últimas pantallas abiertas (sin el inicio).</summary>
    public void RefreshQuickLinks()
    {
        QuickLinks.Clear();
        // Leaves out children of the first group (home) and keeps up to 6 items, most recent
        // first.
        foreach (var item in _recent.Where(i => i.Parent != NavItems[0]).Take(6))
            QuickLinks.Add(item);
    }

    /// <summary>Título de una pantalla abierta (salvo <paramref name="except"/>) que todavía trabaja.</summary>
    public string? FindBusyModuleTitle(FrameworkElement except) =>
        _open.FirstOrDefault(p => p.Value != except && p.Value.DataContext is { } vm
            && vm.GetType().GetProperty("IsBusy")?.GetValue(vm) is true).Key?.Title;

    /// <summary>Datos del usuario, foto y si la IA está configurada para la empresa.</summary>
    public async Task LoadAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // A missing user or a null email both give an empty string.
            UserEmail = await scope.ServiceProvider.GetRequiredService<MasterDbContext>().Users
                .Where(u => u.Id == Session.CurrentUserId).Select(u => u.Email).FirstOrDefaultAsync() ?? string.Empty;
            // The locally saved name takes precedence over the session username.
            UserFullName = File.Exists(FullNamePath) ? File.ReadAllText(FullNamePath).Trim() : Session.Username ?? string.Empty;
            UserAvatar = LoadAvatar();
            // An exception at any step skips the remaining ones. For example, if the email query
            // fails, the name, photo and AI flag keep their previous values.
            IsAiAvailable = await scope.ServiceProvider.GetRequiredService<IFenrinoAiQueryService>().IsConfiguredAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Inicio: no se pudieron leer los datos del usuario o de la IA");
        }
    }

    private ImageSource? LoadAvatar()
    {
        // No file returns null, which clears the shown photo.
        if (!File.Exists(AvatarPath)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open and
        // UpdateAvatarAsync can overwrite or delete it later.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(AvatarPath);
        image.EndInit();
        // A frozen image is read-only and can be shared across threads.
        image.Freeze();
        return image;
    }

    public async Task RefreshRecoveryStatusAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // On failure the flag keeps its previous value; the error is only logged.
            UserHasRecoveryCode = await scope.ServiceProvider.GetRequiredService<IPasswordRecoveryService>()
                .HasRecoveryCodeAsync(Session.CurrentUserId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Perfil: no se pudo revisar el código de recuperación");
        }
    }

    public async Task<(string? Code, string? Error)> GenerateRecoveryCodeAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var code = await scope.ServiceProvider.GetRequiredService<IPasswordRecoveryService>()
                .GenerateRecoveryCodeAsync(Session.CurrentUserId);
            // Set only after the service returned a code.
            UserHasRecoveryCode = true;
            // Returns the code on success and the message on failure, never both.
            return (code, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Perfil: no se pudo generar el código de recuperación");
            return (null, "No se pudo generar el código: " + ex.Message);
        }
    }

    /// <summary>El nombre se guarda en esta PC (la base maestra no lo tiene); el correo, en la base maestra.</summary>
    public async Task<string?> SaveUserProfileAsync(string fullName, string email)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MasterDbContext>();
            // If the user row is missing, FirstAsync throws and the caller gets the error message.
            var user = await db.Users.FirstAsync(u => u.Id == Session.CurrentUserId);
            // A blank email is stored as null.
            user.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
            await db.SaveChangesAsync();
            // The email is committed before the name file is written. If the write fails, the
            // email change stays saved although a message is returned.
            Directory.CreateDirectory(ProfileFolder);
            await File.WriteAllTextAsync(FullNamePath, fullName.Trim());
            UserFullName = fullName.Trim();
            UserEmail = user.Email ?? string.Empty;
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Perfil: no se pudieron guardar los datos");
            return "No se pudieron guardar los datos: " + ex.Message;
        }
    }

    public async Task<string?> ChangeUserPasswordAsync(string current, string newPassword, string confirm)
    {
        // Checked before any database access, with an exact, case-sensitive comparison.
        if (newPassword != confirm) return "La contraseña nueva y su confirmación no coinciden.";
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var sp = scope.ServiceProvider;
            var hash = await sp.GetRequiredService<MasterDbContext>().Users
                .Where(u => u.Id == Session.CurrentUserId).Select(u => u.PasswordHash).FirstAsync();
            // The current password is verified against the stored hash before the reset; a wrong
            // password changes nothing.
            if (!sp.GetRequiredService<IPasswordHasher>().Verify(current, hash))
                return "La contraseña actual no es correcta.";
            await sp.GetRequiredService<IUserAdminService>().ResetPasswordAsync(Session.CurrentUserId, newPassword);
            return null;
        }
        catch (ArgumentException ex)
        {
            // ArgumentException messages are shown as they are and are not logged.
            return ex.Message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Perfil: no se pudo cambiar la contraseña");
            return "No se pudo cambiar la contraseña: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies to a fixed path, replacing any previous photo; LoadAvatar then reads it back.
    /// </summary>
    public Task<string?> SetUserAvatarFromFileAsync(string path) => UpdateAvatarAsync(() =>
    {
        Directory.CreateDirectory(ProfileFolder);
        File.Copy(path, AvatarPath, overwrite: true);
    });

    /// <summary>
    /// File.Delete does not throw when the file is absent, so removing a photo that does not exist
    /// still succeeds and the photo is cleared.
    /// </summary>
    public Task<string?> RemoveUserAvatarAsync() => UpdateAvatarAsync(() => File.Delete(AvatarPath));

    private async Task<string?> UpdateAvatarAsync(Action change)
    {
        try
        {
            // The file work runs on the thread pool. The photo is then reloaded from disk, so it
            // shows whatever the file now holds.
            await Task.Run(change);
            UserAvatar = LoadAvatar();
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Perfil: no se pudo cambiar la foto");
            return "No se pudo cambiar la foto: " + ex.Message;
        }
    }
}
