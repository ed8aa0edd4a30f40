using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    public async Task<SireDownloadResult> DownloadProposalAsync(
        SireBook book,
        string perTributario,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = await DownloadProposalCoreAsync(book, perTributario, progress, cancellationToken);
        result.Timings = _phases.Format();
        return result;
    }

    private async Task<SireDownloadResult> DownloadProposalCoreAsync(
        SireBook book,
        string perTributario,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (!IsValidPeriod(perTributario))
        {
            return new SireDownloadResult { Message = "Periodo inválido (debe ser AAAAMM)." };
        }

        try
        {
            var phaseClock = Stopwatch.StartNew();
            // Un pedido que se quedó sin terminar se retoma: el ticket vuelve a consultarse y se
            // sigue bajando donde quedó, sin encolar uno nuevo que se acumule en SUNAT.
            var periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
            var ticket = ReadPendingTicket(periodFolder);
            _phases.Add("carpeta y ticket pendiente", phaseClock.ElapsedMilliseconds);
            var resumedTicket = ticket is not null;

            if (resumedTicket)
            {
                Log.Information("SIRE: se retoma el ticket pendiente {Ticket} de {Book} {Periodo}", ticket, book, perTributario);
                progress?.Report($"Retomando el pedido anterior (ticket {ticket})…");
            }
            else
            {
                progress?.Report("Pidiendo la propuesta a SUNAT…");
                var generatePath = book == SireBook.Purchases
                    ? $"rce/propuesta/web/propuesta/{perTributario}/exportacioncomprobantepropuesta?codTipoArchivo=0&codOrigenEnvio=2"
                    : $"rvie/propuesta/web/propuesta/{perTributario}/exportapropuesta?codTipoArchivo=0";
                phaseClock.Restart();
                using (var generate = await SireGetJsonAsync(generatePath, "generar la propuesta", cancellationToken))
                {
                    ticket = GetString(generate.RootElement, "numTicket");
                }
                _phases.Add("pedir el ticket", phaseClock.ElapsedMilliseconds);

                if (ticket is null || ticket.Length == 0)
                {
                    return new SireDownloadResult { Message = "SUNAT no devolvió número de ticket para la propuesta." };
                }

                Log.Information("SIRE: SUNAT dio el ticket {Ticket} para la propuesta de {Book} {Periodo}", ticket, book, perTributario);

                // Queda guardado ya: si algo se corta mientras SUNAT arma el archivo, el pedido
                // se retoma solo con el mismo ticket en vez de encolar uno nuevo.
                SavePendingTicket(periodFolder, ticket);
            }

            TicketInfo ticketInfo;
            try
            {
                // The ticket is never null here. Either it was read as non-empty from the pending
                // file, or the empty case returned earlier.
                ticketInfo = await WaitForTicketAsync(perTributario, ticket!, resumedTicket, progress, cancellationToken);
            }
            catch (TicketNotFoundException)
            {
                // SUNAT ya no conoce el ticket guardado (caducó o se limpió): sin ticket no hay
                // nada que reintentar, así que se borra y se pide uno nuevo de una sola vez.
                ClearPendingTicket(periodFolder);
                Log.Warning("SIRE: el ticket pendiente {Ticket} ya no aparece en SUNAT; se pide uno nuevo", ticket);
                // The stored ticket has already been cleared, so this retry always requests a
                // fresh ticket and cannot land back here with the same one. Going through the
                // public method also records its timings.
                return await DownloadProposalAsync(book, perTributario, progress, cancellationToken);
            }
            catch (SunatException) when (_ticketFailed)
            {
                // SUNAT terminó el pedido con error, así que no tiene sentido dejar el ticket
                // guardado apuntándolo: la próxima vez conviene pedir uno nuevo.
                ClearPendingTicket(periodFolder);
                throw;
            }

            // The folder is looked up again after the wait, which can last minutes, rather than
            // reusing the earlier value.
            periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
            var folder = Path.Combine(periodFolder, "propuesta",
                $"{DateTime.Now:yyyyMMdd_HHmmss}_{SafeName(ticket!)}");
            Directory.CreateDirectory(folder);

            var savedFiles = new List<string>();
            foreach (var file in ticketInfo.Files)
            {
                progress?.Report($"Descargando {file.Name}…");
                phaseClock.Restart();
                var download = new StringBuilder("rvierce/gestionprocesosmasivos/web/masivo/archivoreporte?");
                download.Append($"nomArchivoReporte={Uri.EscapeDataString(file.Name)}");
                // When SUNAT gave no type code, the text "null" is sent in its place.
                download.Append($"&codTipoArchivoReporte={Uri.EscapeDataString(file.TypeCode ?? "null")}");
                download.Append($"&perTributario={perTributario}");
                if (!string.IsNullOrEmpty(ticketInfo.CodProceso))
                {
                    download.Append($"&codProceso={Uri.EscapeDataString(ticketInfo.CodProceso)}");
                }
                download.Append($"&numTicket={Uri.EscapeDataString(ticket!)}");
                download.Append($"&codLibro={book.CodLibro()}");

                using var response = await SireGetAsync(download.ToString(), cancellationToken, true);
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                _phases.Add($"bajar el archivo ({bytes.Length / 1024} KB)", phaseClock.ElapsedMilliseconds);
                // Un error entregado como página de texto NO debe guardarse como archivo
                if (!response.IsSuccessStatusCode)
                {
                    throw new SunatException(
                        $"SUNAT no entregó el archivo {file.Name}: {ExtractError(Encoding.UTF8.GetString(bytes), response.StatusCode)}");
                }

                phaseClock.Restart();
                var target = Path.Combine(folder, SafeName(file.Name));
                await File.WriteAllBytesAsync(target, bytes, cancellationToken);
                savedFiles.Add(target);
                _phases.Add("guardar en disco", phaseClock.ElapsedMilliseconds);

                // Si llega comprimido, los archivos de texto se desempacan junto al original
                if (IsZip(bytes))
                {
                    phaseClock.Restart();
                    savedFiles.AddRange(ExtractTextFiles(target, folder));
                    _phases.Add("descomprimir", phaseClock.ElapsedMilliseconds);
                }
            }

            // The pending ticket is cleared only after every file has been saved. If a download
            // fails partway, the next run resumes the same ticket.
            ClearPendingTicket(periodFolder);
            phaseClock.Restart();
            var parsed = ReadProposalFolder(folder, book);
            _phases.Add($"leer la propuesta ({parsed.Rows.Count} filas)", phaseClock.ElapsedMilliseconds);
            var message = parsed.Rows.Count == 0
                ? "SUNAT entregó la propuesta, pero no tiene comprobantes para este periodo."
                : $"Propuesta descargada: {parsed.Rows.Count} comprobantes (ticket {ticket}).";
            if (parsed.Warnings.Count > 0)
            {
                message += " " + string.Join(" ", parsed.Warnings.Distinct());
            }

            phaseClock.Restart();
            var (rows, manualCount) = await WithManualRowsAsync(book, perTributario, parsed.Rows, cancellationToken);
            _phases.Add("agregados a mano", phaseClock.ElapsedMilliseconds);
            if (manualCount > 0)
            {
                message += $" Más {manualCount} agregado(s) a mano.";
            }
            return new SireDownloadResult
            {
                Succeeded = true,
                Message = message,
                Ticket = ticket,
                Files = savedFiles,
                Rows = rows
            };
        }
        catch (SunatException ex)
        {
            Log.Warning("SIRE: propuesta de {Book} {Periodo} no descargada: {Message}", book, perTributario, ex.Message);
            return new SireDownloadResult { Message = ex.Message };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            Log.Warning(ex, "SIRE: error de red al descargar la propuesta");
            return new SireDownloadResult { Message = "Se cortó la conexión con SUNAT: " + ex.Message };
        }
    }

    // ---- El pedido que quedó sin terminar (ticket pendiente) ----

    /// <summary>
    /// El ticket de un pedido que se cortó por el camino, si existe y todavía es reciente; vencido
    /// el plazo se borra.
    /// </summary>
    private static string? ReadPendingTicket(string periodFolder)
    {
        // Any failure while reading counts as having no pending ticket. That only costs a new
        // request, so it never stops the download.
        try
        {
            var file = Path.Combine(periodFolder, PendingTicketFile);
            if (!File.Exists(file))
            {
                return null;
            }

            // The age check uses the file's last write time, so any rewrite of the ticket restarts
            // the PendingTicketMaxAge window. A ticket that has expired is deleted rather than
            // resumed.
            if (DateTime.Now - File.GetLastWriteTime(file) > PendingTicketMaxAge)
            {
                File.Delete(file);
                return null;
            }

            var ticket = File.ReadAllText(file).Trim();
            return ticket.Length == 0 ? null : ticket;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer el ticket pendiente");
            return null;
        }
    }

    private static void SavePendingTicket(string periodFolder, string ticket)
    {
        try
        {
            // A failed save is logged but not thrown. The download goes on, and only the ability
            // to resume is lost.
            File.WriteAllText(Path.Combine(periodFolder, PendingTicketFile), ticket);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo guardar el ticket pendiente {Ticket}", ticket);
        }
    }

    private static void ClearPendingTicket(string periodFolder)
    {
        try
        {
            File.Delete(Path.Combine(periodFolder, PendingTicketFile));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo borrar el ticket pendiente");
        }
    }

    /// <summary>
    /// El estado del proceso, por su código numérico o por su texto: estado=6 o un texto que
    /// diga "terminado" cuentan como terminado.
    /// </summary>
    private static bool IsFinishedState(string? code, string? text)
    {
        // Leading zeros are stripped, so "6", "06" and "006" all count as finished. A code of "0"
        // becomes an empty string and does not match.
        if ((code ?? string.Empty).Trim().TrimStart('0') == "6")
        {
            return true;
        }

        // The check uses the stem "terminad", so after normalizing both "terminado" and
        // "terminada" match.
        return SireProposalParser.Normalize(text ?? string.Empty).Contains("terminad");
    }

    /// <summary>
    /// Espera a que SUNAT termine de armar el archivo, consultando el estado del ticket.
    /// </summary>
    private async Task<TicketInfo> WaitForTicketAsync(
        string perTributario,
        string ticket,
        bool resumed,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        // Se reinicia para no arrastrar el resultado de un pedido anterior.
        _ticketFailed = false;
        string? lastLogged = null;
        var polls = 0;
        var relative = "rvierce/gestionprocesosmasivos/web/masivo/consultaestadotickets" +
                       $"?perIni={perTributario}&perFin={perTributario}&page=1&perPage=20" +
                       $"&numTicket={Uri.EscapeDataString(ticket)}";
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            polls++;
            var pollClock = Stopwatch.StartNew();

            using (var status = await SireGetJsonAsync(relative, "consultar el ticket", cancellationToken))
            {
                _phases.Add("consultar el ticket", pollClock.ElapsedMilliseconds);

                var ticketRecord = FindTicketRecord(status.RootElement, ticket);
                // The raw response is logged only on the first poll, so a ticket that never shows
                // up writes one body instead of one per poll.
                if (ticketRecord.HasValue == false && polls == 1)
                {
                    // La primera vez que el ticket no aparece se registra la respuesta para revisarla
                    Log.Information("SIRE: el ticket {Ticket} no aparece en la consulta. Respuesta: {Body}",
                        ticket, Truncate(status.RootElement.GetRawText()));
                }

                // Un ticket retomado que SUNAT ya no lista, aunque la consulta sí trae otros
                // registros, se da por perdido.
                if (resumed && ticketRecord is null && polls >= 3 &&
                    DateTime.UtcNow - started > TimeSpan.FromSeconds(15) &&
                    status.RootElement.TryGetProperty("registros", out var registros) && registros.ValueKind == JsonValueKind.Array
                    && registros.GetArrayLength() > 0)
                {
                    throw new TicketNotFoundException();
                }

                if (ticketRecord is { } record)
                {
                    // Se miran el estado del proceso y el del envío: cualquiera de los dos puede
                    // marcar que el pedido terminó.
                    var stateCode = GetString(record, "codEstadoProceso");
                    var stateText = GetString(record, "desEstadoProceso") ?? stateCode ?? "en proceso";
                    var sendCode = record.TryGetProperty("detalleTicket", out var detalle)
                        && detalle.ValueKind == JsonValueKind.Object
                        ? GetString(detalle, "codEstadoEnvio")
                        : null;

                    var files = new List<TicketFile>();
                    if (record.TryGetProperty("archivoReporte", out var reportes) && reportes.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var reporte in reportes.EnumerateArray())
                        {
                            var name = GetString(reporte, "nomArchivoReporte");
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                continue;
                            }
                            // El tipo puede venir como "codTipoArchivoReporte" o como
                            // "codTipoAchivoReporte" sin la r, así que se prueban los dos.
                            var typeCode = GetString(reporte, "codTipoArchivoReporte")
                                           ?? GetString(reporte, "codTipoAchivoReporte");
                            files.Add(new TicketFile(name, typeCode));
                        }
                    }

                    var sendText = record.TryGetProperty("detalleTicket", out var d) && d.ValueKind == JsonValueKind.Object
                        ? GetString(d, "desEstadoEnvio")
                        : null;
                    /// <summary>
                    /// A ticket counts as finished if either the process state or the send state
                    /// says so. Finished with files returns; finished with no files fails.
                    /// </summary>
                    var finished = IsFinishedState(stateCode, stateText) || IsFinishedState(sendCode, sendText);
                    var diagnosis = $"{stateCode}|{stateText}|{sendCode}|{sendText}|{files.Count}";
                    if (diagnosis != lastLogged)
                    {
                        lastLogged = diagnosis;
                        Log.Information("SIRE: ticket {Ticket} — estado {Estado} ({EstadoTexto}), envío {Envio} ({EnvioTexto}), archivos {Archivos}",
                            ticket, stateCode, stateText, sendCode, sendText, files.Count);
                    }

                    if (finished && files.Count > 0)
                    {
                        return new TicketInfo(GetString(record, "codProceso"), files);
                    }

                    // Terminado y sin archivos: SUNAT no va a entregar nada con este ticket.
                    if (finished && files.Count == 0)
                    {
                        _ticketFailed = true;
                        throw new SunatException($"El ticket {ticket} terminó ({stateText}) sin archivo para descargar.");
                    }

                    /// <summary>
                    /// Error wording is checked only after the finished checks. A finished ticket
                    /// that has files is downloaded even if its text also mentions observations.
                    /// </summary>
                    if (LooksLikeError(stateText))
                    {
                        _ticketFailed = true;
                        throw new SunatException($"SUNAT no pudo generar la propuesta (ticket {ticket}): {stateText}.");
                    }

                    progress?.Report($"SUNAT está preparando la propuesta (ticket {ticket}: {stateText})…");
                }
                else
                {
                    // Sin registro para el ticket: seguir insistiendo hasta el timeout
                    progress?.Report($"Esperando el ticket {ticket}…");
                }
            }

            // The timeout is checked after each poll, so a ticket that finishes on the last poll
            // is still returned. The timeout message tells the user that the next attempt resumes
            // this same ticket.
            if (DateTime.UtcNow - started > TicketTimeout)
            {
                throw new SunatException(
                    $"SUNAT sigue procesando el ticket {ticket}. Vuelve a pulsar «Descargar de SUNAT» en unos minutos: Solvedex retomará este mismo pedido (no se pide otro) y lo descargará apenas SUNAT lo termine.");
            }

            // The delay depends on the poll count. The time spent waiting is recorded as its own
            // phase, apart from the request time.
            var wait = TicketPollDelay(polls);
            await Task.Delay(wait, cancellationToken);
            _phases.Add("esperar a SUNAT entre consultas", (long)wait.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Busca el registro del ticket en la respuesta de la consulta de estado.
    /// </summary>
    private static JsonElement? FindTicketRecord(JsonElement root, string ticket)
    {
        if (!root.TryGetProperty("registros", out var records) || records.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var all = records.EnumerateArray().ToList();
        foreach (var record in all)
        {
            // Both sides go through Canon and an ordinal case-insensitive comparison, so
            // formatting differences between the stored ticket and SUNAT's listing do not cause a
            // miss.
            if (string.Equals(Canon(GetString(record, "numTicket")), Canon(ticket), StringComparison.OrdinalIgnoreCase))
            {
                return record;
            }
        }

        // Si la consulta trae un único registro sin número de ticket, se toma ese.
        return all.Count == 1 && string.IsNullOrWhiteSpace(GetString(all[0], "numTicket"))
            ? all[0]
            : null;
    }

    /// <summary>¿El estado del proceso habla de error o rechazo?</summary>
    private static bool LooksLikeError(string estado)
    {
        var normalized = SireProposalParser.Normalize(estado);
        return normalized.Contains("error") || normalized.Contains("rechaz") || normalized.Contains("observ") || normalized.Contains("anulad");
    }

    private static SireProposalParseResult ReadProposalFolder(string folder, SireBook book)
    {
        var combined = new SireProposalParseResult();
        // Only .txt files are read, in case-insensitive ordinal name order, so rows come out in
        // the same order on every run. The zip itself and any other files are skipped.
        foreach (var piece in Directory.EnumerateFiles(folder)
                     .Where(file => file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            var parsed = SireProposalParser.Parse(ReadText(piece), book);
            combined.Rows.AddRange(parsed.Rows);
            combined.Warnings.AddRange(parsed.Warnings);
            // HeaderDetected is true if any piece had a header.
            combined.HeaderDetected |= parsed.HeaderDetected;
        }

        return combined;
    }


    public Task<SireComparisonResult> CompareWithFenrinoAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<SireProposalRow> proposal,
        CancellationToken cancellationToken = default)
        => CompareCoreAsync(book, perTributario, proposal, null, cancellationToken);

    private async Task<SireComparisonResult> CompareCoreAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<SireProposalRow> proposal,
        IReadOnlyList<FenrinoRegisterDoc>? yearRegister,
        CancellationToken cancellationToken)
    {
        // _phases is cleared here but not in DownloadProposalAsync, so download timings pile up
        // across calls until the next comparison.
        _phases.Clear();
        var result = await CompareCoreInnerAsync(book, perTributario, proposal, yearRegister, cancellationToken);
        result.Timings = _phases.Format();
        return result;
    }

    private async Task<SireComparisonResult> CompareCoreInnerAsync(
        SireBook book,
        string perTributario,
        IReadOnlyList<SireProposalRow> proposal,
        IReadOnlyList<FenrinoRegisterDoc>? yearRegister,
        CancellationToken cancellationToken)
    {
        var ownRuc = (await LoadCredentialsAsync(cancellationToken)).Ruc;
        IReadOnlyList<FenrinoRegisterDoc>? docs = null;
        string? fenrinoError = null;
        var phaseClock = Stopwatch.StartNew();
        try
        {
            docs = await ReadFenrinoRegisterAsync(book, perTributario, cancellationToken);
            if (docs is null)
            {
                fenrinoError = "La integración con FENRINO no está habilitada (Utilitarios → Integraciones).";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo leer el registro de FENRINO");
            fenrinoError = "No se pudo leer FENRINO: " + ex.Message;
        }

        // Los demás meses del registro (mdh_vou entero): para no declarar NO EXISTE lo que
        // FENRINO ya tiene en otro mes. Una sola consulta alimenta todos los meses del año;
        // si no se puede leer, la comparación sigue siendo la de siempre.
        IReadOnlyList<FenrinoRegisterDoc>? otherMonths = null;
        if (docs is not null)
        {
            try
            {
                phaseClock.Restart();
                // This check only chooses the timing label. It mirrors the cache test inside
                // ReadYearRegisterCachedAsync, so the two must be kept in line.
                var yearCached = yearRegister is not null
                                 || YearRegisterCache.TryGetValue((_companyContext.CompanyId, book), out var known)
                                 && DateTime.UtcNow - known.ReadAt < YearRegisterCacheTime;
                yearRegister ??= await ReadYearRegisterCachedAsync(book, cancellationToken);
                _phases.Add(yearCached
                        ? "FENRINO demás meses (en memoria)"
                        : $"FENRINO demás meses: leer mdh_vou del año ({yearRegister?.Count ?? 0} docs)",
                    phaseClock.ElapsedMilliseconds);
                // perTributario was already checked as AAAAMM, so characters 4 and 5 are the
                // month. For example, "202403" gives "03", which is then compared ordinally
                // against Mesv.
                var mesv = perTributario.Substring(4, 2);
                otherMonths = yearRegister?.Where(d => !string.Equals(d.Mesv, mesv, StringComparison.Ordinal)).ToList();
            }
            catch (Exception ex)
            {
                // If the year read fails, otherMonths stays null and the comparison goes ahead
                // using only this month's register.
                Log.Warning(ex, "SIRE: no se pudo leer el registro de los demás meses (En otro mes)");
            }
        }

        phaseClock.Restart();
        var result = SireComparer.Compare(book, ownRuc, proposal, docs, otherMonths, perTributario);
        _phases.Add($"cruzar ({result.Rows.Count} filas)", phaseClock.ElapsedMilliseconds);

        // Para las filas marcadas "En otro mes" se busca en FENRINO la cuenta contable con que
        // se registraron.
        if (docs is not null && result.Rows.Any(r => r.Status == SireMatchStatus.OtroMes))
        {
            phaseClock.Restart();
            await FillOtherMonthAccountsAsync(book, result.Rows, cancellationToken);
            _phases.Add("FENRINO cuenta de los «En otro mes»", phaseClock.ElapsedMilliseconds);
        }

        phaseClock.Restart();
        // Los CPE bajados (XML/PDF/CDR) de la carpeta del periodo se asocian a las filas.
        var period = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        AttachCpeFiles(result.Rows, period);
        // Las glosas guardadas en la carpeta también se asocian a las filas.
        AttachGlosas(result.Rows, period, book == SireBook.Sales);
        // Con los CPE asociados se vuelven a revisar las columnas de las filas
        result = SireComparer.RecheckMovedColumns(result);
        _phases.Add("XML/PDF/CDR y glosas de la carpeta", phaseClock.ElapsedMilliseconds);

        // Se avisa si menos de la mitad de los documentos con fecha son del ejercicio o del
        // anterior: la base conectada puede ser de otro año.
        if (fenrinoError is null && docs is { Count: > 0 })
        {
            var year = int.Parse(perTributario[..4], CultureInfo.InvariantCulture);
            var dated = docs.Where(d => d.FechaDoc is { Year: > 1970 }).ToList();
            // This warning fires when fewer than half of the dated documents fall in the period's
            // year or the year before. For example, with 10 dated documents and 4 in range, 4 × 2
            // = 8 < 10, so it warns. Dates in 1970 or earlier are ignored as placeholders.
            if (dated.Count > 0 && dated.Count(d => d.FechaDoc!.Value.Year == year || d.FechaDoc.Value.Year == year - 1) * 2 < dated.Count)
            {
                // The year with the most documents is reported. Ties are settled by grouping
                // order.
                var dominant = dated.GroupBy(d => d.FechaDoc!.Value.Year).OrderByDescending(g => g.Count()).First().Key;
                return new SireComparisonResult
                {
                    Succeeded = true,
                    Message = $"Ojo: la base de FENRINO conectada parece ser del ejercicio {dominant}, no de {year}. {result.Message}",
                    Rows = result.Rows,
                    Summary = result.Summary,
                    FenrinoAvailable = true
                };
            }
        }

        // A FENRINO error still counts as Succeeded, with the rows from the proposal only.
        if (fenrinoError is not null)
        {
            return new SireComparisonResult
            {
                Succeeded = true,
                Message = fenrinoError + " Se muestra solo la propuesta de SUNAT.",
                Rows = result.Rows,
                Summary = result.Summary,
                FenrinoAvailable = false
            };
        }

        return result;
    }

    /// <summary>
    /// El registro del año de FENRINO de la empresa, guardado unos minutos en memoria.
    /// </summary>
    public Task<IReadOnlyList<FenrinoRegisterDoc>?> GetYearRegisterAsync(
        SireBook book,
        CancellationToken cancellationToken = default)
        => ReadYearRegisterCachedAsync(book, cancellationToken);

    /// <summary>
    /// La lectura del año del registro, guardada unos minutos en memoria por empresa y libro.
    /// </summary>
    private async Task<IReadOnlyList<FenrinoRegisterDoc>?> ReadYearRegisterCachedAsync(
        SireBook book,
        CancellationToken cancellationToken)
    {
        var key = (_companyContext.CompanyId, book);
        // The cache is static and keyed by company and book, so it is shared across instances. An
        // expired entry is simply replaced on the next read.
        if (YearRegisterCache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.ReadAt < YearRegisterCacheTime)
        {
            return cached.Docs;
        }

        var docs = await this.ReadYearRegisterAsync(book, cancellationToken);
        // A null result (integration disabled) is never cached, so enabling the integration takes
        // effect right away.
        if (docs is not null)
        {
            YearRegisterCache[key] = (DateTime.UtcNow, docs);
        }

        return docs;
    }
}
