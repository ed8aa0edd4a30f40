/*
 * Keeps a rotating mailbox snapshot in the folder that the honorarios service returns for the
 * "buzon" area. SaveAsync turns the two query responses into rows and flags as new each row whose
 * type:code fingerprint is not already in vistos.json. It then writes the updated fingerprint set
 * and the sorted rows (bandeja.json). LoadAsync later reads bandeja.json back and uses the file's
 * write time as the review date. ExportAsync writes any row list to an Excel sheet. Until
 * SaveAsync has run once, LoadAsync reports success with no rows.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Carpeta rotatoria <i>buzon_fecha</i>: mantiene la última bandeja revisada
/// (<b>bandeja.json</b>) y las huellas de mensajes ya vistos (<b>vistos.json</b>).
/// </summary>
public class SunatBuzonService : ISunatBuzonService
{
    private readonly ISunatHonorariosService _folders;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SunatBuzonService(ISunatHonorariosService folders)
    {
        _folders = folders;
    }

    private Task<string> FolderAsync(CancellationToken ct) => _folders.GetAreaFolderAsync("buzon", ct);

    /// <summary>
    /// Procesa las respuestas de la consulta: normaliza a filas, marca como nuevos los mensajes cuya
    /// huella no estaba en <b>vistos.json</b> y guarda bandeja y huellas en la carpeta rotatoria.
    /// La primera revisión (sin <c>vistos.json</c>) no marca nada como nuevo.
    /// </summary>
    public async Task<BuzonResult> SaveAsync(IReadOnlyDictionary<string, (int Status, string Body)> responses,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<BuzonMessage>();
        var errors = new List<string>();
        // Each expected response key is handled on its own, so a failing source only adds an error
        // while the other can still contribute rows.
        foreach (var (key, label) in new[] { ("buzon_notificaciones", "Notificación"), ("buzon_mensajes", "Mensaje") })
        {
            if (!responses.TryGetValue(key, out var response))
            {
                errors.Add($"{label}: no se consultó");
            }
            else if (response.Status != 200)
            {
                // A negative status is read as a local failure whose text is in Body; any other
                // non-200 code is reported as "HTTP n".
                errors.Add($"{label}: {(response.Status < 0 ? response.Body : $"HTTP {response.Status}")}");
            }
            else
            {
                try
                {
                    rows.AddRange(BuzonParser.Parse(response.Body, label));
                }
                catch (JsonException)
                {
                    // A JsonException from parsing is reported as a probably expired session
                    // instead of propagating.
                    errors.Add($"{label}: SUNAT no devolvió la bandeja (¿sesión vencida?)");
                }
            }
        }

        // Fails only when nothing was parsed and something went wrong. Partial results are saved
        // with the errors appended as warnings, and two empty but valid responses still save an
        // empty bandeja.
        if (rows.Count == 0 && errors.Count > 0)
        {
            return new BuzonResult
            {
                Succeeded = false,
                Message = "No se pudo leer el buzón. " + string.Join("; ", errors) + "."
            };
        }

        var folder = await FolderAsync(cancellationToken);
        var vistosPath = Path.Combine(folder, "vistos.json");
        var vistos = new HashSet<string>(StringComparer.Ordinal);
        // With no vistos.json, nothing is marked new, but every current fingerprint is still
        // recorded for the next review.
        var primeraVez = !File.Exists(vistosPath);
        if (!primeraVez)
        {
            try
            {
                vistos = JsonSerializer.Deserialize<HashSet<string>>(
                             await File.ReadAllTextAsync(vistosPath, cancellationToken)) ?? vistos;
            }
            catch (JsonException)
            {
                // vistos stays the empty set here, so an unreadable vistos.json behaves like a
                // first review and is then overwritten with the current fingerprints.
                primeraVez = true;
            }
        }

        foreach (var row in rows)
        {
            // Type and code together keep a notification and a message with the same code apart,
            // e.g. "Mensaje:123" vs "Notificación:123".
            var huella = $"{row.Tipo}:{row.CodMensaje}";
            row.IsNew = !primeraVez && !vistos.Contains(huella);
            // Adding after the check means a fingerprint repeated within one batch is new only on
            // its first occurrence; fingerprints are only ever added, never removed.
            vistos.Add(huella);
        }

        // Newest first; rows without a publication date sort last because a null DateTime?
        // compares lower than any value.
        rows = rows.OrderByDescending(m => m.FechaPublicacion).ToList();
        await File.WriteAllTextAsync(vistosPath, JsonSerializer.Serialize(vistos, JsonOptions), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(folder, "bandeja.json"),
            JsonSerializer.Serialize(rows, JsonOptions), cancellationToken);

        var nuevos = rows.Count(m => m.IsNew);
        // Counts only rows whose Tipo exactly equals the "Notificación" label used above; every
        // other row is counted as a message.
        var notificaciones = rows.Count(m => m.Tipo == "Notificación");
        var message = $"Buzón SOL: {notificaciones} notificaciones y {rows.Count - notificaciones} mensajes. " +
                      (primeraVez ? "Primera revisión: desde la próxima se marcará lo nuevo."
                          : nuevos == 0 ? "No hay nada nuevo desde la revisión anterior."
                          : $"{nuevos} nuevos desde la revisión anterior.") +
                      (errors.Count > 0 ? " Avisos: " + string.Join("; ", errors) + "." : string.Empty);
        return new BuzonResult { Succeeded = true, Message = message, RevisadoEl = DateTime.Now, Rows = rows };
    }

    /// <summary>
    /// Lee la carpeta rotatoria <i>buzon_fecha</i> y devuelve la última bandeja revisada, con la fecha
    /// de ese archivo.
    /// </summary>
    public async Task<BuzonResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        var folder = await FolderAsync(cancellationToken);
        var path = Path.Combine(folder, "bandeja.json");
        if (!File.Exists(path))
        {
            return new BuzonResult
            {
                Succeeded = true,
                Message = "Todavía no se revisó el buzón de esta empresa: pulsa «Revisar buzón»."
            };
        }

        try
        {
            var rows = JsonSerializer.Deserialize<List<BuzonMessage>>(
                           await File.ReadAllTextAsync(path, cancellationToken)) ?? [];
            // The review date is not stored in the JSON; it is the file's local last-write time,
            // which SaveAsync sets when it writes bandeja.json.
            var revisado = File.GetLastWriteTime(path);
            return new BuzonResult
            {
                Succeeded = true,
                Rows = rows,
                RevisadoEl = revisado,
                Message = $"Última revisión: {revisado:dd/MM/yyyy HH:mm} — {rows.Count} en total, " +
                          $"{rows.Count(r => r.IsNew)} nuevos en esa revisión."
            };
        }
        catch (JsonException ex)
        {
            Serilog.Log.Warning(ex, "Buzón: no se pudo leer {File}", path);
            return new BuzonResult { Succeeded = false, Message = "No se pudo leer la última revisión guardada." };
        }
    }

    /// <summary>Exporta la bandeja del buzón a un archivo Excel.</summary>
    public Task ExportAsync(IReadOnlyList<BuzonMessage> rows, string filePath,
        CancellationToken cancellationToken = default)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Buzón SOL");
        string[] headers = ["Nuevo", "Tipo", "Fecha de publicación", "Asunto", "Etiqueta", "Adjuntos", "Código"];
        for (var c = 0; c < headers.Length; c++)
        {
            ws.Cell(1, c + 1).Value = headers[c];
        }
        ws.Row(1).Style.Font.Bold = true;

        var fila = 2;
        foreach (var row in rows)
        {
            // Rows that are not new get an empty cell rather than "No".
            ws.Cell(fila, 1).Value = row.IsNew ? "Sí" : string.Empty;
            ws.Cell(fila, 2).Value = row.Tipo;
            // When there is no publication date, the date cell is left blank instead of being
            // written as a default date.
            if (row.FechaPublicacion is { } fecha)
            {
                ws.Cell(fila, 3).Value = fecha;
                // In this Excel format, "mm" after "hh" means minutes, so the cell shows
                // day/month/year hour:minute.
                ws.Cell(fila, 3).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            }
            ws.Cell(fila, 4).Value = row.Asunto;
            ws.Cell(fila, 5).Value = row.Etiqueta;
            ws.Cell(fila, 6).Value = row.Adjuntos;
            // The code is written as text with invariant formatting, so no culture-specific
            // separators appear and Excel does not turn it into a number.
            ws.Cell(fila, 7).Value = row.CodMensaje.ToString(System.Globalization.CultureInfo.InvariantCulture);
            fila++;
        }

        ws.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
        // The workbook is built and saved synchronously; the returned task is already complete
        // when the caller gets it.
        return Task.CompletedTask;
    }
}
