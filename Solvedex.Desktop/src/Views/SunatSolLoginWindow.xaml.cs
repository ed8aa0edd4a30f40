/*
 * Drives the SUNAT online portal inside a WebView2 browser: it logs in with a RUC, SOL user and
 * password, then works in one of four modes picked by the constructor. The default mode opens the
 * receipts query from the menu and takes the token from the page's sessionStorage. Browse mode
 * opens one menu option for the user. Fetch mode runs a list of queries in their own pages and
 * stores each result in FetchResults. Capture mode writes every portal response and an index to a
 * folder. A 1.5 s DispatcherTimer and the navigation-completed events of the page and its frames
 * all call CheckAsync, which resumes from the progress fields each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Solvedex.Desktop.Configuration;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace Solvedex.Desktop.Views;

/// <summary>
/// SUNAT — Operaciones en Línea (SOL) dentro de un navegador WebView2: llena el RUC, el usuario SOL y la clave,
/// abre la consulta de comprobantes desde el menú y toma su token. Con otros modos la misma ventana descarga
/// consultas de SUNAT, abre una opción del menú para revisarla a mano o registra las respuestas del portal.
/// <para/>
/// La ventana queda pequeña mientras trabaja en segundo plano y solo muestra el portal cuando hace falta que el
/// usuario intervenga (por ejemplo, si el ingreso automático no entra).
/// </summary>
public partial class SunatSolLoginWindow : Window
{
    /// <summary>
    /// Menu entry used by MenuUrl when UsePlatformMenu is false; its host is the one CheckAsync,
    /// OpenTargetAsync and Continue_Click treat as proof that a session is open.
    /// </summary>
    private const string ClassicMenuUrl = "https://e-menu.sunat.gob.pe/cl-ti-itmenu/MenuInternet.htm";
    /// <summary>
    /// Code that OpenMenuOptionAsync searches for in the menu; the same code is embedded in
    /// ConsultaUrl, so both must change together.
    /// </summary>
    private const string ConsultaCode = "11.38.1.1.1";
    private const string ConsultaUrl = "https://e-menu.sunat.gob.pe/cl-ti-itmenu/MenuInternet.htm?action=execute&code=11.38.1.1.1&s=ww1";
    /// <summary>
    /// Appended to status messages whenever the automatic opening may not have worked, so the user
    /// can open the query by hand and the token probe still picks it up.
    /// </summary>
    private const string ManualHint = "En el menú de SUNAT abre «Comprobantes de pago» → «Consulta de comprobantes de pago» → " +
                                      "«Nueva consulta de comprobantes de pago». Solvedex tomará la sesión sola en cuanto se abra.";
    /// <summary>
    /// Once OpenConsultaFromMenuAsync has been called this many times without a "click" or "iframe"
    /// answer, it gives up on the menu and navigates to ConsultaUrl directly.
    /// </summary>
    private const int MaxOpenAttempts = 6;
    /// <summary>
    /// Cap of 8 MiB (8 × 1024 × 1024) per saved response. The copy loop tests the size only after
    /// each read, so a file can end up to one 81920-byte buffer larger.
    /// </summary>
    private const long MaxCaptureBytes = 8388608L;
    /// <summary>
    /// Placed between the pages that PostFromPageAsync joins and before the appended TXT report; it
    /// is public so code that reads a result can split it back into pages.
    /// </summary>
    public const string PageSeparator = "\n<!--SOLVEDEX-PAGINA-->\n";

    // Entradas al menú «SOL Plataforma»: si una responde «Error en la invocación» se prueba la siguiente.
    private static readonly string[] PlatformEntryUrls =
    [
        "https://e-menu.sunat.gob.pe/cl-ti-itmenu2/MenuInternetPlataforma.htm",
        "https://api-seguridad.sunat.gob.pe/v1/clientessol/SOL_CLIENT_ID/oauth2/loginMenuSol?lang=es-PE&showDni=true&showLanguages=false&originalUrl=https://e-menu.sunat.gob.pe/cl-ti-itmenu2/AutenticaMenuInternetPlataforma.htm"
    ];

    /// <summary>
    /// Pause after a menu page finishes loading before any option in it is clicked. _menuLoadedAt
    /// marks its start and is cleared whenever a new menu navigation begins.
    /// </summary>
    private static readonly TimeSpan MenuSettle = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// With no visible error on the login page, HandleLoginPageAsync waits this long after the
    /// automatic submit before it shows the portal.
    /// </summary>
    private static readonly TimeSpan AutoLoginTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// After this much waiting the status text tells the user SUNAT is slow and shows the seconds
    /// elapsed.
    /// </summary>
    private static readonly TimeSpan AutoLoginSlowNotice = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Path extensions that SaveResponseAsync drops before it even looks at the Content-Type
    /// header.
    /// </summary>
    private static readonly string[] SkippedExtensions =
        [".js", ".css", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".woff", ".woff2", ".ttf", ".eot", ".map"];
    /// <summary>
    /// Limit, counted from the moment a fetch page was opened, for that page to appear and for its
    /// query to return a result before a -1 result is recorded.
    /// </summary>
    private static readonly TimeSpan FetchPageTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Static, so it is shared by every window in the process. It holds the RUC whose cookies sit
    /// in the shared WebView2 profile. InitAsync wipes cookies when another RUC opens. Seeing the
    /// login page or wiping cookies clears it, and reaching the menu host sets it.
    /// </summary>
    private static string? _sessionRuc;

    /// <summary>
    /// Index into PlatformEntryUrls, advanced by HandlePlatformEntryErrorAsync. It may reach the
    /// array length: MenuUrl clamps it, and that value marks that the last entry also failed.
    /// </summary>
    private int _platformEntryIndex;
    private readonly string _ruc;
    private readonly string _user;
    /// <summary>
    /// May be null or empty; the automatic login is then never enabled and the password field is
    /// left untouched.
    /// </summary>
    private readonly string? _password;
    /// <summary>
    /// Set once the login fields hold our values, so later ticks on the login page do not overwrite
    /// what the user typed.
    /// </summary>
    private bool _filledLogin;
    /// <summary>
    /// Default mode only: once set, CheckAsync stops trying to open the query and just waits for
    /// the token.
    /// </summary>
    private bool _openedConsulta;
    /// <summary>
    /// Guard against re-entry: the timer and navigation events keep calling CheckAsync while an
    /// earlier call is still awaiting scripts.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Time the last successful navigation on the menu host completed; null while a menu navigation
    /// is under way, which holds back every settle check.
    /// </summary>
    private DateTime? _menuLoadedAt;
    /// <summary>
    /// Calls to OpenConsultaFromMenuAsync in this round; reset by Continue_Click and by the first
    /// session-expired recovery.
    /// </summary>
    private int _openAttempts;
    /// <summary>
    /// Session-expired detections. The first triggers a full reset and a fresh login, and any later
    /// one hands the portal to the user.
    /// </summary>
    private int _sessionErrors;
    /// <summary>
    /// True while the full-size portal is visible; only SetCompactLayout sets it back to false.
    /// </summary>
    private bool _showingBrowser;
    /// <summary>
    /// Marks that the portal was shown only because the login page needed the user, so CheckAsync
    /// shrinks the window again once the menu appears.
    /// </summary>
    private bool _shownForLogin;
    /// <summary>
    /// Computed once in the constructor from the password and the per-RUC preference.
    /// </summary>
    private readonly bool _autoLogin;
    /// <summary>
    /// True from the automatic submit until any non-login page is reached; while set, a new login
    /// page is read as a failed or pending attempt rather than submitted again.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// Time of the automatic submit, the start of the AutoLoginTimeout and AutoLoginSlowNotice
    /// windows.
    /// </summary>
    private DateTime _autoLoginAt;
    /// <summary>
    /// Set once the automatic login has been declared failed, so the error check and the log entry
    /// run only once per attempt.
    /// </summary>
    private bool _autoLoginGaveUp;
    /// <summary>
    /// Message read from the login page when the automatic login failed, shown to the user; null
    /// when SUNAT showed nothing.
    /// </summary>
    private string? _autoLoginError;
    /// <summary>
    /// A non-null folder selects capture mode.
    /// </summary>
    private readonly string? _captureFolder;
    /// <summary>
    /// Capture target asked for while the browser was not on the menu; CheckAsync's capture branch
    /// opens it once the menu settles.
    /// </summary>
    private SolMenuTarget? _pendingTarget;
    /// <summary>
    /// Makes sure the first capture target is opened automatically only once.
    /// </summary>
    private bool _autoOpenedTarget;
    /// <summary>
    /// Incremented atomically; it numbers the saved response files and is exposed as CapturedCount.
    /// </summary>
    private int _captureSeq;
    /// <summary>
    /// Appending writer for the capture index; null outside capture mode, when the folder could not
    /// be created, or after close, and WriteIndex then writes nothing.
    /// </summary>
    private StreamWriter? _captureIndex;
    /// <summary>
    /// Position in _fetchQueries; it advances by one each time a result, good or failed, is stored.
    /// </summary>
    private int _fetchIndex;
    /// <summary>
    /// PagePath of the page that was last opened for a query. RunFetchStepAsync compares it with
    /// the current query's PagePath to decide between opening the page and running the query.
    /// </summary>
    private string? _fetchOpenedPage;
    /// <summary>
    /// Time the current fetch page was opened; the start of FetchPageTimeout.
    /// </summary>
    private DateTime _fetchOpenedAt;
    /// <summary>
    /// Failed menu-open attempts for the current fetch page; the fourth failure moves on anyway.
    /// </summary>
    private int _fetchOpenAttempts;
    /// <summary>
    /// A non-null target selects browse mode.
    /// </summary>
    private SolMenuTarget? _browseTarget;
    private bool _browseOpened;
    /// <summary>
    /// Set when fetching ends while the portal is visible: the window stays open and Cancel_Click
    /// then reports success.
    /// </summary>
    private bool _fetchDone;

    /// <summary>
    /// Drives CheckAsync every 1.5 s even when no navigation event fires, for example while a menu
    /// waits out MenuSettle.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Live frames, added on FrameCreated and removed on Destroyed or when a script call on them
    /// throws. Loops iterate over ToList copies because handlers may change the list while they
    /// await.
    /// </summary>
    private readonly List<CoreWebView2Frame> _frames = [];
    /// <summary>
    /// Options offered as buttons in capture mode; the first one is opened automatically.
    /// </summary>
    private readonly IReadOnlyList<SolMenuTarget> _captureTargets = Array.Empty<SolMenuTarget>();
    /// <summary>
    /// Label of the option last opened in capture mode, shown in the status text; empty until one
    /// is opened.
    /// </summary>
    private string _lastOpenedLabel = string.Empty;
    /// <summary>
    /// A non-empty list selects fetch mode; only the fetch constructor sets it.
    /// </summary>
    private readonly IReadOnlyList<SolFetchQuery> _fetchQueries = Array.Empty<SolFetchQuery>();
    /// <summary>
    /// Throttles navigation back to the menu from other hosts to once every 20 s; MinValue lets the
    /// first one happen at once.
    /// </summary>
    private DateTime _fetchMenuNavAt = DateTime.MinValue;

    /// <summary>
    /// Entra por el menú «SOL Plataforma» en lugar del menú clásico.
    /// </summary>
    public bool UsePlatformMenu { get; init; }

    /// <summary>
    /// Read from sessionStorage of the receipts host; once set, CheckAsync returns at once and the
    /// dialog closes with true.
    /// </summary>
    public string? Token { get; private set; }

    public int CapturedCount => _captureSeq;

    /// <summary>
    /// Keyed by each query's Key with ordinal comparison; a query that failed still gets an entry
    /// with status -1.
    /// </summary>
    public Dictionary<string, SolFetchResult> FetchResults { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// CheckAsync tests the modes in the order browse, fetch, capture; the default mode is what
    /// remains when none applies.
    /// </summary>
    private bool IsCaptureMode => _captureFolder is not null;

    private bool IsFetchMode => _fetchQueries.Count > 0;

    private bool IsBrowseMode => _browseTarget is not null;

    /// <summary>
    /// Clamps the index so that, with two entries, an index of 2 (both failed) still yields the
    /// second entry.
    /// </summary>
    private string MenuUrl => UsePlatformMenu
        ? PlatformEntryUrls[Math.Min(_platformEntryIndex, PlatformEntryUrls.Length - 1)]
        : ClassicMenuUrl;

    /// <summary>
    /// SUNAT respondió «Error en la invocación» en la entrada al menú «SOL Plataforma»: se prueba la otra
    /// entrada; cuando ya no queda ninguna se muestra el portal con un aviso para entrar a mano.
    /// </summary>
    private async Task<bool> HandlePlatformEntryErrorAsync()
    {
        // Reads up to 4000 characters of visible text. RunScriptAsync returns null when the page
        // does not answer within 3 s, and that counts as no error.
        string? text = await RunScriptAsync("document.body ? document.body.innerText.slice(0, 4000) : ''");
        // The phrase is cut before its accented letter so the text matches with or without the
        // accent.
        if (text is null || !text.Contains("Error en la invocaci", StringComparison.OrdinalIgnoreCase))
            return false;
        // With two entries, the first error moves from index 0 to 1 and loads the second entry.
        if (_platformEntryIndex < PlatformEntryUrls.Length - 1)
        {
            _platformEntryIndex++;
            WriteIndex($"SOL Plataforma: «Error en la invocación»; se prueba {MenuUrl}");
            // The new entry leads to a fresh login page, whose fields must be filled again.
            _filledLogin = false;
            Browser.CoreWebView2.Navigate(MenuUrl);
            return true;
        }

        // The last entry failed too: the index moves past the end so any later error page falls
        // through to false and this warning is shown only once.
        if (_platformEntryIndex == PlatformEntryUrls.Length - 1)
        {
            _platformEntryIndex++;
            ShowBrowser("SUNAT no aceptó la entrada al menú «SOL Plataforma» («Error en la invocación»). " +
                "Pulsa «Volver» en la página, inicia sesión y abre tú la consulta de detracciones; Solvedex " +
                "registra igual lo que responda SUNAT.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ventana que inicia sesión y abre una opción del menú para que el usuario la revise.
    /// </summary>
    public static SunatSolLoginWindow ForBrowsing(string ruc, string user, string? password, SolMenuTarget target)
    {
        // Uses the capture constructor with no folder, so nothing is recorded; the initializer can
        // set the private fields because it runs inside the class.
        var window = new SunatSolLoginWindow(ruc, user, password, null, null)
        {
            _browseTarget = target,
            Title = "SUNAT — " + target.Label
        };
        // The window is not loaded yet, so ShowBrowser below only sizes it and sets the message;
        // centring on the owner and activation are skipped.
        window.TitleText.Text = target.Label + " en SUNAT";
        window.ContinueButton.Visibility = Visibility.Collapsed;
        window.CancelButton.Content = "Cerrar";
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowBrowser("Entrando a SUNAT Operaciones en Línea…");
        return window;
    }

    /// <summary>
    /// Ventana de descarga: inicia sesión y ejecuta cada consulta en la página de SUNAT que le corresponde.
    /// </summary>
    public SunatSolLoginWindow(string ruc, string user, string? password, IReadOnlyList<SolFetchQuery> fetchQueries)
        : this(ruc, user, password, null, null)
    {
        // The chained constructor has already run SetCompactLayout while IsFetchMode was still
        // false, which left ShowBrowserButton visible; it is hidden again here and the busy panel
        // is recomputed now that fetch mode is on.
        _fetchQueries = fetchQueries;
        Title = "SUNAT — Descarga";
        TitleText.Text = "Descarga desde SUNAT";
        ContinueButton.Visibility = Visibility.Collapsed;
        ShowBrowserButton.Visibility = Visibility.Collapsed;
        // Elapsed-time counter for the busy panel: after 125 s it shows 2:05. It is stopped on
        // Closed.
        DateTime started = DateTime.Now;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            TimeSpan elapsed = DateTime.Now - started;
            ElapsedText.Text = $"Descargando… {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        };
        timer.Start();
        Closed += (_, _) => timer.Stop();
        UpdateBusyPanel();
    }

    public SunatSolLoginWindow(string ruc, string user, string? password,
        string? captureFolder = null, IReadOnlyList<SolMenuTarget>? captureTargets = null)
    {
        // Must run first: every named element used below comes from the XAML.
        InitializeComponent();
        _ruc = ruc;
        _user = user;
        _password = password;
        _captureFolder = captureFolder;
        _captureTargets = captureTargets ?? Array.Empty<SolMenuTarget>();
        // Automatic login needs a non-empty password and the saved per-RUC preference.
        _autoLogin = !string.IsNullOrEmpty(password) && SolLoginPreferences.IsAutoLogin(ruc);

        // Capture mode adds one button per target; each click opens that target, and the outline
        // style is applied only when the resource exists.
        if (IsCaptureMode)
        {
            Title = "SUNAT — Registro de consulta";
            TitleText.Text = "Registro de consultas en SOL";
            ContinueButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Terminar";
            foreach (var target in _captureTargets)
            {
                var button = new Button
                {
                    Content = target.Label,
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = $"Abrir «{target.Label}» (opción {target.Code} del menú SOL)"
                };
                if (TryFindResource("OutlineButton") is Style outline) button.Style = outline;
                button.Click += async (_, _) => await OpenTargetAsync(target);
                TargetButtons.Children.Add(button);
            }
        }

        // Every other mode starts compact; ForBrowsing shows the portal right after this
        // constructor returns.
        if (IsCaptureMode)
        {
            // El modo de registro sí muestra el portal desde el principio.
            ShowBrowser(null);
        }
        else
        {
            SetCompactLayout();
        }

        // Browser setup waits for Loaded and runs only once per window.
        Loaded += async (_, _) => await InitAsync();
        // After close the index writer is disposed and cleared, so late responses write nothing;
        // WriteIndex also catches ObjectDisposedException for writes already in flight.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _captureIndex?.Dispose();
            _captureIndex = null;
        };
    }

    private void UpdateBusyPanel()
    {
        // The busy panel shows only in fetch mode while the window is compact and fetching has not
        // finished.
        BusyPanel.Visibility = IsFetchMode && !_showingBrowser && !_fetchDone ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task InitAsync()
    {
        try
        {
            // Perfil aparte: no comparte las cookies de SUNAT con el navegador del usuario.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Solvedex", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo iniciar el navegador WebView2");
            StatusText.Text = "No se pudo abrir el navegador integrado (Microsoft Edge WebView2). " +
                              "Instálalo desde https://go.microsoft.com/fwlink/p/?LinkId=2124703 y vuelve a intentar.";
            return;
        }

        var core = Browser.CoreWebView2;

        // El portal abre la consulta y otros enlaces en ventanas nuevas: se siguen en la misma ventana.
        core.NewWindowRequested += async (_, e) =>
        {
            // Suppresses the popup. Web links load in this same view, so CheckAsync still sees the
            // page.
            e.Handled = true;
            if (e.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Los enlaces blob:/data: se descargan desde el frame que los creó; si ninguno puede, desde la página.
                string js = JsonSerializer.Serialize(e.Uri);
                // The URI is embedded as a JSON string literal. The script returns 'no' for a blob
                // URL from another origin, since only its creator can read it. Otherwise it clicks
                // a temporary anchor with a download attribute, which ends up in DownloadStarting.
                string script = "(()=>{try{const u=" + js + ";if(u.startsWith('blob:')&&!u.startsWith('blob:'+location.origin+'/'))return 'no';"
                    + "const a=document.createElement('a');a.href=u;a.download='';document.body.appendChild(a);a.click();a.remove();return 'ok';}"
                    + "catch(_){return 'no';}})();";
                // ExecuteScriptAsync returns JSON, so a success comes back as "ok" in quotes; the
                // first frame that answers it ends the search.
                foreach (var frame in _frames.ToList())
                {
                    try
                    {
                        string r = await frame.ExecuteScriptAsync(script);
                        if (r.Contains("ok")) return;
                    }
                    catch
                    {
                        // El frame ya no existe; se prueba el resto.
                    }
                }
                // Last resort on the top page; any error is ignored.
                try { await core.ExecuteScriptAsync(script); } catch { /* ninguno pudo */ }
                return;
            }
            core.Navigate(e.Uri);
        };

        // Las descargas del portal se guardan en Descargas y se muestran en la barra de estado.
        core.DownloadStarting += (_, e) =>
        {
            try
            {
                // Redirects every download to the Downloads folder under the user profile; Handled
                // = true suppresses WebView2's own download UI.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(folder);
                string name = Path.GetFileName(e.ResultFilePath);
                if (string.IsNullOrWhiteSpace(name))
                    name = "SUNAT";
                // A name without an extension gets one from the MIME type through ExtensionFor.
                if (Path.GetExtension(name).Length == 0)
                    name += ExtensionFor(e.DownloadOperation.MimeType);
                // Adds a numbered suffix instead of overwriting an existing file.
                string target = UniquePath(folder, name);
                e.ResultFilePath = target;
                e.Handled = true;
                StatusText.Text = "Descargando " + Path.GetFileName(target) + "…";
                // StateChanged is handled through the Dispatcher because it updates StatusText; a
                // completed download opens Explorer with the file selected.
                e.DownloadOperation.StateChanged += (_, _) => Dispatcher.Invoke(() =>
                {
                    var op = e.DownloadOperation;
                    if (op.State == CoreWebView2DownloadState.Completed)
                    {
                        Log.Information("SOL: archivo descargado en {Path}", target);
                        StatusText.Text = "Descargado: " + Path.GetFileName(target) + " (en tu carpeta Descargas).";
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = $"/select,\"{target}\"",
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "SOL: no se pudo abrir la carpeta de Descargas");
                        }
                    }
                    else if (op.State == CoreWebView2DownloadState.Interrupted)
                    {
                        Log.Warning("SOL: descarga interrumpida ({Reason}) {Path}", op.InterruptReason, target);
                        StatusText.Text = $"No se pudo descargar {Path.GetFileName(target)} ({op.InterruptReason}). Vuelve a intentarlo.";
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SOL: no se pudo preparar la descarga");
            }
        };

        // Frames are tracked so probes and fetch scripts can reach pages inside iframes, and their
        // navigations also trigger CheckAsync.
        core.FrameCreated += (_, e) =>
        {
            CoreWebView2Frame frame = e.Frame;
            _frames.Add(frame);
            frame.Destroyed += (_, _) => _frames.Remove(frame);
            frame.NavigationCompleted += async (_, _) => await CheckAsync();
        };

        // Otra empresa (RUC distinto al de la sesión anterior): se borran las cookies de SUNAT.
        if (!string.Equals(_sessionRuc, _ruc, StringComparison.Ordinal))
        {
            core.CookieManager.DeleteAllCookies();
            _sessionRuc = null;
        }

        core.NavigationStarting += (_, e) =>
        {
            // A new menu navigation clears the load time, so the MenuSettle countdown starts again
            // once it completes.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var opening)
                && opening.Host.Equals("e-menu.sunat.gob.pe", StringComparison.OrdinalIgnoreCase))
            {
                _menuLoadedAt = null;
            }
        };

        core.NavigationCompleted += async (_, e) =>
        {
            // Uses core.Source, the address after any redirects; failed navigations leave the load
            // time unset but still trigger a check.
            if (e.IsSuccess && Uri.TryCreate(core.Source, UriKind.Absolute, out var uri)
                && uri.Host.Equals("e-menu.sunat.gob.pe", StringComparison.OrdinalIgnoreCase))
            {
                _menuLoadedAt = DateTime.Now;
            }
            await CheckAsync();
        };

        // Capture hooks are attached before the first Navigate so the first requests are recorded
        // too.
        if (IsCaptureMode)
            StartCapture(core);

        // The first navigation goes to the chosen menu, which redirects to the login page when
        // there is no session.
        core.Navigate(MenuUrl);
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
    }

    /// <summary>
    /// SUNAT ya terminó de cargar: si pide iniciar sesión, llena usuario y clave; si el menú está abierto,
    /// sigue hasta la consulta y toma su token. Revisa también los frames de la página.
    /// </summary>
    private async Task CheckAsync()
    {
        // Nothing more to do once the token is in hand, and nothing can run before the browser
        // exists.
        if (_checking || Browser.CoreWebView2 is null || Token is not null)
            return;

        _checking = true;
        try
        {
            if (!Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var current))
                return;
            string host = current.Host.ToLowerInvariant();

            // Reaching the login host means the session is gone; clearing _sessionRuc also makes
            // the next window wipe cookies.
            if (host.StartsWith("api-seguridad.", StringComparison.Ordinal))
            {
                _sessionRuc = null;
                await HandleLoginPageAsync();
                return;
            }

            // Only the platform menu can return the invocation error; when handled, this tick
            // ends.
            if (UsePlatformMenu && host == "e-menu.sunat.gob.pe" && await HandlePlatformEntryErrorAsync())
                return;

            // Una vez que el menú ya respondió, esa es la confirmación de SUNAT.
            if (_autoLoginTried)
            {
                Log.Information("SOL: ingreso automático correcto");
                _autoLoginTried = false;
                _autoLoginGaveUp = false;
                _autoLoginError = null;
            }

            // El menú de SOL abrió: la sesión ya existe y la ventana vuelve a ser pequeña (ver SetCompactLayout).
            if (host == "e-menu.sunat.gob.pe" && _sessionRuc is null)
            {
                _sessionRuc = _ruc;
                if (_shownForLogin && !IsCaptureMode && !IsBrowseMode)
                {
                    _shownForLogin = false;
                    SetCompactLayout();
                    if (Owner is { } owner)
                    {
                        Left = owner.Left + Math.Max(0, (owner.ActualWidth - Width) / 2);
                        Top = owner.Top + Math.Max(0, owner.ActualHeight / 2 - 90);
                    }
                    StatusText.Text = "Sesión iniciada. Solvedex sigue en segundo plano…";
                }
            }

            if (IsBrowseMode)
            {
                // Browse mode opens its target once, after the menu has settled, and then only
                // updates the status on each tick.
                if (!_browseOpened && host == "e-menu.sunat.gob.pe"
                    && _menuLoadedAt is { } browseLoadedAt && DateTime.Now - browseLoadedAt >= MenuSettle)
                {
                    _browseOpened = true;
                    await OpenTargetAsync(_browseTarget!);
                }
                StatusText.Text = _browseOpened
                    ? "«" + _browseTarget!.Label + "» abierto. Revisa en la página de SUNAT; al terminar pulsa «Cerrar»."
                    : "Sesión iniciada. Abriendo «" + _browseTarget!.Label + "»…";
                return;
            }

            // Fetch mode moves one step per tick; see RunFetchStepAsync.
            if (IsFetchMode)
            {
                await RunFetchStepAsync(host);
                return;
            }

            if (IsCaptureMode)
            {
                if (host == "e-menu.sunat.gob.pe"
                    && _menuLoadedAt is { } captureLoadedAt && DateTime.Now - captureLoadedAt >= MenuSettle)
                {
                    // A pending target comes first; otherwise the first capture target is opened,
                    // but only once per window.
                    SolMenuTarget? target = _pendingTarget
                        ?? (!_autoOpenedTarget && _captureTargets.Count > 0 ? _captureTargets[0] : null);
                    if (target is not null)
                    {
                        _autoOpenedTarget = true;
                        _pendingTarget = null;
                        await OpenTargetAsync(target);
                    }
                }
                StatusText.Text = _lastOpenedLabel.Length > 0
                    ? $"Registro activo ({_captureSeq} respuestas). Solvedex abrió «{_lastOpenedLabel}»: elige el periodo y pulsa Consultar " +
                      "(y Exportar/Descargar si hay). Abre las otras con los botones de arriba. Al final pulsa «Terminar»."
                    : UsePlatformMenu
                        ? $"Registro activo ({_captureSeq} respuestas). Inicia sesión y abre tú la consulta en el menú «SOL Plataforma»: " +
                          "elige el periodo, pulsa Consultar (y Exportar/Descargar si hay). Al final pulsa «Terminar»."
                        : $"Registro activo ({_captureSeq} respuestas). Inicia sesión; Solvedex abrirá la consulta sola.";
                return;
            }

            // Default mode: the top page is probed first, then every frame, so a token on the top
            // page takes precedence.
            List<PageProbe> probes = new();

            PageProbe? page = await ProbeAsync(script => Browser.CoreWebView2.ExecuteScriptAsync(script));
            if (page is not null) probes.Add(page);
            foreach (CoreWebView2Frame frame in _frames.ToList())
            {
                try
                {
                    PageProbe? framed = await ProbeAsync(script => frame.ExecuteScriptAsync(script));
                    if (framed is not null) probes.Add(framed);
                }
                catch (Exception ex) when (ex is InvalidOperationException or COMException)
                {
                    // A frame that throws is dropped so later ticks stop probing it.
                    _frames.Remove(frame);   // el frame ya no existe
                }
            }

            PageProbe? withToken = probes.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Token));
            if (withToken is not null)
            {
                Token = withToken.Token;
                _timer.Stop();
                // For a window shown with ShowDialog this also closes it; the caller then reads
                // Token.
                DialogResult = true;
                return;
            }

            // Either error phrase in any probe counts as an expired session.
            if (probes.Any(p => p.SessionError))
            {
                await RecoverFromSessionErrorAsync();
                return;
            }

            // The receipts page is open but its token is not stored yet; later ticks probe again.
            if (probes.Any(p => p.Host == "e-factura.sunat.gob.pe"))
            {
                StatusText.Text = "Esperando la consulta de comprobantes de SUNAT…";
                return;
            }

            if (host == "e-menu.sunat.gob.pe")
            {
                // Once the query was opened, or given up on, ticks only show the hint and keep
                // waiting for the token.
                if (_openedConsulta)
                {
                    StatusText.Text = "Abriendo la consulta de comprobantes… Si en unos segundos no aparece: " + ManualHint;
                    return;
                }

                // Holds back while the menu is still navigating or loaded less than 2.5 s ago.
                if (_menuLoadedAt is null || DateTime.Now - _menuLoadedAt < MenuSettle)
                {
                    StatusText.Text = "Sesión iniciada. Esperando que cargue el menú de SUNAT…";
                    return;
                }

                await OpenConsultaFromMenuAsync();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the next tick can try again; finally always
            // releases the guard.
            Log.Warning(ex, "SIRE: error revisando la ventana SOL");
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// El menú de SOL está abierto: se usa la opción «Nueva consulta de comprobantes de pago» del propio menú
    /// y, si tras varios intentos no aparece, se abre su página directamente.
    /// </summary>
    private async Task OpenConsultaFromMenuAsync()
    {
        // Counts every call. A "none" or null result leaves _openedConsulta false so the next tick
        // retries; on the sixth failed call the page is loaded directly instead.
        _openAttempts++;
        StatusText.Text = "Sesión iniciada. Abriendo la consulta de comprobantes desde el menú…";
        string? how = await OpenMenuOptionAsync(ConsultaCode, "nueva consulta de comprobantes de pago");
        Log.Information("SIRE: apertura de la consulta desde el menú SOL → {How} (intento {Attempt})",
            how ?? "sin respuesta", _openAttempts);
        // A click is trusted as success even if nothing opens; CheckAsync then shows the manual
        // hint while it waits for the token.
        if (how == "click" || how == "iframe")
        {
            _openedConsulta = true;
            return;
        }

        if (_openAttempts >= MaxOpenAttempts)
        {
            _openedConsulta = true;
            Browser.CoreWebView2.Navigate(ConsultaUrl);
        }
    }

    /// <summary>
    /// Classic-menu execute address for any option code, the same form as ConsultaUrl.
    /// </summary>
    private static string MenuOptionUrl(string code) =>
        "https://e-menu.sunat.gob.pe/cl-ti-itmenu/MenuInternet.htm?action=execute&code=" + code + "&s=ww1";

    /// <summary>
    /// Abre una opción del menú SOL por su código (o por el id de un elemento si empieza con «#»).
    /// Devuelve «click», «iframe», «none» o null si la página no respondió.
    /// </summary>
    private async Task<string?> OpenMenuOptionAsync(string code, string label)
    {
        // An option code starting with '#' names an element id instead: that element is clicked,
        // or 'none' is returned when it is absent.
        if (code.StartsWith('#'))
        {
            string byId = "(function () {\n  var el = document.getElementById(" + JsonSerializer.Serialize(code.Substring(1)) +
                          ");\n  if (!el) return 'none';\n  el.click();\n  return 'click';\n})();";
            string? clicked = await RunScriptAsync(byId);
            return clicked is null ? null : JsonSerializer.Deserialize<string>(clicked);
        }

        // The code is matched as an id suffix with dots or with underscores ("11.38.1.1.1" becomes
        // "11_38_1_1_1"), or through data attributes. On the platform menu the page's own ejecuta
        // or logoutAndLoad function is called when defined. Failing that, an element with at most
        // two children whose collapsed lowercase text equals the label is clicked. The classic
        // menu finally loads the option into its application iframe.
        string script = $$"""
            (function () {
              const code = {{JsonSerializer.Serialize(code)}};
              const codeU = code.split('.').join('_');
              const url = {{JsonSerializer.Serialize(MenuOptionUrl(code))}};
              const platform = {{(UsePlatformMenu ? "true" : "false")}};
              // «SOL Plataforma» (13/10/2026): las opciones son <li class="nivel4" data-id="55.2.1.1.4">; si no está
              // a la vista, se usa la misma función del menú (ejecuta/logoutAndLoad), que agrega su idCache.
              let el = document.querySelector('[id$="' + codeU + '"],[id$="' + code + '"],[data-codigo="' + code + '"],[data-code="' + code + '"],li[data-id="' + code + '"]');
              if (!el && platform) {
                const purl = 'MenuInternetPlataforma.htm?action=execute&code=' + code;
                try {
                  if (typeof ejecuta === 'function') { ejecuta(purl, false, '', '', code); return 'click'; }
                  if (typeof logoutAndLoad === 'function') { logoutAndLoad(purl); return 'click'; }
                } catch (e) { }
              }
              if (!el) {
                const want = {{JsonSerializer.Serialize(label.ToLowerInvariant())}};
                el = Array.from(document.querySelectorAll('a,li,span,div,td'))
                  .find(e => e.children.length <= 2 && (e.textContent || '').replace(/\s+/g, ' ').trim().toLowerCase() === want);
              }
              if (el) {
                const target = el.tagName === 'A' ? el : (el.querySelector('a') || el);
                target.click();
                return 'click';
              }
              const frame = document.getElementById('iframeApplication') || document.querySelector('iframe[name="iframeApplication"]');
              if (frame && !platform) { frame.src = url; return 'iframe'; }
              return 'none';
            })();
            """;
        // The script's string result arrives JSON-encoded and is decoded to the bare word.
        string? result = await RunScriptAsync(script);
        return result is null ? null : JsonSerializer.Deserialize<string>(result);
    }

    private Task RecoverFromSessionErrorAsync()
    {
        // Synchronous despite the Task type. The first expiry resets every progress field, wipes
        // cookies and reloads the menu, which leads to a new login, automatic if enabled.
        _sessionErrors++;
        Log.Warning("SIRE: SUNAT respondió «sesión expirada» en la ventana SOL (vez {Count})", _sessionErrors);
        if (_sessionErrors == 1)
        {
            StatusText.Text = "SUNAT cerró la sesión. Vuelve a pulsar «Iniciar sesión»; esta vez Solvedex abrirá la consulta desde el menú.";
            _filledLogin = false;
            _openedConsulta = false;
            _openAttempts = 0;
            _menuLoadedAt = null;
            Browser.CoreWebView2.CookieManager.DeleteAllCookies();
            _sessionRuc = null;
            _autoLoginTried = false;
            _autoLoginGaveUp = false;
            Browser.CoreWebView2.Navigate(MenuUrl);
        }
        else
        {
            // A second expiry hands the portal to the user; setting _openedConsulta stops further
            // automatic opening while the token is still watched for.
            ShowBrowser("SUNAT volvió a cerrar la sesión. Pulsa «Volver», inicia sesión y luego: " + ManualHint);
            _openedConsulta = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Static and given an executor, so the same probe runs on the top page or on any frame. The
    /// token is read only on the receipts host, and the error flag is set by either of two partial
    /// phrases so accents do not matter.
    /// </summary>
    private static async Task<PageProbe?> ProbeAsync(Func<string, Task<string>> execute)
    {
        Task<string> run = execute("""
            (function () {
              let token = null;
              try { token = location.host === 'e-factura.sunat.gob.pe' ? sessionStorage.getItem('SUNAT.token') : null; } catch (e) { }
              const text = ((document.body && document.body.innerText) || '').toLowerCase();
              const err = text.indexOf('no se ha encontrado informaci') >= 0 || text.indexOf('el tiempo de la sesi') >= 0;
              return JSON.stringify({ host: location.host, token: token, err: err });
            })();
            """);
        // Abandons a script that takes longer than 3 s; the continuation reads the exception so an
        // abandoned task's failure is not left unobserved.
        if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(3))) != run)
        {
            _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return null;
        }

        // The script returns a JSON string, and ExecuteScriptAsync encodes it again, hence the
        // decode followed by the parse.
        string? json = JsonSerializer.Deserialize<string>(await run);
        if (string.IsNullOrEmpty(json))
            return null;

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        string pageHost = root.TryGetProperty("host", out var hostElement) ? hostElement.GetString() ?? string.Empty : string.Empty;
        string? token = root.TryGetProperty("token", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.String
            ? tokenElement.GetString()
            : null;
        bool sessionError = root.TryGetProperty("err", out var errElement) && errElement.ValueKind == JsonValueKind.True;
        // The host is lowercased so callers can compare it directly.
        return new PageProbe(pageHost.ToLowerInvariant(), token, sessionError);
    }

    private async Task<bool> FillLoginAsync(bool submit = false)
    {
        // Clicks the by-RUC tab first, then sets each field and fires input and change events so
        // the page's scripts see the values. An empty value leaves a field as it was. The result
        // is true only if the RUC field was set. With submit, the accept button is clicked 300 ms
        // later, and a missing button returns false.
        string script = $$"""
            (function () {
              const set = (id, v) => {
                const el = document.getElementById(id);
                if (!el || v === null || v === '') return false;
                el.value = v;
                el.dispatchEvent(new Event('input', { bubbles: true }));
                el.dispatchEvent(new Event('change', { bubbles: true }));
                return true;
              };
              const porRuc = document.getElementById('btnPorRuc');
              if (porRuc) porRuc.click();
              const ok = set('txtRuc', {{JsonSerializer.Serialize(_ruc)}});
              set('txtUsuario', {{JsonSerializer.Serialize(_user)}});
              set('txtContrasena', {{JsonSerializer.Serialize(_password ?? string.Empty)}});
              const btn = document.getElementById('btnAceptar');
              if (btn) btn.focus();
              if (ok && {{(submit ? "true" : "false")}}) {
                if (!btn) return false;
                setTimeout(function () { btn.click(); }, 300);
              }
              return ok;
            })();
            """;
        // ExecuteScriptAsync returns JSON, so success is the literal text true; a timeout gives
        // null and counts as false.
        return await RunScriptAsync(script) == "true";
    }

    private async Task<string?> RunScriptAsync(string script)
    {
        // Returns the raw JSON result, or null when the page does not answer within 3 s.
        Task<string> run = Browser.CoreWebView2.ExecuteScriptAsync(script);
        if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(3))) != run)
        {
            _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return null;
        }
        return await run;
    }

    /// <summary>
    /// Click handler. It works only on the menu host and restarts the open attempts.
    /// </summary>
    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (Browser.CoreWebView2 is null)
            return;

        if (!Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var current)
            || !current.Host.Equals("e-menu.sunat.gob.pe", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "Primero inicia sesión en SUNAT; luego pulsa «Continuar».";
            return;
        }

        _openedConsulta = false;
        _openAttempts = 0;
        // MinValue makes later ticks see the menu as long settled, so they go on opening without
        // another wait.
        _menuLoadedAt = DateTime.MinValue;
        await OpenConsultaFromMenuAsync();
    }

    private async Task OpenTargetAsync(SolMenuTarget target)
    {
        if (Browser.CoreWebView2 is null)
            return;

        // A code starting with http is a page address and is loaded directly; the login flag is
        // reset in case that page asks for a login.
        if (target.Code.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            _filledLogin = false;
            _lastOpenedLabel = target.Label;
            WriteIndex($"ABRIR {target.Code} «{target.Label}»");
            Browser.CoreWebView2.Navigate(target.Code);
            return;
        }

        // Away from the menu the target is kept as pending and the menu is loaded; in capture mode
        // CheckAsync opens it after the menu settles.
        if (!Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var current)
            || !current.Host.Equals("e-menu.sunat.gob.pe", StringComparison.OrdinalIgnoreCase))
        {
            _pendingTarget = target;
            Browser.CoreWebView2.Navigate(MenuUrl);
            return;
        }

        // The menu text, when given, is what the text match looks for; otherwise the label is
        // used.
        string? how = await OpenMenuOptionAsync(target.Code, target.MenuText ?? target.Label);
        WriteIndex($"ABRIR {target.Code} «{target.Label}» → {how ?? "sin respuesta"}");
        if (how == "click" || how == "iframe")
        {
            _lastOpenedLabel = target.Label;
        }
        else
        {
            _lastOpenedLabel = target.Label;
            // On failure the platform menu asks the user to open the option; the classic menu
            // loads the option's execute address instead, unless the code is an element id.
            if (UsePlatformMenu)
                StatusText.Text = "Abre tú «" + target.Label + "» en el menú de SUNAT; Solvedex registra lo que responda. Al final pulsa «Terminar».";
            else if (!target.Code.StartsWith('#'))
                Browser.CoreWebView2.Navigate(MenuOptionUrl(target.Code));
        }
    }

    /// <summary>
    /// Un paso del modo descarga: abre la página de la consulta actual desde el menú y, cuando ya cargó,
    /// ejecuta la consulta dentro de ella y guarda la respuesta.
    /// </summary>
    private async Task RunFetchStepAsync(string host)
    {
        // All queries are done. If the portal is visible the window stays open for the user;
        // otherwise DialogResult closes it with success.
        if (_fetchIndex >= _fetchQueries.Count)
        {
            _timer.Stop();
            if (_showingBrowser)
            {
                _fetchDone = true;
                StatusText.Text = "Descarga terminada: Solvedex ya tiene la lista. Puedes seguir mirando; al terminar pulsa «Cerrar».";
                CancelButton.Content = "Cerrar";
                return;
            }
            DialogResult = true;
            return;
        }

        SolFetchQuery query = _fetchQueries[_fetchIndex];
        StatusText.Text = $"Sesión iniciada. Bajando de SUNAT: {query.Description} ({_fetchIndex + 1}/{_fetchQueries.Count})…";

        // The query runs only when its page is found and was opened for a query with the same
        // PagePath. Because _fetchOpenedPage is not cleared after a result, a following query on
        // the same page runs at once without reopening it.
        Func<string, Task<string>>? context = await FindPageContextAsync(query.PagePath);
        if (context is not null && _fetchOpenedPage == query.PagePath)
        {
            SolFetchResult? result = query.Script is not null
                ? await RunPageScriptAsync(context, query.Script, query.ScriptTimeoutSeconds)
                : await PostFromPageAsync(context, query.Endpoint, query.Body, query.NextEndpoint, query.Method, query.JsonPages);
            // A null result means the page was not ready. Ticks keep retrying until 45 s after
            // opening; then a -1 result is stored and the portal is shown.
            if (result is null)
            {
                if (DateTime.Now - _fetchOpenedAt <= FetchPageTimeout)
                    return;
                result = new SolFetchResult(-1, "«" + (query.Target.MenuText ?? query.Target.Label) + "» se abrió pero no terminó de cargar.");
                if (!_showingBrowser)
                    ShowBrowser("«" + (query.Target.MenuText ?? query.Target.Label) + "» no terminó de cargar. Revisa si la página muestra algún aviso.");
            }
            FetchResults[query.Key] = result;
            Log.Information("SUNAT: consulta {Key} → HTTP {Status}, {Length} caracteres", query.Key, result.Status, result.Text.Length);
            // The next tick moves on to the next query.
            _fetchIndex++;
            return;
        }

        // The page has not been opened for this query yet, which needs the menu. From any other
        // host the menu is loaded again at most once every 20 s.
        if (_fetchOpenedPage != query.PagePath)
        {
            if (host != "e-menu.sunat.gob.pe")
            {
                if (DateTime.Now - _fetchMenuNavAt > TimeSpan.FromSeconds(20))
                {
                    _fetchMenuNavAt = DateTime.Now;
                    Browser.CoreWebView2.Navigate(MenuUrl);
                }
                return;
            }

            if (_menuLoadedAt is null || DateTime.Now - _menuLoadedAt < MenuSettle)
                return;

            // Failed opens retry on the next tick: with the counter at 0, failures 1 to 3 return,
            // and the fourth moves on. On the classic menu it also loads the option's address
            // directly.
            string? how = await OpenMenuOptionAsync(query.Target.Code, query.Target.MenuText ?? query.Target.Label);
            Log.Information("SUNAT: apertura de {Code} para la descarga → {How}", query.Target.Code, how ?? "sin respuesta");
            if (how != "click" && how != "iframe")
            {
                if (++_fetchOpenAttempts < 4)
                    return;
                if (!UsePlatformMenu && !query.Target.Code.StartsWith('#'))
                    Browser.CoreWebView2.Navigate(MenuOptionUrl(query.Target.Code));
            }
            // The page counts as opened whatever the result, and the 45 s wait for it to appear
            // starts now.
            _fetchOpenAttempts = 0;
            _fetchOpenedPage = query.PagePath;
            _fetchOpenedAt = DateTime.Now;
            return;
        }

        // The page never appeared within 45 s: the query is recorded as failed and the next one
        // starts from the menu.
        if (DateTime.Now - _fetchOpenedAt > FetchPageTimeout)
        {
            FetchResults[query.Key] = new SolFetchResult(-1,
                "SUNAT no abrió «" + (query.Target.MenuText ?? query.Target.Label) + "» (¿el usuario SOL no tiene esa opción?).");
            Log.Warning("SUNAT: no apareció la página {Path} para {Key}", query.PagePath, query.Key);
            if (!_showingBrowser)
                ShowBrowser("SUNAT no abrió «" + (query.Target.MenuText ?? query.Target.Label) + "». Revisa si la página muestra algún aviso; Solvedex sigue con lo demás.");
            _fetchIndex++;
            _fetchOpenedPage = null;
            if (_fetchIndex < _fetchQueries.Count)
                Browser.CoreWebView2.Navigate(MenuUrl);
        }
    }

    /// <summary>
    /// Busca la página (o el frame) cuya ruta contiene <paramref name="pagePath"/> y ya terminó de cargar.
    /// </summary>
    private async Task<Func<string, Task<string>>?> FindPageContextAsync(string pagePath)
    {
        // The top page matches by its path alone; frames must also report readyState complete.
        if (Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var current)
            && current.AbsolutePath.Contains(pagePath, StringComparison.OrdinalIgnoreCase))
        {
            return script => Browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        foreach (CoreWebView2Frame frame in _frames.ToList())
        {
            try
            {
                // Each frame answers with path and state joined by a bar, for example
                // "/app/consulta.htm|complete"; a frame that takes over 3 s is skipped for this
                // call.
                Task<string> run = frame.ExecuteScriptAsync("location.pathname + '|' + document.readyState");
                if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(3))) != run)
                    continue;
                string state = JsonSerializer.Deserialize<string>(await run) ?? string.Empty;
                if (state.Contains(pagePath, StringComparison.OrdinalIgnoreCase)
                    && state.EndsWith("|complete", StringComparison.Ordinal))
                {
                    return script => frame.ExecuteScriptAsync(script);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                _frames.Remove(frame);   // el frame ya no existe
            }
        }
        return null;
    }

    /// <summary>
    /// Ejecuta un script propio de la consulta en la página de SUNAT y espera su resultado.
    /// Devuelve null si la página todavía no está lista.
    /// </summary>
    private static async Task<SolFetchResult?> RunPageScriptAsync(Func<string, Task<string>> execute, string body, int timeoutSeconds = 90)
    {
        // The query body runs inside a function; a result of 'notready' means the page is not
        // ready yet, anything else (value or promise) is stored as JSON in window.__solvedexFetch
        // when it settles.
        string script = $$"""
            (function () {
              try {
                window.__solvedexFetch = null;
                var p = (function () {
            {{body}}
                })();
                if (p === 'notready') return 'notready';
                Promise.resolve(p).then(
                  function (t) { window.__solvedexFetch = JSON.stringify({ status: 200, text: typeof t === 'string' ? t : JSON.stringify(t) }); },
                  function (e) { window.__solvedexFetch = JSON.stringify({ status: -1, text: String((e && (e.mensaje || e.message)) || e) }); });
                return 'started';
              } catch (e) {
                window.__solvedexFetch = JSON.stringify({ status: -1, text: String(e) });
                return 'started';
              }
            })();
            """;
        // Only the start of the script is awaited, up to 10 s; a timeout or a 'notready' answer
        // returns null so the caller retries later.
        Task<string> run = execute(script);
        if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))) != run)
        {
            _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return null;
        }

        if (JsonSerializer.Deserialize<string>(await run) != "started")
            return null;

        // Waits at least 30 s whatever the query asks: 20 gives 30 s and 90 gives 90 s.
        DateTime deadline = DateTime.Now.AddSeconds(Math.Max(30, timeoutSeconds));
        while (DateTime.Now < deadline)
        {
            // Polls the window global every 800 ms, allowing each poll 5 s; the global is reset at
            // the start, so an earlier query's result is never read.
            await Task.Delay(800);
            string raw;
            try
            {
                Task<string> poll = execute("window.__solvedexFetch || ''");
                if (await Task.WhenAny(poll, Task.Delay(TimeSpan.FromSeconds(5))) != poll)
                    continue;
                raw = await poll;
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                // A poll that throws means the page or frame went away, and the query is recorded
                // as failed.
                return new SolFetchResult(-1, "La página de SUNAT se cerró antes de terminar la consulta.");
            }

            // Empty until the promise settles; the stored value is JSON inside the JSON that
            // ExecuteScriptAsync returns, so it is decoded twice.
            string? json = JsonSerializer.Deserialize<string>(raw);
            if (string.IsNullOrEmpty(json))
                continue;

            using JsonDocument doc = JsonDocument.Parse(json);
            int status = doc.RootElement.TryGetProperty("status", out var statusElement) && statusElement.TryGetInt32(out int code) ? code : -1;
            string text = doc.RootElement.TryGetProperty("text", out var textElement) ? textElement.GetString() ?? string.Empty : string.Empty;
            return new SolFetchResult(status, text);
        }

        return new SolFetchResult(-1, "SUNAT no respondió a tiempo.");
    }

    /// <summary>
    /// Envía la consulta desde la propia página de SUNAT (con sus cookies) y junta todas sus páginas.
    /// </summary>
    private static async Task<SolFetchResult> PostFromPageAsync(Func<string, Task<string>> execute, string endpoint, string body,
        string? nextEndpoint = null, string method = "POST", bool jsonPages = false)
    {
        // Sends synchronous XMLHttpRequests from inside SUNAT's page, so its cookies go along; an
        // X-Ruc header is added when the page has the meta token. With jsonPages and a 200 reply,
        // the "total" field sets how many pages to get. Pages 2 to total, up to 60, are requested
        // by rewriting page= in the endpoint. The first non-200 reply stops it, and pages are
        // joined with PageSeparator. A total of 3 fetches pages 2 and 3.
        string script = $$"""
            (function () {
              // Algunas apps de SOL (Buzón) exigen la cabecera X-Ruc con el valor de <meta name="meta-token">.
              var metaToken = document.querySelector('meta[name="meta-token"]');
              function send(verb, url, data) {
                var x = new XMLHttpRequest();
                x.open(verb, url, false);
                if (verb === 'POST') x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded; charset=UTF-8');
                x.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
                if (metaToken && metaToken.content) x.setRequestHeader('X-Ruc', metaToken.content);
                x.send(verb === 'POST' ? data : null);
                return x;
              }
              function post(url, data) { return send('POST', url, data); }
              try {
                var verb = {{JsonSerializer.Serialize(method.ToUpperInvariant())}};
                var x = send(verb, {{JsonSerializer.Serialize(endpoint)}}, {{JsonSerializer.Serialize(body)}});
                var text = x.responseText;
                if ({{(jsonPages ? "true" : "false")}} && x.status === 200) {
                  var total = 1;
                  try { total = parseInt(JSON.parse(text).total, 10) || 1; } catch (e) { }
                  for (var p = 2; p <= total && p <= 60; p++) {
                    var url = {{JsonSerializer.Serialize(endpoint)}}.replace(/([?&]page=)\d+/, '$1' + p);
                    var xp = send(verb, url, {{JsonSerializer.Serialize(body)}});
                    if (xp.status !== 200) break;
                    text += {{JsonSerializer.Serialize(PageSeparator)}} + xp.responseText;
                  }
                }
                var next = {{JsonSerializer.Serialize(nextEndpoint)}};
                var last = text;
                // [06/11/2026 — «el mismo recibo sale muchas veces»] Antes, si SOL devolvía otra vez la misma página,
                // se pegaba 60 veces (61 × 20 = 1220 filas). Ahora solo se acepta una respuesta cuyo «N a M de T»
                // avance; si no avanza se prueban las otras formas de pedir la siguiente y, si ninguna avanza, se para.
                function range(t) {
                  var r = /(\d+)\s*a\s*(\d+)\s*de\s*(\d+)/.exec(t || '');
                  return r ? [parseInt(r[1], 10), parseInt(r[2], 10), parseInt(r[3], 10)] : null;
                }
                // [13/11/2026 — «debemos crear un paginado»] Paginado como el navegador: se descarga /a/js/paginacion.js de
                // SUNAT y se ejecuta su función paginacion(tamaño, página) sobre un formulario simulado; los campos que llena
                // (y que enviaría con submit) son el cuerpo exacto del POST de la página siguiente. Si no se puede, se usan
                // los cuerpos conocidos (formPaginacion con página desde 0 o desde 1, NavigFormNext/currPage).
                var pagSrc = null, pagLog = [];
                function pagBody(size, page) {
                  try {
                    if (pagSrc === null) {
                      var xs = send('GET', '/a/js/paginacion.js', null);
                      pagSrc = xs.status === 200 ? xs.responseText : '';
                    }
                    if (!pagSrc) return null;
                    var fields = {}, submitted = false;
                    var form = new Proxy({}, {
                      get: function (t, k) {
                        if (k === 'submit') return function () { submitted = true; };
                        if (typeof k !== 'string' || k === 'action' || k === 'method' || k === 'target' || k === 'then') return undefined;
                        if (!fields[k]) fields[k] = { value: '' };
                        return fields[k];
                      },
                      set: function () { return true; }
                    });
                    var fakeDoc = { formPaginacion: form, forms: { formPaginacion: form, 0: form },
                                    getElementById: function () { return form; }, getElementsByName: function () { return [form]; } };
                    var fn = new Function('document', pagSrc + '\n;return typeof paginacion === "function" ? paginacion : null;')(fakeDoc);
                    if (!fn) return null;
                    fn(size, page);
                    if (!submitted) return null;
                    var parts = [];
                    for (var f in fields) if (fields[f] && fields[f].value !== '') parts.push(encodeURIComponent(f) + '=' + encodeURIComponent(fields[f].value));
                    return parts.length ? parts.join('&') : null;
                  } catch (e) { pagLog.push('paginacion.js: ' + e); return null; }
                }
                for (var i = 0; next && x.status === 200 && i < 100; i++) {
                  var m = range(last);
                  if (!m || m[2] >= m[3]) break;
                  var size = Math.max(1, m[2] - m[1] + 1);
                  var cur = Math.ceil(m[2] / size);
                  var tries = [];
                  // [13/11/2026 — «tengo 55 RH y solo cargó 20»] La página de recibos por honorarios pasa de página con
                  // «Siguiente» = javascript:paginacion(20,1), que envía el formulario formPaginacion (tamanioPagina y
                  // pagina, desde 0). Con currPage / NavigFormNext SUNAT devolvía siempre la primera página.
                  var pag = /paginacion\(\s*(\d+)\s*,\s*(\d+)\s*\)["'][^>]*>\s*Siguiente/i.exec(last);
                  var pagUrl = next;
                  var pagForm = /<form[^>]*name\s*=\s*"formPaginacion"[^>]*>/i.exec(last);
                  var pagAction = pagForm ? /action\s*=\s*"([^"]+)"/i.exec(pagForm[0]) : null;
                  if (pagAction) pagUrl = pagAction[1];
                  if (pag) {
                    var real = pagBody(parseInt(pag[1], 10), parseInt(pag[2], 10));
                    if (real) tries.push({ url: pagUrl, body: real });
                    tries.push({ url: pagUrl, body: 'tamanioPagina=' + pag[1] + '&pagina=' + pag[2] });
                    tries.push({ url: pagUrl, body: 'tamanioPagina=' + pag[1] + '&pagina=' + (parseInt(pag[2], 10) + 1) });
                  }
                  var input = /NavigFormNext[\s\S]*?(<input[^>]*name\s*=\s*"currPage"[^>]*>)/i.exec(last);
                  var val = input ? /value\s*=\s*"(\d+)"/i.exec(input[1]) : null;
                  if (val) tries.push('currPage=' + val[1] + '&Action=next');
                  tries.push('currPage=' + cur + '&Action=next');
                  tries.push('currPage=' + (cur + 1) + '&Action=next');
                  tries.push('currPage=' + (cur + 1));
                  var advanced = false, tried = {};
                  for (var k = 0; k < tries.length && !advanced; k++) {
                    var tUrl = typeof tries[k] === 'string' ? next : tries[k].url;
                    var tBody = typeof tries[k] === 'string' ? tries[k] : tries[k].body;
                    if (tried[tUrl + '|' + tBody]) continue;
                    tried[tUrl + '|' + tBody] = true;
                    var y = post(tUrl, tBody);
                    var n = y.status === 200 ? range(y.responseText) : null;
                    if (n && n[1] > m[1]) {
                      x = y;
                      last = y.responseText;
                      text += {{JsonSerializer.Serialize(PageSeparator)}} + last;
                      advanced = true;
                    }
                  }
                  if (!advanced) {
                    pagLog.push('No avanzó desde ' + m[1] + ' a ' + m[2] + ' de ' + m[3] + '. Probado: ' + Object.keys(tried).join(' ; '));
                    break;
                  }
                }
                // Queda escrito en el archivo guardado (comentario HTML) para revisar si SUNAT cambia su paginado.
                if (pagLog.length || pagSrc)
                  text += '\n<!--SOLVEDEX-PAGINADO ' + (pagLog.join(' | ') + ' || paginacion.js: ' + (pagSrc || '(no se pudo leer)').slice(0, 1500)).replace(/--/g, '- -') + ' -->';
                // [13/11/2026 — «la clienta tiene 52 RH y solo ve 20 en Solvedex»] La consulta de recibos por honorarios
                // tiene «Descargar Reporte» (formulario lista4, accion=descargaConsultaReceptor): devuelve TODOS los recibos
                // de la búsqueda en un TXT separado por «|», sin páginas. Se pide siempre y se agrega al final; el lector
                // junta las filas de las páginas y las del TXT sin repetir. Se leen los bytes para no romper la Ñ.
                var dl = /<form[^>]*name\s*=\s*"lista4"[^>]*action\s*=\s*"([^"]+)"/i.exec(text);
                if (dl && /descargaConsultaReceptor/.test(text) && x.status === 200) {
                  try {
                    var xd = new XMLHttpRequest();
                    xd.open('POST', dl[1], false);
                    xd.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded; charset=UTF-8');
                    xd.overrideMimeType('text/plain; charset=x-user-defined');
                    xd.send('accion=descargaConsultaReceptor');
                    if (xd.status === 200) {
                      var raw = xd.responseText, bytes = new Uint8Array(raw.length);
                      for (var b = 0; b < raw.length; b++) bytes[b] = raw.charCodeAt(b) & 0xff;
                      var txt;
                      try { txt = new TextDecoder('utf-8', { fatal: true }).decode(bytes); }
                      catch (e2) { txt = new TextDecoder('windows-1252').decode(bytes); }
                      if (!/^\s*</.test(txt) && /Renta Bruta/i.test(txt) && txt.indexOf('|') >= 0)
                        text += {{JsonSerializer.Serialize(PageSeparator)}} + '<!--SOLVEDEX-TXT-->\n' + txt;
                    }
                  } catch (e3) { }
                }
                return JSON.stringify({ status: x.status, text: text });
              } catch (e) {
                return JSON.stringify({ status: -1, text: String(e) });
              }
            })();
            """;
        // Next the script follows HTML pagination while nextEndpoint is set and the reply was 200,
        // for at most 100 rounds. It reads the "N a M de T" range: "21 a 40 de 55" gives size 20
        // and current page 2, and it stops once M reaches T. Bodies are tried in turn: one built
        // by running the portal's paginacion.js on a simulated form, then form-field and currPage
        // variants. Duplicates are skipped, and a reply counts only if its N grows.
        Task<string> run = execute(script);
        // Allows 60 s for the whole script, pagination included. When no body advances, the
        // attempts are written into the text as an HTML comment with "--" broken up, so the saved
        // result shows what was tried.
        if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))) != run)
        {
            _ = run.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return new SolFetchResult(-1, "SUNAT no respondió a tiempo.");
        }

        // The script reports the status of the last accepted reply. When the page holds the
        // receipts report form, the full TXT report is also requested as bytes and decoded as
        // UTF-8, or as windows-1252 if that fails. It is appended only if it is not HTML, mentions
        // "Renta Bruta" and contains '|'.
        string? json = JsonSerializer.Deserialize<string>(await run);
        if (string.IsNullOrEmpty(json))
            return new SolFetchResult(-1, "Respuesta vacía.");

        using JsonDocument doc = JsonDocument.Parse(json);
        int status = doc.RootElement.TryGetProperty("status", out var statusElement) && statusElement.TryGetInt32(out int code) ? code : -1;
        string text = doc.RootElement.TryGetProperty("text", out var textElement) ? textElement.GetString() ?? string.Empty : string.Empty;
        return new SolFetchResult(status, text);
    }

    /// <summary>
    /// Página de inicio de sesión: con el ingreso automático se llena y se envía una sola vez; si SUNAT no
    /// entra (error o demora), se muestra el portal con los datos ya puestos.
    /// </summary>
    private async Task HandleLoginPageAsync()
    {
        // First sight of the login page with automatic login: fill and submit once. If the fields
        // are not there yet, the flags stay unset and the next tick tries again.
        if (_autoLogin && !_autoLoginTried)
        {
            StatusText.Text = "Entrando a SUNAT Operaciones en Línea…";
            if (await FillLoginAsync(submit: true))
            {
                _filledLogin = true;
                _autoLoginTried = true;
                _autoLoginAt = DateTime.Now;
                Log.Information("SOL: ingreso automático enviado");
            }
            return;
        }

        // Waiting for the automatic submit: a visible error or 45 s without one ends the wait. For
        // example, at 12 s with no error the status shows the slow notice with 12 s.
        if (_autoLoginTried && !_autoLoginGaveUp)
        {
            TimeSpan elapsed = DateTime.Now - _autoLoginAt;
            string? error = await ReadLoginErrorAsync();
            if (error is null && elapsed < AutoLoginTimeout)
            {
                StatusText.Text = elapsed > AutoLoginSlowNotice
                    ? $"SUNAT está tardando en responder; Solvedex sigue esperando ({(int)elapsed.TotalSeconds} s)…"
                    : "Entrando a SUNAT Operaciones en Línea…";
                return;
            }
            _autoLoginGaveUp = true;
            _autoLoginError = error;
            Log.Warning("SOL: el ingreso automático no entró en {Seconds} s ({Reason}); se muestra el portal",
                (int)elapsed.TotalSeconds, error ?? "sin respuesta de SUNAT");
            // Forces a fresh fill below, so the portal shows our values next to SUNAT's message.
            _filledLogin = false;
        }

        // A failed fill, with fields not yet present, is retried on the next tick.
        if (!_filledLogin)
            _filledLogin = await FillLoginAsync();

        // Marked only when this call is what brings the portal up, so a portal already open in
        // capture or browse mode stays open after login.
        if (!_showingBrowser)
            _shownForLogin = true;

        // After a failed automatic attempt the user is told nothing more will be submitted;
        // _autoLoginTried stays set, so no new automatic submit happens until a page other than
        // the login one is reached.
        if (_autoLoginTried)
        {
            ShowBrowser(_autoLoginError is { } reason
                ? "SUNAT respondió: «" + reason + "». Revisa la página y pulsa «Iniciar sesión». Solvedex no vuelve a intentarlo por su cuenta."
                : "SUNAT no respondió al ingreso automático. Los datos ya están puestos: pulsa «Iniciar sesión». Solvedex no vuelve a intentarlo por su cuenta.");
            return;
        }

        ShowBrowser(_sessionErrors > 0
            ? "SUNAT cerró la sesión anterior. Vuelve a pulsar «Iniciar sesión»; esta vez Solvedex abrirá la consulta desde el menú."
            : "Revisa el RUC, el usuario y la clave, y pulsa «Iniciar sesión». Luego Solvedex sigue sola y se oculta.");
    }

    private async Task<string?> ReadLoginErrorAsync()
    {
        // Returns the text of the first visible element (one with an offsetParent) matching common
        // error selectors with more than 3 characters, cut to 160.
        string? raw = await RunScriptAsync("""
            (function () {
              const sel = '[role=alert], .alert, .alert-danger, .text-danger, .error, .msg-error, .invalid-feedback, .mensajeError, #spanMensajeError';
              for (const el of document.querySelectorAll(sel)) {
                if (!el.offsetParent) continue;
                const t = (el.innerText || '').trim();
                if (t.length > 3) return t.substring(0, 160);
              }
              return '';
            })();
            """);
        // Null on timeout; an empty match comes back as an empty JSON string and also ends as
        // null.
        if (string.IsNullOrEmpty(raw))
            return null;

        try
        {
            string? message = JsonSerializer.Deserialize<string>(raw);
            // Collapses runs of whitespace, so "Usuario  o\nclave" becomes "Usuario o clave".
            return string.IsNullOrWhiteSpace(message)
                ? null
                : string.Join(" ", message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ExtensionFor(string? mime)
    {
        // Order matters: an xlsx type such as
        // "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" also contains "xml",
        // so spreadsheetml is checked first. Anything unknown or missing becomes .txt.
        string type = (mime ?? string.Empty).ToLowerInvariant();
        if (type.Contains("csv")) return ".csv";
        if (type.Contains("spreadsheetml")) return ".xlsx";
        if (type.Contains("ms-excel")) return ".xls";
        if (type.Contains("pdf")) return ".pdf";
        if (type.Contains("zip")) return ".zip";
        if (type.Contains("xml")) return ".xml";
        return ".txt";
    }

    private static string UniquePath(string folder, string fileName)
    {
        // If "reporte.xlsx" exists, this tries "reporte (1).xlsx", then "reporte (2).xlsx", and so
        // on.
        string path = Path.Combine(folder, fileName);
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);
        int n = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
            n++;
        }
        return path;
    }

    /// <summary>
    /// Ventana pequeña: solo el estado; el navegador sigue trabajando fuera de la vista.
    /// </summary>
    private void SetCompactLayout()
    {
        _showingBrowser = false;
        // The show-browser button is offered in every compact mode except fetch.
        ShowBrowserButton.Visibility = IsFetchMode ? Visibility.Collapsed : Visibility.Visible;
        ResizeMode = ResizeMode.NoResize;
        MinWidth = 0;
        MinHeight = 0;
        Width = 640;
        // The window height follows the status panel, while the browser keeps a fixed 1100×700
        // size out of view so pages still lay out at a desktop size.
        SizeToContent = SizeToContent.Height;
        Browser.Width = 1100;
        Browser.Height = 700;
        UpdateBusyPanel();
    }

    private void ShowBrowser(string? message)
    {
        // The message is updated even when the portal is already visible; the resizing below runs
        // only on the first call.
        if (message is not null)
            StatusText.Text = message;
        if (_showingBrowser)
            return;

        _showingBrowser = true;
        UpdateBusyPanel();
        ShowBrowserButton.Visibility = Visibility.Collapsed;
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 760;
        MinHeight = 560;
        Width = 1100;
        Height = 780;
        // Centring and activation need a loaded window; calls made before then only set the size.
        if (Owner is { } owner && IsLoaded)
        {
            Left = owner.Left + Math.Max(0, (owner.ActualWidth - Width) / 2);
            Top = owner.Top + Math.Max(0, (owner.ActualHeight - Height) / 2);
        }
        if (IsLoaded)
            Activate();
        ResizeBrowserToHost();
    }

    private void ShowBrowser_Click(object sender, RoutedEventArgs e) => ShowBrowser(null);

    private void BrowserHost_SizeChanged(object sender, SizeChangedEventArgs e) => ResizeBrowserToHost();

    private void ResizeBrowserToHost()
    {
        // Only while the portal is visible and the host has been measured is the browser matched
        // to the host's size.
        if (!_showingBrowser || BrowserHost.ActualWidth <= 0 || BrowserHost.ActualHeight <= 0)
            return;
        Browser.Width = BrowserHost.ActualWidth;
        Browser.Height = BrowserHost.ActualHeight;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Browse mode has no result to report and just closes.
        if (IsBrowseMode)
        {
            Close();
            return;
        }
        // && binds before ||: success means capture mode with at least one saved response, or a
        // finished fetch; otherwise the dialog returns false.
        DialogResult = IsCaptureMode && _captureSeq > 0 || _fetchDone;
    }

    /// <summary>
    /// Modo registro: guarda en la carpeta elegida cada respuesta de SUNAT (sin imágenes, scripts ni estilos)
    /// y un índice con las navegaciones, ocultando claves y tokens.
    /// </summary>
    private void StartCapture(CoreWebView2 core)
    {
        try
        {
            Directory.CreateDirectory(_captureFolder!);
            // Appends to indice.txt, so several sessions can share one folder; AutoFlush writes
            // each line at once.
            _captureIndex = new StreamWriter(Path.Combine(_captureFolder!, "indice.txt"), true, Encoding.UTF8) { AutoFlush = true };
            _captureIndex.WriteLine($"# Registro de SOL — {DateTime.Now:dd/MM/yyyy HH:mm:ss} — RUC {_ruc}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SOL: no se pudo crear la carpeta de registro {Folder}", _captureFolder);
            // Without the index no handlers are attached, so nothing is saved and CapturedCount
            // stays 0.
            return;
        }

        // Every top-level navigation goes to the index with secrets masked; frame navigations skip
        // about: pages and the portal's time polling.
        core.NavigationStarting += (_, e) => WriteIndex("NAV  " + Redact(e.Uri));
        core.FrameNavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || e.Uri.Contains("/time/gettime", StringComparison.OrdinalIgnoreCase))
                return;
            WriteIndex("FRAME " + Redact(e.Uri));
        };
        core.WebResourceResponseReceived += async (_, e) => await SaveResponseAsync(e);
    }

    private async Task SaveResponseAsync(CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        try
        {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri))
                return;
            string host = uri.Host.ToLowerInvariant();
            // Only SUNAT and SUNAFIL hosts are kept, and the login host is excluded entirely, so
            // login requests are never written.
            if (!host.EndsWith("sunat.gob.pe", StringComparison.Ordinal) && !host.EndsWith("sunafil.gob.pe", StringComparison.Ordinal))
                return;
            if (host.StartsWith("api-seguridad.", StringComparison.Ordinal))
                return;
            string pathExtension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (SkippedExtensions.Contains(pathExtension))
                return;
            if (uri.AbsolutePath.Contains("/time/gettime", StringComparison.OrdinalIgnoreCase))
                return;

            string contentType = e.Response.Headers.Contains("Content-Type") ? e.Response.Headers.GetHeader("Content-Type") : string.Empty;
            // Images, scripts, styles and fonts are also dropped by content type, for assets whose
            // path has no telling extension.
            if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || contentType.Contains("javascript", StringComparison.OrdinalIgnoreCase)
                || contentType.Contains("text/css", StringComparison.OrdinalIgnoreCase)
                || contentType.Contains("font", StringComparison.OrdinalIgnoreCase))
                return;

            // Sequence 7 for host "e-menu.sunat.gob.pe" and path "/cl-ti-itmenu/MenuInternet.htm"
            // gives "007_e-menu.sunat.gob.pe_cl-ti-itmenu_MenuInternet.htm", cut to 120
            // characters.
            int seq = Interlocked.Increment(ref _captureSeq);
            string baseName = $"{seq:000}_{Safe(host)}_{Safe(uri.AbsolutePath.Trim('/').Replace('/', '_'))}";
            if (baseName.Length > 120)
                baseName = baseName.Substring(0, 120);

            string requestNote = string.Empty;
            try
            {
                // Non-GET request bodies are saved masked next to the response; the index notes
                // the unmasked body's length.
                if (!string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase) && e.Request.Content is { } requestContent)
                {
                    using var reader = new StreamReader(requestContent);
                    string requestBody = await reader.ReadToEndAsync();
                    if (requestBody.Length > 0)
                    {
                        await File.WriteAllTextAsync(Path.Combine(_captureFolder!, baseName + ".pedido.txt"), Redact(requestBody));
                        requestNote = $" pedido={requestBody.Length}b";
                    }
                }
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or NotSupportedException)
            {
                requestNote = " pedido=(no disponible)";
            }

            // The first match wins: "text/html; charset=utf-8" gives .html, "text/plain" gives
            // .txt, and an unknown type gives .bin.
            string fileExtension =
                contentType.Contains("json", StringComparison.OrdinalIgnoreCase) ? ".json" :
                contentType.Contains("html", StringComparison.OrdinalIgnoreCase) ? ".html" :
                contentType.Contains("xml", StringComparison.OrdinalIgnoreCase) ? ".xml" :
                contentType.Contains("spreadsheet", StringComparison.OrdinalIgnoreCase)
                    || contentType.Contains("excel", StringComparison.OrdinalIgnoreCase) ? ".xls" :
                contentType.Contains("zip", StringComparison.OrdinalIgnoreCase) ? ".zip" :
                contentType.Contains("pdf", StringComparison.OrdinalIgnoreCase) ? ".pdf" :
                contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ? ".txt" : ".bin";

            long size = 0;
            try
            {
                using Stream? stream = await e.Response.GetContentAsync();
                if (stream is not null)
                {
                    await using FileStream output = File.Create(Path.Combine(_captureFolder!, baseName + fileExtension));
                    byte[] buffer = new byte[81920];
                    int read;
                    // Copies in 80 KB chunks until the stream ends or MaxCaptureBytes is reached;
                    // a failure to read the body still leaves an index line with the size reached.
                    while ((read = await stream.ReadAsync(buffer)) > 0 && size < MaxCaptureBytes)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        size += read;
                    }
                }
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException)
            {
                // La respuesta ya no está disponible; se anota igual en el índice.
            }

            // Index line: sequence, method, status, type, bytes saved, the request note and the
            // masked address.
            WriteIndex($"{seq:000} {e.Request.Method} {e.Response.StatusCode} {contentType} {size}b{requestNote} {Redact(uri.ToString())}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SOL: no se pudo guardar una respuesta en modo registro");
        }
    }

    private void WriteIndex(string line)
    {
        try
        {
            // Each line is stamped with the time; nothing is written when capture is off.
            _captureIndex?.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
        }
        catch (ObjectDisposedException)
        {
            // La ventana ya se cerró.
        }
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '.', and turns every other character into '_' so the value
    /// can sit in a file name.
    /// </summary>
    private static string Safe(string value) =>
        new string(value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray());

    /// <summary>
    /// The first pass masks the values of password, key and token parameters: "clave=abc&amp;x=1"
    /// becomes "clave=***&amp;x=1". The second masks code or state values of 30 or more characters,
    /// and shorter ones stay as they are.
    /// </summary>
    private static string Redact(string text) =>
        Regex.Replace(
            Regex.Replace(text, @"(?i)((?:password|contrasena|clave|pass|token|access_token|id_token|client_secret)=)[^&\s""]*", "$1***"),
            @"(?i)((?:code|state)=)[^&\s""]{30,}", "$1***");

    /// <summary>
    /// Result of one ProbeAsync call: lowercased host, the token if found, and whether an
    /// expired-session phrase was on the page.
    /// </summary>
    private sealed record PageProbe(string Host, string? Token, bool SessionError);
}
