// Stand-in for SUNAT's APIs behind SunatSireService, outside hosts that cannot be reached here: the
// OAuth2 token (api-seguridad.sunat.gob.pe), the SIRE books (periods, proposal export, ticket state,
// report file) and the CPE file download (api-cpe.sunat.gob.pe). A small HttpListener server on a free
// port of 127.0.0.1 answers the calls SunatSireService makes, with the fields it reads, from the SOL
// account, periods, proposals and CPE files it is given. The SIRE address is a setting (the SIRE
// integration row's ApiEndpoint: give it BaseUrl); the token and CPE addresses are constants of the
// program, so CreateHttpClient gives the HttpClient the service takes, whose handler sends every
// request for a *.sunat.gob.pe host here.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Solvedex.SunatApi.StandIn;

/// <summary>The SOL user of a RUC and the API credentials (client id and secret) registered for it.</summary>
public sealed record SolAccount(string Ruc, string User, string Password, string ClientId, string ClientSecret);

public sealed record SirePeriodo(string PerTributario, string CodEstado, string DesEstado);

public sealed record CpeFile(string Name, byte[] Content);

public sealed class SunatApiStandIn : IDisposable
{
    private const string LibrosPath = "/v1/contribuyente/migeigv/libros/";
    private const string CpePath = "/v1/contribuyente/consultacpe/comprobantes/";

    private readonly HttpListener _listener = new();
    private readonly SolAccount _account;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<SirePeriodo>> _periods;
    private readonly IReadOnlyDictionary<(string CodLibro, string PerTributario), string> _proposals;
    private readonly IReadOnlyDictionary<string, CpeFile> _cpeFiles;
    private readonly ConcurrentDictionary<string, byte> _apiTokens = new();
    private readonly ConcurrentDictionary<string, byte> _sessions = new();
    private readonly ConcurrentDictionary<string, (string CodLibro, string PerTributario)> _tickets = new();
    private int _lastTicket;

    /// <summary>The address to give the SIRE integration row as ApiEndpoint.</summary>
    public string BaseUrl { get; }

    /// <param name="periods">By book code (080000 purchases, 140000 sales).</param>
    /// <param name="proposals">The pipe-separated proposal text by book code and period (AAAAMM).</param>
    /// <param name="cpeFiles">By "{ruc}-{serie}-{numero}/{code}" (code 01 PDF, 02 XML, 03 CDR).</param>
    public SunatApiStandIn(SolAccount account, IReadOnlyDictionary<string, IReadOnlyList<SirePeriodo>> periods,
        IReadOnlyDictionary<(string CodLibro, string PerTributario), string> proposals, IReadOnlyDictionary<string, CpeFile> cpeFiles)
    {
        (_account, _periods, _proposals, _cpeFiles) = (account, periods, proposals, cpeFiles);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>An HttpClient that sends SUNAT's hosts (token, SIRE, CPE) to this server.</summary>
    public HttpClient CreateHttpClient() => new(new ToStandIn(new Uri(BaseUrl)) { InnerHandler = new HttpClientHandler() });

    /// <summary>
    /// The session token the SOL web sign-in hands to the CPE query (a JWT whose aud names consultacpe
    /// and whose sub is the RUC and user), valid for an hour.
    /// </summary>
    public string OpenSolSession()
    {
        static string Part(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var token = Part(new { alg = "none" }) + "." + Part(new
        {
            aud = "https://api-cpe.sunat.gob.pe/v1/contribuyente/consultacpe",
            sub = _account.Ruc + _account.User,
            exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
        }) + "." + Guid.NewGuid().ToString("N");
        _sessions[token] = 0;
        return token;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var response = context.Response;
            try
            {
                var (status, body, fileName) = await AnswerAsync(context.Request);
                response.StatusCode = (int)status;
                if (body is byte[] bytes)
                {
                    response.ContentType = "application/octet-stream";
                    response.AddHeader("Content-Disposition", $"attachment; filename=\"{fileName}\"");
                    await response.OutputStream.WriteAsync(bytes);
                }
                else if (body is not null)
                {
                    response.ContentType = "application/json";
                    await JsonSerializer.SerializeAsync(response.OutputStream, body, body.GetType());
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
            }
            response.Close();
        }
    }

    private async Task<(HttpStatusCode, object?, string?)> AnswerAsync(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        var bearer = (request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty);

        // POST /v1/clientessol/{client_id}/oauth2/token/
        var segments = path.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && segments is ["v1", "clientessol", var clientId, "oauth2", "token"])
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var form = System.Web.HttpUtility.ParseQueryString(await reader.ReadToEndAsync());
            if (clientId != _account.ClientId || form["client_id"] != _account.ClientId || form["client_secret"] != _account.ClientSecret)
                return (HttpStatusCode.BadRequest, new { error = "invalid_client", error_description = "cliente no autorizado" }, null);
            if (form["grant_type"] != "password"
                || (form["username"] != _account.Ruc + _account.User && form["username"] != _account.Ruc + " " + _account.User)
                || form["password"] != _account.Password)
                return (HttpStatusCode.Unauthorized, new { error = "access_denied", error_description = "usuario o clave SOL incorrectos" }, null);
            var token = Guid.NewGuid().ToString("N");
            _apiTokens[token] = 0;
            return (HttpStatusCode.OK, new { access_token = token, token_type = "JWT", expires_in = 3600 }, null);
        }

        if (path.StartsWith(CpePath, StringComparison.Ordinal))
        {
            // Only membership in _sessions is checked. The session's exp and its unsigned (alg
            // none) form are never looked at, so a session older than its hour still opens CPE
            // files here, where SUNAT would refuse it.
            if (!_sessions.ContainsKey(bearer)) return (HttpStatusCode.Unauthorized, new { msg = "sesión no válida" }, null);
            return _cpeFiles.TryGetValue(path[CpePath.Length..], out var file)
                ? (HttpStatusCode.OK, file.Content, file.Name)
                : (HttpStatusCode.NotFound, new { msg = "comprobante no encontrado" }, null);
        }

        var at = path.IndexOf(LibrosPath, StringComparison.Ordinal);
        if (at < 0) return (HttpStatusCode.NotFound, new { msg = "recurso no encontrado" }, null);
        if (!_apiTokens.ContainsKey(bearer)) return (HttpStatusCode.Unauthorized, new { msg = "token no válido" }, null);
        switch (path[(at + LibrosPath.Length)..].Split('/'))
        {
            case ["rvierce", "padron", "web", "omisos", var codLibro, "periodos"]:
                return (HttpStatusCode.OK, new
                {
                    lisEjercicios = _periods.GetValueOrDefault(codLibro, [])
                        .GroupBy(p => p.PerTributario[..4])
                        .Select(g => new { numEjercicio = g.Key, lisPeriodos = g.Select(p => new { perTributario = p.PerTributario, codEstado = p.CodEstado, desEstado = p.DesEstado }) }),
                }, null);
            case ["rce", "propuesta", "web", "propuesta", var per, "exportacioncomprobantepropuesta"]:
                return Ticket("080000", per);
            case ["rvie", "propuesta", "web", "propuesta", var per, "exportapropuesta"]:
                return Ticket("140000", per);
            // Each ticket is listed as finished (state 06, Terminado) with its report file from
            // the moment Ticket creates it. SUNAT runs these exports as background processes, so
            // there a ticket can report an unfinished state and has to be polled again.
            case ["rvierce", "gestionprocesosmasivos", "web", "masivo", "consultaestadotickets"]:
                var registros = _tickets
                    .Where(t => query["numTicket"] is not { } wanted ? string.CompareOrdinal(t.Value.PerTributario, query["perIni"]) >= 0
                                                                        && string.CompareOrdinal(t.Value.PerTributario, query["perFin"]) <= 0
                                                                    : t.Key == wanted)
                    .Select(t => new
                    {
                        numTicket = t.Key,
                        perTributario = t.Value.PerTributario,
                        codProceso = "10",
                        codEstadoProceso = "06",
                        desEstadoProceso = "Terminado",
                        archivoReporte = new[] { new { nomArchivoReporte = ReportName(t.Key), codTipoArchivoReporte = "01" } },
                    }).ToList();
                return (HttpStatusCode.OK, new { registros }, null);
            case ["rvierce", "gestionprocesosmasivos", "web", "masivo", "archivoreporte"]:
                if (query["numTicket"] is not { } numTicket || !_tickets.TryGetValue(numTicket, out var asked) || query["nomArchivoReporte"] != ReportName(numTicket))
                    return (HttpStatusCode.NotFound, new { msg = "archivo no encontrado" }, null);
                using (var zip = new MemoryStream())
                {
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                    await using (var entry = new StreamWriter(archive.CreateEntry(Path.ChangeExtension(ReportName(numTicket), ".txt")).Open(), new UTF8Encoding(false)))
                        await entry.WriteAsync(_proposals.GetValueOrDefault(asked, string.Empty));
                    return (HttpStatusCode.OK, zip.ToArray(), ReportName(numTicket));
                }
            default:
                return (HttpStatusCode.NotFound, new { msg = "recurso no encontrado" }, null);
        }
    }

    /// <summary>Queues the export of a proposal: the ticket is ready at once.</summary>
    private (HttpStatusCode, object?, string?) Ticket(string codLibro, string perTributario)
    {
        var numTicket = perTributario + Interlocked.Increment(ref _lastTicket).ToString("00000000");
        _tickets[numTicket] = (codLibro, perTributario);
        return (HttpStatusCode.OK, new { numTicket }, null);
    }

    private string ReportName(string numTicket)
        => $"LE{_account.Ruc}{_tickets[numTicket].PerTributario}00{_tickets[numTicket].CodLibro}-{numTicket}.zip";

    public void Dispose() => _listener.Close();

    private sealed class ToStandIn(Uri target) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.Host.EndsWith(".sunat.gob.pe", StringComparison.OrdinalIgnoreCase))
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
