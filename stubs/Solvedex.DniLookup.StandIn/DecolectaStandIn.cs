// Stand-in for the Decolecta API (https://api.decolecta.com), the outside host DniLookupService asks
// for a person by DNI (RENIEC), a company by RUC (SUNAT) and SUNAT's exchange rate of a day; it cannot
// be reached here. A small HttpListener server on a free port of 127.0.0.1 answers the three GET paths
// that DniLookupService calls, in Decolecta's JSON field names, from the people, companies and rates it
// is given: an unknown number or date is 404 and a request without the given bearer token is 401.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Solvedex.DniLookup.StandIn;

public sealed record Person(string FirstName, string FirstLastName, string SecondLastName);

public sealed record Taxpayer(string RazonSocial, string Estado, string Condicion, string Direccion, bool EsAgenteRetencion);

public sealed record Rate(decimal BuyPrice, decimal SellPrice);

public sealed class DecolectaStandIn : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly IReadOnlyDictionary<string, Person> _people;
    private readonly IReadOnlyDictionary<string, Taxpayer> _companies;
    private readonly IReadOnlyDictionary<DateOnly, Rate> _rates;

    /// <summary>The address to give DniLookupService in place of https://api.decolecta.com.</summary>
    public string BaseUrl { get; }

    /// <param name="people">By DNI.</param>
    /// <param name="companies">By RUC.</param>
    /// <param name="rates">By day.</param>
    public DecolectaStandIn(string token, IReadOnlyDictionary<string, Person> people,
        IReadOnlyDictionary<string, Taxpayer> companies, IReadOnlyDictionary<DateOnly, Rate> rates)
    {
        (_token, _people, _companies, _rates) = (token, people, companies, rates);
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

            var request = context.Request;
            var response = context.Response;
            var key = request.QueryString[request.Url!.AbsolutePath == "/v1/tipo-cambio/sunat" ? "date" : "numero"] ?? string.Empty;
            object? body = request.Url.AbsolutePath switch
            {
                "/v1/reniec/dni" => _people.GetValueOrDefault(key),
                "/v1/sunat/ruc" => _companies.GetValueOrDefault(key),
                "/v1/tipo-cambio/sunat" when DateOnly.TryParseExact(key, "yyyy-MM-dd", out var day) => _rates.GetValueOrDefault(day),
                _ => null,
            };
            if (request.Headers["Authorization"] != "Bearer " + _token)
                response.StatusCode = 401;
            else if (body is null)
                response.StatusCode = 404;
            else
            {
                response.ContentType = "application/json";
                await JsonSerializer.SerializeAsync(response.OutputStream, body, body.GetType(), Json);
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
