using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Estado compartido del servicio SIRE (tokens, host que respondió, cachés, candados de archivos),
/// plazos de los tickets y ayudas de texto, JSON y carpetas.
/// </summary>
public partial class SunatSireService : ISunatSireService
{
    /// <summary>Credenciales leídas de las filas Clave SOL y SIRE de la empresa.</summary>
    private sealed partial record LoadedCredentials(
        string Ruc, string SolUser, string? SolPassword, string ClientId, string? ClientSecret, string? ApiBaseUrl);

    private sealed record CachedToken(string AccessToken, DateTime ExpiresAtUtc);

    // Tokens OAuth por empresa y ámbito (SIRE o CPE); el de la sesión SOL del portal va aparte.
    private static readonly ConcurrentDictionary<(Guid companyId, string scope), CachedToken> Tokens = new();
    private static readonly ConcurrentDictionary<Guid, CachedToken> PortalTokens = new();
    // Formato del usuario que SUNAT aceptó (RUC y usuario SOL con espacio o pegados).
    private static readonly ConcurrentDictionary<Guid, bool> UsernameWithSpace = new();
    // Último host del SIRE que respondió, por empresa.
    private static readonly ConcurrentDictionary<Guid, string> WorkingHost = new();
    private static readonly ConcurrentDictionary<(Guid, SireBook), (DateTime ReadAt, IReadOnlyList<FenrinoRegisterDoc> Docs)> YearRegisterCache = new();

    private static readonly string[] DefaultHosts = ["https://api-sire.sunat.gob.pe", "https://api.sunat.gob.pe"];

    private static readonly TimeSpan CredentialsCacheTime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan YearRegisterCacheTime = TimeSpan.FromMinutes(10);
    // Consultas del ticket: pronto al principio y más espaciadas después.
    private static readonly TimeSpan[] TicketPollSchedule =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10)];
    private static readonly TimeSpan TicketPollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TicketTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PendingTicketMaxAge = TimeSpan.FromHours(24);

    // Un archivo de glosas/manuales y uno de reglas de columnas se escriben de a uno.
    private static readonly SemaphoreSlim GlosasLock = new(1, 1);
    private static readonly SemaphoreSlim ColumnMoveRulesLock = new(1, 1);

    /// <summary>Periodo tributario "AAAAMM" con un mes de 01 a 12.</summary>
    private static bool IsValidPeriod(string? perTributario) =>
        perTributario is { Length: 6 }
        && perTributario.All(char.IsAsciiDigit)
        && int.Parse(perTributario[4..]) is >= 1 and <= 12;

    /// <summary>
    /// Carpeta del libro y periodo en esta PC:
    /// ProgramData\Solvedex\SUNAT\{RUC}\sire\{RVIE|RCE}\{AAAAMM}. Sin RUC de 11 dígitos se usa el id de la empresa.
    /// </summary>
    public async Task<string> GetPeriodFolderAsync(SireBook book, string perTributario, CancellationToken cancellationToken = default)
    {
        var ruc = (await LoadCredentialsAsync(cancellationToken)).Ruc;
        var company = ruc.Length == 11 ? ruc : _companyContext.CompanyId.ToString("N");
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Solvedex", "SUNAT", company, "sire", book.FolderName(), SafeName(perTributario));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Texto de una propiedad JSON (cadena o número); null si no está o es null.</summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null
        };
    }

    private static string Truncate(string? text, int max = 300)
    {
        var value = (text ?? string.Empty).Trim();
        return value.Length > max ? value[..max] + "…" : value;
    }

    /// <summary>Mensaje de error de una respuesta de SUNAT: el "msg"/"message"/"error_description" del JSON o el código HTTP y el texto.</summary>
    private static string ExtractError(string body, HttpStatusCode status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var message = GetString(root, "msg") ?? GetString(root, "message") ?? GetString(root, "error_description") ?? GetString(root, "error");
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array)
            {
                var details = errors.EnumerateArray().Select(e => GetString(e, "msg") ?? GetString(e, "message")).Where(m => !string.IsNullOrWhiteSpace(m));
                message = string.Join(" ", new[] { message }.Concat(details).Where(m => !string.IsNullOrWhiteSpace(m)));
            }

            if (!string.IsNullOrWhiteSpace(message))
                return $"{message} (HTTP {(int)status})";
        }
        catch (JsonException)
        {
        }

        return $"HTTP {(int)status}" + (string.IsNullOrWhiteSpace(body) ? string.Empty : ": " + Truncate(body));
    }

    /// <summary>Número de ticket sin espacios ni ceros a la izquierda, para compararlo.</summary>
    private static string Canon(string? ticket) => (ticket ?? string.Empty).Trim().TrimStart('0');

    /// <summary>Nombre apto para archivo o carpeta: los caracteres no permitidos pasan a "_".</summary>
    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return safe.Length == 0 ? "_" : safe;
    }

    private static bool IsZip(byte[] bytes) => bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4;

    /// <summary>Desempaca los .txt del zip en la carpeta y devuelve sus rutas.</summary>
    private static IEnumerable<string> ExtractTextFiles(string zipPath, string folder)
    {
        var saved = new List<string>();
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
            var target = Path.Combine(folder, SafeName(entry.Name));
            entry.ExtractToFile(target, overwrite: true);
            saved.Add(target);
        }

        return saved;
    }

    /// <summary>Texto de un archivo de la propuesta: UTF-8 si lo es, si no Windows-1252.</summary>
    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>
    /// Orden de preferencia de la cuenta principal de un asiento: gasto o ingreso (6, 7) primero, luego
    /// activo (3, 2), y el resto al final.
    /// </summary>
    private static int MainPrecedence(string cuenta) => cuenta.Length == 0 ? 9 : cuenta[0] switch
    {
        '6' or '7' => 0,
        '3' => 1,
        '2' => 2,
        _ => 3
    };

    /// <summary>Asocia a cada fila los XML, PDF y CDR bajados en la carpeta "comprobantes" del periodo.</summary>
    private static void AttachCpeFiles(IReadOnlyList<SireComparisonRow> rows, string periodFolder)
    {
        var folder = Path.Combine(periodFolder, "comprobantes");
        if (!Directory.Exists(folder))
            return;

        var byKey = new Dictionary<string, (string? Xml, string? Pdf, string? Cdr)>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            if (CpeFileName.TryParse(file) is not { } parsed)
                continue;

            var key = CpeFileName.FileKey(parsed.RucEmisor, parsed.Tipo, parsed.Serie, parsed.Numero);
            byKey.TryGetValue(key, out var found);
            found = CpeFileName.KindOf(file, parsed.IsCdr) switch
            {
                CpeFileKind.Xml => found with { Xml = found.Xml ?? file },
                CpeFileKind.Pdf => found with { Pdf = found.Pdf ?? file },
                CpeFileKind.Cdr => found with { Cdr = found.Cdr ?? file },
                _ => found
            };
            byKey[key] = found;
        }

        foreach (var row in rows)
        {
            if (row.RucEmisor.Length == 0
                || !byKey.TryGetValue(CpeFileName.FileKey(row.RucEmisor, row.TipoCp, row.Serie, row.Numero), out var files))
                continue;

            row.XmlPath = files.Xml;
            row.PdfPath = files.Pdf;
            row.CdrPath = files.Cdr;
        }
    }
}
