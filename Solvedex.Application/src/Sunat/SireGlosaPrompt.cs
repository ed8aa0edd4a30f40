/*
 * Builds the AI request that proposes accounting entry descriptions (glosas) for SIRE sales or
 * purchase vouchers, and turns the model's answer back into usable text. SystemText and UserText
 * form the prompt, ToolSchema describes the tool the model is told to call, and Parse keeps only
 * proposals whose key is in the allowed set, each passed through Clean. When the model gives
 * nothing usable, Fallback and AutoRule build a glosa locally from the XML item list, earlier
 * glosas of the counterparty, or the counterparty name. IsGeneric, IsNameOnly and Fold filter out
 * filler glosas. MaxLength caps the cleaned and locally built results at 60 characters.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Solvedex.Application.Sunat;

/// <summary>Prompt y herramienta FENRINO para la propuesta de glosas de los registros SIRE.</summary>
public static class SireGlosaPrompt
{
    public const string ToolName = "proponer_glosas";
    /// <summary>
    /// Enforced locally by Clean and the item-list builders, and also stated to the model in the
    /// prompt and the schema.
    /// </summary>
    public const int MaxLength = 60;
    public const int BatchSize = 25;
    /// <summary>
    /// ItemsGlosa reserves these 8 characters when it falls back to Fit, so the marked result still
    /// fits in MaxLength.
    /// </summary>
    private const string ItemsMore = " Y OTROS";

    /// <summary>Glosas de relleno: no identifican nada y nunca se aceptan ni se reusan como ejemplo.</summary>
    public static bool IsGeneric(string glosa)
    {
        // Trailing dots and case are ignored, so "Gasto." matches GASTO; any text shorter than 4
        // characters, such as "AB", also counts as generic.
        var texto = glosa.Trim().TrimEnd('.').ToUpperInvariant();
        return texto.Length < 4 || texto is "VENTA" or "GASTO" or "VENTAS" or "COMPRA" or "GASTOS"
            or "VARIOS" or "COMPRAS" or "SERVICIO" or "SERVICIOS" or "PROVISION" or "PROVISIÓN";
    }

    /// <summary>
    /// The sales flag switches every verb and noun between sale and purchase wording; the company
    /// examples block is added only when the list has entries, otherwise nothing follows the rules.
    /// </summary>
    public static string SystemText(bool ventas, IReadOnlyList<string> ejemplosEmpresa) => $"""
    Eres asistente contable en Perú. Propones la GLOSA del asiento contable de cada comprobante de {(ventas ? "venta" : "compra")}
    que se registrará en FENRINO. La glosa describe en pocas palabras QUÉ se {(ventas ? "vendió" : "compró")} o QUÉ servicio se {(ventas ? "prestó" : "recibió")}
    y, si ayuda, para qué o de qué periodo (por ejemplo «SERVICIO DE TRANSPORTE DE CARGA LIMA-HUANCAYO» o «CONSUMO DE ENERGIA ELECTRICA AGOSTO 2026»).

    Reglas:
    - Máximo {MaxLength} caracteres. Sin comillas, sin punto final, sin el número del comprobante, sin el RUC ni el importe.
    - Básate PRIMERO en la descripción de los ítems del XML (las líneas de detalle): eso es lo que se {(ventas ? "vendió" : "compró")}. Si son varios ítems, nómbralos separados por coma, abreviando para que entren la mayor cantidad posible en los 60 caracteres (p. ej. «PENSION SEPTIEMBRE 1SEC, 2SEC MARSANO»); si son demasiados, resume el rubro (p. ej. «UTILES DE OFICINA Y LIMPIEZA»).
    - Las glosas anteriores sirven para el estilo o cuando no hay ítems. Las que solo repiten el nombre de la contraparte («{(ventas ? "VENTA A" : "COMPRA A")} …») no describen nada: no las copies si hay ítems.
    - Si hay orden de compra, puedes agregar «OC <número>» al final si entra en el largo.
    - Notas de crédito o débito: empieza con el motivo (p. ej. «DEVOLUCION DE MERCADERIA F001-123» o «DESCUENTO POR PRONTO PAGO»).
    - Imita el estilo de las glosas anteriores de ese {(ventas ? "cliente" : "proveedor")} y de la empresa (mayúsculas o no, abreviaturas). Si no hay ejemplos, usa MAYÚSCULAS sin tildes.
    - Si un comprobante no tiene ítems ni glosas anteriores, propón una glosa prudente con el nombre del {(ventas ? "cliente" : "proveedor")} (p. ej. «{(ventas ? "VENTA A" : "COMPRA A")} TRANSPORTES ANDINOS»).
    - No inventes datos que no estén en la información.
    - No repitas las glosas marcadas como descartadas.
    - Responde SIEMPRE llamando a la herramienta {ToolName}, con una glosa por cada clave recibida.
    {(ejemplosEmpresa.Count > 0 ? "\nGlosas que la empresa ya usa (estilo de referencia):\n" + string.Join("\n", ejemplosEmpresa.Select(e => "- " + e)) : string.Empty)}
    """;

    /// <summary>
    /// Blocks follow the order of items, and optional lines (date, total, purchase order,
    /// reference, earlier and discarded glosas) are written only when they have data, so the model
    /// never sees an empty label.
    /// </summary>
    public static string UserText(IReadOnlyList<SireGlosaContext> items)
    {
        var sb = new StringBuilder("Propón la glosa de estos comprobantes:\n");
        foreach (var item in items)
        {
            // The key heads each block so the model can echo it back; Parse later accepts only the
            // keys it is given.
            sb.Append("\n[clave: ").Append(item.Clave).Append("]\n");
            sb.Append("Comprobante: ").Append(item.Tipo).Append(' ').Append(item.Numero);
            if (item.Fecha is { } fecha)
            {
                // Invariant culture keeps the prompt the same on any server locale; likewise a
                // total of 1234.5 prints as "1,234.50".
                sb.Append(" del ").Append(fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            }
            sb.Append('\n');
            sb.Append("Contraparte: ").Append(item.Contraparte).Append('\n');
            if (item.Total is { } total)
            {
                sb.Append("Total: ").Append(item.Moneda).Append(' ').Append(total.ToString("N2", CultureInfo.InvariantCulture)).Append('\n');
            }
            // Cut caps the item text at 600 characters plus an ellipsis, which bounds the prompt
            // size per voucher.
            sb.Append("Ítems del XML: ").Append(item.Items.Length > 0 ? Cut(item.Items, 600) : "(sin XML)").Append('\n');
            if (item.OrdenCompra.Length > 0) { sb.Append("Orden de compra: ").Append(item.OrdenCompra).Append('\n'); }
            if (item.Referencia.Length > 0) { sb.Append("Referencia / motivo: ").Append(item.Referencia).Append('\n'); }
            // Earlier glosas that only repeat the counterparty name are hidden so the model cannot
            // copy them; at most five are shown, in the order the context gives them.
            var anteriores = item.GlosasAnteriores.Where(g => !IsNameOnly(g, item.Contraparte)).Take(5).ToList();
            if (anteriores.Count > 0)
            {
                sb.Append("Glosas anteriores de esta contraparte: ").Append(string.Join(" | ", anteriores)).Append('\n');
            }
            if (item.Descartadas.Count > 0)
            {
                sb.Append("Descartadas (no repetir): ").Append(string.Join(" | ", item.Descartadas)).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors what Parse reads: an object with a glosas array of clave and glosa strings; the
    /// length limit is only described to the model, so Parse still cleans and cuts each value.
    /// </summary>
    public static JsonObject ToolSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["glosas"] = new JsonObject
            {
                ["type"] = "array",
                ["description"] = "Una glosa por comprobante.",
                ["items"] = new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["clave"] = new JsonObject { ["type"] = "string", ["description"] = "La clave tal como se recibió." },
                        ["glosa"] = new JsonObject { ["type"] = "string", ["description"] = $"Glosa de hasta {MaxLength} caracteres." },
                    },
                    ["required"] = new JsonArray { "clave", "glosa" },
                },
            },
        },
        ["required"] = new JsonArray { "glosas" },
    };

    /// <summary>Propuestas por clave que devolvió la herramienta (limpias, o vacío).</summary>
    public static Dictionary<string, string> Parse(JsonElement input, IEnumerable<string> claves)
    {
        // Ordinal comparison, so a returned key must match a sent key exactly, including case.
        var permitidas = new HashSet<string>(claves, StringComparer.Ordinal);
        var resultado = new Dictionary<string, string>(StringComparer.Ordinal);
        // A malformed answer yields an empty dictionary instead of an exception, leaving every key
        // to the local fallbacks.
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("glosas", out var lista)
            || lista.ValueKind != JsonValueKind.Array)
        {
            return resultado;
        }
        foreach (var fila in lista.EnumerateArray())
        {
            if (fila.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // A missing or non-string clave or glosa becomes empty; a glosa that cleans to empty
            // is dropped, and a repeated clave keeps the glosa from its last row.
            var clave = fila.TryGetProperty("clave", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? string.Empty : string.Empty;
            var glosa = fila.TryGetProperty("glosa", out var g) && g.ValueKind == JsonValueKind.String ? Clean(g.GetString()) : string.Empty;
            if (permitidas.Contains(clave) && glosa.Length > 0)
            {
                resultado[clave] = glosa;
            }
        }
        return resultado;
    }

    /// <summary>Normaliza una glosa: sin comillas, sin punto final, cortada en un sitio limpio.</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        // Whitespace runs collapse to one space, then surrounding straight or typographic quotes
        // and trailing periods are stripped, e.g. «Flete.» becomes Flete.
        var limpio = Regex.Replace(text, @"\s+", " ").Trim().Trim('"', '«', '»', '\'', '“', '”').Trim().TrimEnd('.').Trim();
        if (limpio.Length <= MaxLength)
        {
            return limpio;
        }
        // Over-length text is cut at 60; if the last space in the cut is at index 30 or later the
        // text ends there, otherwise the word is split, and trailing separators are trimmed. E.g.
        // a 70-character text whose last space before 60 is at index 42 returns 42 characters.
        var corte = limpio[..MaxLength];
        var espacio = corte.LastIndexOf(' ');
        // Preferentemente un espacio, no una palabra rara a la mitad.
        return (espacio >= 30 ? corte[..espacio] : corte).TrimEnd(' ', ',', '-', '/');
    }

    /// <summary>
    /// Glosa aceptable cuando la IA no propone nada útil: la descripción del XML (compactada), luego una
    /// glosa real de esta contraparte. Nunca genérica ni una glosa rechazada antes.
    /// </summary>
    public static string Fallback(SireGlosaContext item)
    {
        // The XML item list wins unless that exact text, ignoring case, was already discarded.
        var desdeXml = ItemsGlosa(item.Items);
        if (desdeXml.Length > 0 && !item.Descartadas.Contains(desdeXml, StringComparer.OrdinalIgnoreCase))
        {
            return desdeXml;
        }
        // Otherwise the first earlier glosa, in the given order, that is not filler, name-only or
        // discarded; an empty result tells the caller to use another rule, as AutoRule does.
        var anterior = item.GlosasAnteriores.FirstOrDefault(g =>
            !IsGeneric(g) && !IsNameOnly(g, item.Contraparte) && !item.Descartadas.Contains(g, StringComparer.OrdinalIgnoreCase));
        return anterior is { } ? Clean(anterior) : string.Empty;
    }

    /// <summary>
    /// Los ítems del XML en una glosa de ≤60 caracteres. Consecutivos con el mismo inicio
    /// («PENSION SEPTIEMBRE 1SEC, PENSION SEPTIEMBRE 2SEC» → «PENSION SEPTIEMBRE 1SEC, 2SEC MARSANO»);
    /// si esa compactación no cabe, se reparten las palabras entre los ítems.
    /// </summary>
    public static string ItemsGlosa(string items)
    {
        // Items are separated by semicolons; each is collapsed, stripped of end quotes, dashes,
        // asterisks, dots and commas, uppercased, and one-character or exact duplicate entries are
        // dropped.
        var partes = items.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => Regex.Replace(p, @"\s+", " ").Trim().Trim('"', '\'', '-', '*', '.', ',').Trim().ToUpperInvariant())
            .Where(p => p.Length > 1)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (partes.Count == 0)
        {
            return string.Empty;
        }
        if (partes.Count == 1)
        {
            return Clean(partes[0]);
        }
        // Compact keeps the first word and drops later filler words, e.g. "CAJA DE CARTON" becomes
        // "CAJA CARTON"; Distinct runs again because removing fillers can make items equal.
        var compactas = partes.Select(Compact).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // Tal como están y, luego, con las palabras de relleno borradas.
        foreach (var opciones in new[] { partes, compactas })
        {
            var (prefijo, medios, sufijo) = Factor(opciones);
            var compactada = Assemble(prefijo, medios, sufijo, more: false);
            if (compactada.Length <= MaxLength)
            {
                return compactada;
            }
        }
        // When neither full list fits, words are shared among the compact items; if even two items
        // cannot fit, the first raw item is trimmed to 52 characters and marked with " Y OTROS".
        var (pre, mids, suf) = Factor(compactas);
        return FillByWords(pre, mids, suf) ?? Fit(partes[0], MaxLength - ItemsMore.Length) + ItemsMore;
    }

    /// <summary>Palabras de relleno que meten ruido en la lista.</summary>
    private static readonly HashSet<string> FillerWords = new(StringComparer.Ordinal)
    {
        "DE", "DEL", "LA", "LAS", "EL", "LOS", "PARA", "POR", "CON", "EN", "AL", "UN", "UNA", "Y",
    };

    /// <summary>Se queda con las palabras que aportan (el relleno se borra si no es la primera palabra).</summary>
    private static string Compact(string item) => string.Join(' ',
        item.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where((w, i) => i == 0 || !FillerWords.Contains(w)));

    /// <summary>Le quita a cada ítem el inicio y el final comunes («PENSION SEPTIEMBRE …», «… MARSANO»).</summary>
    private static (string Prefix, List<string> Middles, string Suffix) Factor(IReadOnlyList<string> items)
    {
        var words = items.Select(i => i.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        var pre = 0;
        // The prefix grows while all items share the word at that position and each still has a
        // word after it, so no item is emptied; for "PENSION SEPTIEMBRE 1SEC MARSANO" and "PENSION
        // SEPTIEMBRE 2SEC MARSANO", pre stops at 2 because 1SEC and 2SEC differ.
        while (words.All(w => w.Length > pre + 1) && words.Select(w => w[pre]).Distinct(StringComparer.Ordinal).Count() == 1)
        {
            pre++;
        }
        var suf = 0;
        // Matching words are counted from the end, but each item must keep at least one middle
        // word: for the same items suf stops at 1, since 4 > 2 + 1 + 1 is false.
        while (words.All(w => w.Length > pre + suf + 1) && words.Select(w => w[^(suf + 1)]).Distinct(StringComparer.Ordinal).Count() == 1)
        {
            suf++;
        }
        // Prefix and suffix text are read from the first item, which matches every other item at
        // those positions; a single item keeps all but its last word as prefix.
        var prefix = string.Join(' ', words[0].Take(pre));
        var suffix = suf > 0 ? string.Join(' ', words[0].Skip(words[0].Length - suf)) : string.Empty;
        var middles = words.Select(w => string.Join(' ', w.Skip(pre).Take(w.Length - pre - suf))).ToList();
        return (prefix, middles, suffix);
    }

    /// <summary>Une prefijo + medios + sufijo. Marca el resultado cuando no los lista todos.</summary>
    private static string Assemble(string prefix, IEnumerable<string> middles, string suffix, bool more)
    {
        // Middles are joined with comma and space; an empty prefix or suffix adds no extra space.
        var medio = string.Join(", ", middles);
        if (prefix.Length > 0)
        {
            medio = prefix + " " + medio;
        }
        if (suffix.Length > 0)
        {
            medio += " " + suffix;
        }
        return more ? medio + ItemsMore : medio;
    }

    /// <summary>
    /// Cuando no todos los ítems caben, reparte las palabras entre todos (trocitos de cada uno) en vez de
    /// listar unos y dejar fuera otros: «BORRADOR ERASER FAB, LAP BORRADOR P/PIZAR, LAPICERO BOLD PC M BOL».
    /// </summary>
    private static string? FillByWords(string prefix, IReadOnlyList<string> middles, string suffix)
    {
        // Items with an empty middle are skipped, so the " Y OTROS" check compares k with the
        // remaining items only.
        var words = middles.Select(m => m.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(w => w.Length > 0).ToList();
        // k counts down from all items to two, and the first k whose one-word-per-item build fits
        // is kept, so listing more items is preferred over more words per item.
        for (var k = words.Count; k >= 2; k--)
        {
            // k = cuántos ítems alcanzan a listarse; si son menos que los ítems, la glosa avisa y sigue.
            var count = Enumerable.Repeat(1, k).ToArray();
            // Build reads k and count through the closure, so every change to count is seen by the
            // next call.
            string Build()
            {
                var parts = Enumerable.Range(0, k).Select(i =>
                {
                    var texto = string.Join(' ', words[i].Take(count[i]));
                    // Una sola palabra demasiado larga se corta a 14 caracteres.
                    return count[i] == 1 && texto.Length > 14 ? texto[..14] : texto;
                });
                return Assemble(prefix, parts, suffix, more: k < words.Count);
            }
            if (Build().Length > MaxLength)
            {
                continue;
            }
            // Round-robin growth: each pass tries one more word for every item and undoes any that
            // overflows, repeating until a whole pass adds nothing, which spreads the room instead
            // of letting the first item take it all.
            var mejorado = true;
            while (mejorado)
            {
                mejorado = false;
                for (var i = 0; i < k; i++)
                {
                    if (count[i] >= words[i].Length)
                    {
                        continue;
                    }
                    count[i]++;
                    if (Build().Length <= MaxLength)
                    {
                        mejorado = true;
                    }
                    else
                    {
                        count[i]--;
                    }
                }
            }
            return Build();
        }
        // Null when even two items do not fit, or fewer than two items have middle words;
        // ItemsGlosa then uses its Fit fallback.
        return null;
    }

    /// <summary>La glosa solo repite el nombre de la contraparte («VENTA A X», o un «VENTA FACTURA …»): no describe el ítem.</summary>
    public static bool IsNameOnly(string glosa, string contraparte)
    {
        // Comparison runs on folded text, so accents, case and punctuation do not matter.
        var g = Fold(glosa);
        // Un marcador del tipo de comprobante solo sirve si el ítem no se pudo leer: nunca gana a un ítem.
        if (Regex.IsMatch(g, @"^(VENTA|VENTAS|COMPRA|COMPRAS) (BOLETA|FACTURA|TIPO|RECIBO|TICKET|NOTA)\b"))
        {
            return true;
        }
        var nombre = Fold(contraparte);
        // Without a counterparty name, only the voucher-type pattern above can classify a glosa as
        // name-only.
        if (nombre.Length == 0 || g.Length == 0)
        {
            return false;
        }
        // Every prefix is tried, including none, so a glosa that is just the name also matches; a
        // remainder of 4 or more characters that begins the name or begins with it counts, e.g.
        // "Venta a Transportes Andinos S.A.C." leaves TRANSPORTES ANDINOS SAC, equal to that
        // folded name.
        foreach (var prefijo in new[] { "VENTA A ", "VENTAS A ", "COMPRA A ", "COMPRAS A ", "VENTA ", "COMPRA ", string.Empty })
        {
            if (!g.StartsWith(prefijo, StringComparison.Ordinal))
            {
                continue;
            }
            var resto = g[prefijo.Length..].Trim();
            if (resto.Length >= 4 && (nombre.StartsWith(resto, StringComparison.Ordinal) || resto.StartsWith(nombre, StringComparison.Ordinal)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Glosa de relleno: «VENTA A …», «COMPRA A …» o solo el tipo de comprobante.</summary>
    public static bool IsPlaceholder(string glosa)
    {
        // Narrower than IsNameOnly: only singular VENTA or COMPRA, no NOTA type, and any text
        // after "VENTA A " counts, whatever the counterparty.
        var g = Fold(glosa);
        return g.StartsWith("VENTA A ", StringComparison.Ordinal)
            || g.StartsWith("COMPRA A ", StringComparison.Ordinal)
            || Regex.IsMatch(g, @"^(VENTA|COMPRA) (BOLETA|FACTURA|TIPO|RECIBO|TICKET)\b");
    }

    private static string Fold(string text)
    {
        // FormD splits accented letters into a base letter plus combining mark and the marks are
        // dropped, so "Energía" becomes ENERGIA; letters, digits and hyphens stay, whitespace
        // becomes a space, and all other characters are removed.
        var sin = text.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(sin.Length);
        foreach (var c in sin)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            if (char.IsLetterOrDigit(c) || c == '-')
            {
                b.Append(c);
            }
            else if (char.IsWhiteSpace(c))
            {
                b.Append(' ');
            }
        }
        return Regex.Replace(b.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Recorta a un máximo en una palabra completa.</summary>
    private static string Fit(string text, int max)
    {
        if (text.Length <= max)
        {
            return text;
        }
        var corte = text[..max];
        var espacio = corte.LastIndexOf(' ');
        // Like the cut in Clean, but the space only has to be at half of max; with the 52 used by
        // ItemsGlosa it must sit at index 26 or later.
        return (espacio >= max / 2 ? corte[..espacio] : corte).TrimEnd(' ', ',', '-', '/');
    }

    /// <summary>Glosa automática de respaldo cuando el agente no propone nada utilizable (sin tokens de IA).</summary>
    public static string AutoRule(SireGlosaContext item, bool ventas)
    {
        // Leading zeros are stripped so "07" and "7" both mean a credit note, and "08" or "8" a
        // debit note.
        var sinceroTipo = item.TipoCp.Trim().TrimStart('0');
        var nota = sinceroTipo is "7" or "8";
        var motivo = item.Referencia.Trim().ToUpperInvariant();
        var nombre = item.Contraparte.Trim().ToUpperInvariant();
        // A note with both a reason and items uses the reason alone; notes never go through
        // Fallback.
        if (nota && motivo.Length > 0 && item.Items.Length > 0)
        {
            return Clean(motivo);
        }
        if (!nota && Fallback(item) is { Length: > 0 } desdeItems)
        {
            return desdeItems;
        }
        // E.g. a sales credit note with reason ANULACION, no items and client X yields "NOTA DE
        // CREDITO ANULACION A X"; purchases use DE instead of A.
        if (nota)
        {
            var tipoNota = sinceroTipo == "7" ? "NOTA DE CREDITO" : "NOTA DE DEBITO";
            var quien = nombre.Length > 0 ? (ventas ? " A " : " DE ") + nombre : string.Empty;
            var refencia = motivo.Length > 0 ? " " + motivo : string.Empty;
            return Clean(tipoNota + refencia + quien);
        }
        // Without items or a usable earlier glosa, the counterparty name is the last choice before
        // type and number.
        if (nombre.Length > 0)
        {
            return Clean((ventas ? "VENTA A " : "COMPRA A ") + nombre);
        }
        // Type or number parts that are empty or start with "TIPO " are left out; with neither,
        // the result is just VENTA or COMPRA.
        var tipo = string.Join(" ", new[] { item.Tipo.Trim().ToUpperInvariant(), item.Numero.Trim().ToUpperInvariant() }
            .Where(t => t.Length > 0 && !t.StartsWith("TIPO ", StringComparison.Ordinal)));
        return Clean((ventas ? "VENTA" : "COMPRA") + (tipo.Length > 0 ? " " + tipo : string.Empty));
    }

    /// <summary>
    /// The ellipsis adds one character, so a cut result is max + 1 long.
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length > max ? text[..max] + "…" : text;
}
