using Solvedex.Application.Banking;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;

namespace Solvedex.Persistence.Banking;

/// <summary>Importa el estado de cuenta en PDF del Banco de la Nación.</summary>
public class BancoNacionPdfStatementImporter : IBankStatementImporter
{
    public string BankName => "Banco de la Nación";

    public sealed record PdfWord(string Text, double Left, double Right)
    {
        public double Center => (Left + Right) / 2;
    }

    /// <summary>Coordenada horizontal del encabezado de cada columna (CARGOS / ABONOS / SALDOS).</summary>
    public sealed record ColumnCenters(double Cargos, double Abonos, double Saldos)
    {
        /// <summary>Respaldo si los encabezados no se pudieran leer.</summary>
        public static readonly ColumnCenters Default = new(Cargos: 157.7, Abonos: 264.7, Saldos: 375.3);
    }

    // El portal del Banco de la Nación emite importes con separador de miles y dos decimales:
    // "1,050.00", "11,350.00".
    static readonly Regex AmountRegex = new(@"^\d[\d,]*\.\d{2}$", RegexOptions.Compiled);
    static readonly Regex DateRegex = new(@"^\d{2}/\d{2}/\d{4}$", RegexOptions.Compiled);

    // Pie del estado de cuenta: "6   265,407.81   1,142,324.81   1,525,119.11".
    static readonly Regex TotalsRegex = new(@"^(?<n>\d+)\s+(?<c>\d[\d,]*\.\d{2})\s+(?<a>\d[\d,]*\.\d{2})\s+\**(?<s>\d[\d,]*\.\d{2})$", RegexOptions.Compiled);
    static readonly Regex NonAlphanumericRegex = new(@"[^A-Z0-9]+", RegexOptions.Compiled);

    /// <summary>Totales del estado de cuenta, tal como los trae su pie.</summary>
    public sealed record StatementTotals(int Count, decimal Cargos, decimal Abonos, decimal SaldoActual);

    /// <summary>
    /// Reconstruye una fila a partir de las palabras de su renglón.
    /// El PDF no marca columnas: "CARGOS", "ABONOS" y "SALDOS" son solo encabezados de texto
    /// y cada monto se asigna a la columna cuyo encabezado le queda más cerca.
    /// </summary>
    public static RawBankTransactionRow? ParseLine(IReadOnlyList<PdfWord> words, ColumnCenters columns, int sourceRow)
    {
        // Fewer than three words cannot hold a description, one amount and the trailing date, so
        // the line is not a movement.
        if (words.Count < 3)
        {
            return null;
        }

        // La fecha es el último token del renglón.
        if (!DateRegex.IsMatch(words[^1].Text) ||
            !DateTime.TryParseExact(words[^1].Text, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return null;
        }

        // El renglón "SALDO ANTERIOR 265,407.81" no es un movimiento.
        if (string.Equals(words[0].Text, "SALDO", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var descriptionTokens = new List<string>();
        decimal? cargos = null, abonos = null, saldo = null;

        foreach (var word in words.Take(words.Count - 1))
        {
            if (AmountRegex.IsMatch(word.Text))
            {
                var amount = ParseAmount(word.Text);
                switch (NearestColumn(word.Center, columns))
                {
                    case 0:
                        // A second amount in the same column means the words were merged from two
                        // rows or misread, so the whole line is discarded rather than guessing.
                        if (cargos is not null) return null;
                        cargos = amount;
                        break;
                    case 1:
                        if (abonos is not null) return null;
                        abonos = amount;
                        break;
                    default:
                        if (saldo is not null) return null;
                        saldo = amount;
                        break;
                }
            }
            else if (cargos is null && abonos is null && saldo is null)
            {
                // La glosa va antes de los montos: después de un monto ya no puede aparecer texto.
                descriptionTokens.Add(word.Text);
            }
            else
            {
                return null;
            }
        }

        // A line with both a charge and a credit, or with neither, is not a single movement.
        if ((cargos is null) == (abonos is null))
        {
            // Exactamente uno de los dos debe venir: o cargo, o abono.
            return null;
        }

        // Credits are positive and charges negative, so a charge of 1,050.00 becomes -1,050.00.
        // CheckConsistency adds it straight onto the running balance.
        var signed = (abonos ?? 0) - (cargos ?? 0);
        var description = string.Join(' ', descriptionTokens).Trim();
        if (description.Length == 0)
        {
            return null;
        }

        return new RawBankTransactionRow(
            TransactionDate: date,
            ValueDate: null,
            Description: description,
            Reference: description.All(char.IsAsciiDigit) ? description : null,
            DocumentNumber: null,
            Amount: signed,
            Balance: saldo,
            SourceRow: sourceRow);
    }

    static int NearestColumn(double center, ColumnCenters c)
    {
        // Each amount goes to the header whose center is closest. With the default centers, an
        // amount centered at 210 is 52.3 from CARGOS and 54.7 from ABONOS, so it counts as a
        // charge.
        double[] distances = [Math.Abs(center - c.Cargos), Math.Abs(center - c.Abonos), Math.Abs(center - c.Saldos)];
        // On an exact tie IndexOf returns the first minimum, so the tie goes to the leftmost
        // column.
        return Array.IndexOf(distances, distances.Min());
    }

    /// <summary>
    /// Verifica que el saldo de apertura más todos los movimientos dé exactamente el saldo
    /// impreso en cada renglón, que al cerrar dé el SALDO ACTUAL, y que las sumas de cargos
    /// y abonos coincidan con los totales del pie. Si algo no cuadra la lectura está
    /// incompleta: mejor no importar nada que importar movimientos mal leídos.
    /// </summary>
    public static string? CheckConsistency(
        IReadOnlyList<RawBankTransactionRow> rows,
        decimal? saldoAnterior,
        StatementTotals? totals)
    {
        if (totals is not null)
        {
            // Sums are taken from the signs of the parsed amounts, so a row with amount zero
            // counts toward neither total.
            var cargos = rows.Where(r => r.Amount < 0).Sum(r => -r.Amount);
            var abonos = rows.Where(r => r.Amount > 0).Sum(r => r.Amount);
            // The footer's movement count is not compared here; only the money totals have to
            // match.
            if (cargos != totals.Cargos || abonos != totals.Abonos)
            {
                return $"Se leyeron {rows.Count} movimientos (cargos {cargos:N2}, abonos {abonos:N2}), pero el pie del estado de cuenta dice {totals.Count} movimientos (cargos {totals.Cargos:N2}, abonos {totals.Abonos:N2}).";
            }
        }

        // Without an opening balance the printed balances cannot be checked, and rows pass on the
        // footer totals alone.
        if (saldoAnterior is not null)
        {
            var running = saldoAnterior.Value;
            foreach (var row in rows)
            {
                running += row.Amount;
                // Rows with no printed balance still move the running total, but they are not
                // checked against it.
                if (row.Balance is { } printed && printed != running)
                {
                    return $"El saldo calculado ({running:N2}) no coincide con el saldo impreso ({printed:N2}) el {row.TransactionDate:dd/MM/yyyy}.";
                }
            }

            // The final balance is compared only when the footer was found.
            if (totals is not null && running != totals.SaldoActual)
            {
                return $"El saldo final calculado ({running:N2}) no coincide con el SALDO ACTUAL del estado de cuenta ({totals.SaldoActual:N2}).";
            }
        }

        return null;
    }

    public Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default)
    {
        // Parsing is synchronous and CPU-bound, so it runs on the thread pool. The token only
        // prevents a start that has not happened yet; it does not interrupt a parse already
        // running.
        return Task.Run(() => Parse(fileBytes, password, expectedCompanyNames, expectedAccountNumber), cancellationToken);
    }

    private BankStatementParseResult Parse(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames,
        string? expectedAccountNumber)
    {
        PdfDocument? document = null;
        try
        {
            document = password is null
                ? PdfDocument.Open(fileBytes)
                : PdfDocument.Open(fileBytes, new ParsingOptions { Password = password });
        }
        catch (Exception ex)
        {
            // document is still null whenever Open throws, because the assignment never completes.
            document?.Dispose();
            if (password is not null)
            {
                Serilog.Log.Warning(ex, "{Bank}: PdfPig no pudo abrir el PDF con la clave provista; se intenta con qpdf.", BankName);
                // The qpdf output is reparsed with a null password, so if decryption does not
                // help, the recursion stops after one more level.
                var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                if (decrypted is not null)
                {
                    return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                }
            }

            // Any failure to open is reported as a password problem, even when a password was
            // given.
            return new BankStatementParseResult
            {
                Succeeded = false,
                RequiresPassword = true,
                ErrorMessage = "El archivo está protegido con contraseña."
            };
        }

        using (document)
        {
            try
            {
                // Primero se verifica que sea de este banco, a partir del texto del documento.
                var rawText = new StringBuilder();
                foreach (var page in document.GetPages())
                {
                    // Both the page text and the joined words go into the identity text, so a
                    // label split differently by either extraction can still be found.
                    rawText.Append(page.Text).Append(' ');
                    rawText.Append(string.Join(' ', page.GetWords().Select(w => w.Text))).Append(' ');
                }

                // Si el PDF no trae capa de texto (fue impreso como imagen o con «Microsoft Print to PDF»),
                // no hay nada que importar y conviene decirlo sin rodeos.
                if (document.GetPages().All(pg => pg.Letters.Count == 0))
                {
                    Serilog.Log.Warning("{Bank}: el PDF no trae texto (impreso como imagen o con Microsoft Print to PDF)", BankName);
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ErrorMessage = "Este PDF no trae texto: se guardó con «Microsoft Print to PDF» (o es una imagen o un escaneo) y Solvedex no puede leerlo. En la web del Banco de la Nación vuelve a abrir el estado de cuenta, pulsa Imprimir y en «Destino» elige «Guardar como PDF»; luego importa ese archivo."
                    };
                }

                var normalizedDocument = Normalize(rawText.ToString());
                var preview = normalizedDocument.Length > 300 ? normalizedDocument[..300] : normalizedDocument;

                var identityOk = BankIdentityDetector.MatchesBank(normalizedDocument, BankName);
                if (!identityOk && LooksLikeBancoNacionLayout(normalizedDocument))
                {
                    // El formato del estado de cuenta delata al banco aunque el nombre (con su acento)
                    // no coincida letra por letra con el texto del documento.
                    Serilog.Log.Information("{Bank}: reconocido por el formato del estado de cuenta. Texto (inicio): {Text}", BankName, preview);
                    identityOk = true;
                }

                if (!identityOk)
                {
                    Serilog.Log.Warning("{Bank}: no se reconoció el banco en el PDF. Texto (inicio): {Text}", BankName, preview);
                    var detected = BankIdentityDetector.DetectBankName(normalizedDocument);
                    var detail = detected is null
                        ? $"Este PDF no parece ser un estado de cuenta de {BankName}."
                        : $"Este PDF parece ser de {detected}, no de {BankName}.";
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ValidationWarning = $"{detail} Verifica que sea el archivo correcto o que la cuenta bancaria tenga el banco correcto seleccionado.",
                    };
                }

                // La empresa titular distingue de quien se trata el estado de cuenta.
                var companyWarning = ValidateContains(normalizedDocument, expectedCompanyNames, "Este PDF parece no ser de esta empresa.");
                if (companyWarning is not null)
                {
                    Serilog.Log.Warning(
                        "{Bank}: no se encontró la empresa en el PDF. Se buscó: {Expected}. Texto (inicio): {Text}",
                        BankName, string.Join(" | ", expectedCompanyNames!.Select(Normalize)), preview);
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = companyWarning };
                }

                // El número de cuenta es lo que nos asegura que es la cuenta seleccionada y no otra.
                var accountWarning = ValidateContains(normalizedDocument, expectedAccountNumber is null ? null : [expectedAccountNumber], "Este PDF parece no ser de la cuenta bancaria que quieres importar.");
                if (accountWarning is not null)
                {
                    Serilog.Log.Warning("{Bank}: no se encontró la cuenta {Account} en el PDF. Texto (inicio): {Text}", BankName, Normalize(expectedAccountNumber ?? string.Empty), preview);
                    return new BankStatementParseResult { Succeeded = false, ValidationWarning = accountWarning };
                }

                var rows = new List<RawBankTransactionRow>();
                decimal? saldoAnterior = null;
                StatementTotals? totals = null;
                var sourceRow = 0;
                var columns = ColumnCenters.Default;
                var headerSeen = false;

                foreach (var page in document.GetPages())
                {
                    // Una página sin encabezado continúa la tabla de la página anterior.
                    var lines = ReconstructLines(page).ToList();
                    // A page with no header line, after a header has been seen on an earlier page,
                    // is read from its first line. The first page skips everything above its
                    // header, including account details that could look like rows.
                    var chrome = !lines.Any(l => l.Any(w => string.Equals(w.Text, "CODIFICACION", StringComparison.OrdinalIgnoreCase))) && headerSeen;
                    foreach (var line in lines)
                    {
                        sourceRow++;
                        var tokens = line.Select(w => w.Text).ToList();

                        if (tokens.Contains("CODIFICACION", StringComparer.OrdinalIgnoreCase))
                        {
                            // If the header lacks one of the three titles, the previous centers
                            // are kept. On the first page these are the defaults.
                            columns = HeaderColumns(line) ?? columns;
                            chrome = true;
                            headerSeen = true;
                            continue;
                        }

                        if (!chrome)
                        {
                            continue;
                        }

                        // Only lines after the header are checked, so the opening balance must
                        // appear below CODIFICACION.
                        if (tokens.Count >= 2 && string.Equals(tokens[0], "SALDO", StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(tokens[1], "ANTERIOR", StringComparison.OrdinalIgnoreCase))
                        {
                            var saldo = tokens.LastOrDefault(t => AmountRegex.IsMatch(t));
                            if (saldo is not null)
                            {
                                // If several SALDO ANTERIOR lines appear, for example one per
                                // page, the first one read is used.
                                saldoAnterior ??= ParseAmount(saldo);
                            }
                            continue;
                        }

                        // The footer is matched on the tokens joined with single spaces. It is
                        // then skipped, so it never reaches ParseLine.
                        var totalsMatch = TotalsRegex.Match(string.Join(' ', tokens));
                        if (totalsMatch.Success)
                        {
                            // Los asteriscos que pueden preceder al saldo final solo rellenan la columna.
                            totals = new StatementTotals(
                                int.Parse(totalsMatch.Groups["n"].Value, CultureInfo.InvariantCulture),
                                ParseAmount(totalsMatch.Groups["c"].Value),
                                ParseAmount(totalsMatch.Groups["a"].Value),
                                ParseAmount(totalsMatch.Groups["s"].Value));
                            continue;
                        }

                        var row = ParseLine(line, columns, sourceRow);
                        if (row is not null)
                        {
                            rows.Add(row);
                        }
                    }
                }

                // A count mismatch alone does not reject the import; the amount and balance checks
                // decide.
                if (totals is not null && totals.Count != rows.Count)
                {
                    Serilog.Log.Warning(
                        "{Bank}: el pie dice {Pie} movimientos y se leyeron {Leidos}; los totales y saldos se comprueban igual",
                        BankName, totals.Count, rows.Count);
                }

                var consistency = CheckConsistency(rows, saldoAnterior, totals);
                if (consistency is not null)
                {
                    Serilog.Log.Warning("{Bank}: la lectura no cuadra — {Problem}", BankName, consistency);
                    return new BankStatementParseResult
                    {
                        Succeeded = false,
                        ErrorMessage = $"No se pudo leer completo el estado de cuenta del {BankName}: {consistency} No se importó nada para no dejar movimientos incompletos."
                    };
                }

                Serilog.Log.Information("{Bank}: {Count} movimientos leídos del PDF", BankName, rows.Count);
                return new BankStatementParseResult
                {
                    Succeeded = true,
                    Rows = rows,
                    DetectedCurrency = StatementCurrencyDetector.Detect(rawText.ToString()) ?? "PEN"
                };
            }
            catch (Exception ex) when (ex is PdfDocumentEncryptedException or PdfDocumentFormatException)
            {
                // PdfPig puede abrir el documento y fallar al leer su contenido cifrado.
                // Si hay password, una segunda pasada con qpdf lo desencripta.
                Serilog.Log.Warning(ex, "{Bank}: PdfPig no pudo leer el contenido del PDF (password {HasPassword}).", BankName, password is null ? "null" : "provista");
                if (password is not null)
                {
                    var decrypted = QpdfDecryptor.TryDecrypt(fileBytes, password);
                    if (decrypted is not null)
                    {
                        return Parse(decrypted, null, expectedCompanyNames, expectedAccountNumber);
                    }
                }

                return new BankStatementParseResult
                {
                    Succeeded = false,
                    RequiresPassword = true,
                    ErrorMessage = "El archivo está protegido con contraseña."
                };
            }
        }
    }

    /// <summary>Centros de los encabezados CARGOS, ABONOS y SALDOS en el renglón de encabezado; null si falta alguno.</summary>
    static ColumnCenters? HeaderColumns(IReadOnlyList<PdfWord> line)
    {
        double? Find(string title)
            => line.FirstOrDefault(w => string.Equals(w.Text, title, StringComparison.OrdinalIgnoreCase))?.Center;

        var cargos = Find("CARGOS");
        var abonos = Find("ABONOS");
        var saldos = Find("SALDOS");
        return cargos is not null && abonos is not null && saldos is not null
            ? new ColumnCenters(cargos.Value, abonos.Value, saldos.Value)
            : null;
    }

    /// <summary>
    /// Los estados de cuenta del banco llevan siempre estos rótulos: basta con eso para
    /// reconocerlos aunque la extracción de texto pierda alguna vocal acentuada y el nombre
    /// del banco no aparezca escrito de forma exacta.
    /// </summary>
    internal static bool LooksLikeBancoNacionLayout(string normalizedDocument)
        => normalizedDocument.Contains("NUMERODECUENTA")
        && normalizedDocument.Contains("CODIFICACION")
        && normalizedDocument.Contains("CARGOS")
        && normalizedDocument.Contains("ABONOS")
        && normalizedDocument.Contains("SALDOANTERIOR");

    /// <summary>
    /// Devuelve el aviso si el documento (ya normalizado) no contiene ninguno de los valores
    /// esperados. Sin valores esperados no se valida.
    /// </summary>
    static string? ValidateContains(string normalizedDocument, IReadOnlyList<string>? expectedValues, string warningIfMissing)
    {
        // A null or empty list turns the check off, which is how a missing account number skips
        // validation.
        if (expectedValues is not { Count: > 0 })
        {
            return null;
        }

        foreach (var value in expectedValues)
        {
            var normalized = Normalize(value);
            // Values that normalize to nothing are ignored, so punctuation alone never matches.
            // The document must contain at least one expected value.
            if (normalized.Length > 0 && normalizedDocument.Contains(normalized))
            {
                return null;
            }
        }

        return warningIfMissing + " Verifica que sea el archivo correcto antes de importarlo.";
    }

    static string Normalize(string text)
        => NonAlphanumericRegex.Replace(text.ToUpperInvariant(), "");

    static decimal ParseAmount(string raw)
        => decimal.Parse(raw.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture);

    static IEnumerable<List<PdfWord>> ReconstructLines(Page page)
    {
        var lines = new List<(double Bottom, List<Word> Words)>();
        // Sorting by descending bottom walks the page from top to bottom, since PDF coordinates
        // grow upward; the lines are yielded in that order.
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // Words whose bottoms lie within 3 points of an existing line join it; the first word
            // seen fixes that line's height, so later words are compared against it rather than
            // against a running average.
            var index = lines.FindIndex(r => Math.Abs(r.Bottom - word.BoundingBox.Bottom) < 3);
            if (index >= 0)
            {
                lines[index].Words.Add(word);
            }
            else
            {
                lines.Add((word.BoundingBox.Bottom, [word]));
            }
        }

        foreach (var (_, words) in lines)
        {
            // Within a line, words are ordered left to right so the description comes first and
            // the date last, which ParseLine relies on.
            yield return words
                .OrderBy(w => w.BoundingBox.Left)
                .Select(w => new PdfWord(w.Text, w.BoundingBox.Left, w.BoundingBox.Right))
                .ToList();
        }
    }
}
