// Stand-in for the licence server, an outside host that is not here. A small HttpListener server on a
// free port of 127.0.0.1 that answers the /api/v1/licencia/... calls of the program's licence client
// (Solvedex.Persistence.Licensing) as a server that knows no licence: every token, session and
// notification is refused with 401 and its message, in the client's JSON field names. No key is made
// and nothing passes the licence check.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Solvedex.LicenseServer.StandIn;

public sealed class LicenseServerStandIn : IDisposable
{
    /// <summary>What the server answers to every licence call.</summary>
    public const string Refusal = "Licencia no válida: el token no corresponde a ninguna licencia registrada.";

    private readonly HttpListener _listener = new();

    /// <summary>The address to give the licence client as the licence API URL.</summary>
    public string BaseUrl { get; }

    public LicenseServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            var response = context.Response;
            if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath.StartsWith("/api/v1/licencia/"))
            {
                response.StatusCode = 401;
                response.ContentType = "application/json";
                await JsonSerializer.SerializeAsync(response.OutputStream, new { success = false, message = Refusal });
            }
            else
                response.StatusCode = 404;
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
