/*
 * Builds the text and tool description sent to a language model that fills in a visual
 * query-builder structure instead of writing SQL, and turns the model's tool arguments back into a
 * QueryDefinition. Instructions and SchemaContext describe the rules and the open database.
 * UserMessage adds the request, any attachment summary and the current query, serialized by
 * ToToolJson with long InList values shortened. ParseToolInput reads the reply leniently.
 * RestoreLists, EnsureOperatorsFitScreen and ValidateFileUse then put back shortened lists and
 * check operators and file use, throwing QueryValidationException with messages the model or user
 * can act on. The only shared state is static read-only data: JSON options, a regex and the
 * operator names.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solvedex.Application.Utilities.Queries;

/// <summary>
/// Prompt, JSON Schema de la herramienta y validación de las respuestas del «constructor con IA».
/// La IA no devuelve SQL: llena la estructura de <see cref="QueryDefinition"/> (igual que el constructor
/// visual), y esa estructura se ejecuta siempre con <see cref="QueryEngine"/>.
/// </summary>
public static class FenrinoAiPrompt
{
    /// <summary>Nombre de la «herramienta» que debe invocar el modelo.</summary>
    public const string ToolName = "armar_consulta";

    /// <summary>
    /// The operator lists in the text come from UiOperators, the same lists
    /// EnsureOperatorsFitScreen enforces. This keeps what the model is told and what is accepted in
    /// step. The date uses the invariant culture and a fixed day/month/year pattern, so the output
    /// does not depend on the machine's regional settings.
    /// </summary>
    public static string Instructions(FenrinoSchema schema, DateTime today)
    {
        // The $$ raw string makes single braces literal text, so only the double-brace holes are
        // interpolated. The dialect, tool name, operator lists and today's date are filled in;
        // everything else is sent as written.
        return $$"""
            Eres el asistente de «Consultas con IA» de Solvedex, un ERP que lee la base de datos del sistema contable peruano FENRINO ({{schema.Dialect}}).
            El usuario describe en español lo que quiere ver y tú armas la consulta llamando SIEMPRE a la herramienta «{{ToolName}}». No escribes SQL: llenas la estructura del constructor visual y Solvedex genera el SQL.

            Reglas de la estructura:
            - Usa SOLO tablas y columnas que aparecen en el esquema de abajo, escritas exactamente igual.
            - La tabla principal tiene el alias t0. Cada relación agrega una tabla con alias t1, t2, t3… en orden; «fromAlias» debe ser t0 o un alias de una relación anterior.
            - Prefiere las relaciones conocidas del esquema. «kind»: LEFT = todas las filas aunque no coincidan (lo normal para traer descripciones); INNER = solo las que coinciden.
            - Incluye siempre en «columns» las columnas útiles para responder (no dejes la lista vacía). Para asientos, suele servir: MESV, T, VOU, FECHA, CUENTA, DEBE, HABER, MONEDA, DOC, NUMERO, RUT, GLOSA; agrega el nombre de la cuenta o la razón social con una relación si ayuda.
            - Operadores de filtro según el tipo de columna:
              · texto: {{string.Join(", ", UiOperators(ColumnKind.Text))}} (para rangos como «de abril a junio» sobre MESV usa Between 04 y 06);
              · número: {{string.Join(", ", UiOperators(ColumnKind.Number))}};
              · fecha: {{string.Join(", ", UiOperators(ColumnKind.Date))}};
              · sí/no: {{string.Join(", ", UiOperators(ColumnKind.Boolean))}}.
              Between usa «value» y «value2». IsEmpty / IsNotEmpty no llevan valor. InList («está en la lista») y NotInList («no está en la lista») llevan en «value» los valores separados por «;» (ej. 20100070970;20601234567). NotContains es «no contiene». LengthEquals / LengthLessThan / LengthGreaterThan comparan el largo del texto sin espacios finales: «value» es la cantidad de caracteres (ej. RUT con menos de 11 caracteres → LengthLessThan 11). ColumnEquals / ColumnNotEquals / ColumnGreaterThan / ColumnLessThan comparan con OTRA columna de la misma tabla: «value» es el nombre de esa columna (ej. FECHAD ColumnGreaterThan FECHA).
            - Formatos de valores: fechas dd/mm/aaaa; números con punto decimal y sin separador de miles (1500.50); sí/no para campos lógicos; textos tal cual, sin comillas ni comodines.
            - «matchAll»: true = se cumplen todos los filtros (Y); false = cualquiera (O).
            - «limit» solo si el usuario pide «los primeros N» o similar.
            - La consulta es de solo lectura. Para totales usa «aggregate» en las columnas: "sum" (suma, solo columnas numéricas), "count" (cantidad), "avg" (promedio, solo numéricas), "min", "max"; "none" o sin el campo = la columna tal cual. Las columnas sin cálculo funcionan como «agrupar por»: se obtiene UNA fila por cada combinación distinta. Ejemplos: «total por cobrar» = columna DEBE con "sum" y columna HABER con "sum" (el saldo es DEBE − HABER; Solvedex lo explica en pantalla), agrupando por CUENTA o por RUT (cliente) si piden «por cuenta» o «por cliente»; «cantidad de comprobantes por mes» = MESV sin cálculo + VOU con "count". Si piden un total general, deja SOLO columnas con «aggregate» (sin columnas para agrupar). Con totales, «sorts» solo puede usar columnas que estén en «columns» (ordenar por una columna con "sum" ordena por ese total). No uses «aggregate» si solo piden ver el detalle.
            - Si el pedido no se puede resolver con estas tablas, usa canAnswer = false y explica por qué en «explanation».
            - «explanation»: 1 a 3 frases en español, para un contador, diciendo qué muestra la consulta y qué supusiste (por ejemplo, qué columna usaste para «ventas»).
            - Si el mensaje trae una «consulta actual», el usuario puede estar pidiendo un ajuste: modifícala en vez de empezar de cero, salvo que pida algo distinto.

            Archivo adjunto (Excel, CSV o PDF):
            - Si el mensaje trae un «Archivo adjunto», solo ves sus columnas y unas filas de muestra; Solvedex tiene el archivo completo en la PC del usuario. Decide en «fileUse» cómo usarlo:
              · mode "filter": el usuario quiere ver en FENRINO solo lo que figura en el archivo (ej. «estas facturas», «estos RUC», «estas operaciones»). «fileColumn» = columna del archivo con los valores; «alias»/«column» = columna de la consulta con la que se comparan (texto o número). Solvedex agrega el filtro «está en la lista» con TODOS los valores del archivo: NO lo pongas tú en «filters».
              · mode "compare": el usuario quiere cruzar, conciliar o encontrar diferencias (qué está en el archivo y no en FENRINO, y al revés). «fileColumn» + «alias»/«column» = la clave para emparejar (n.º de documento, RUC, n.º de operación…). Si hay montos que comparar, indica también «fileAmountColumn» y «amountAlias»/«amountColumn». Incluye en «columns» la clave y el monto, y agrega los filtros que acoten el período (ej. MESV del mes del archivo) para que «solo en FENRINO» tenga sentido.
              · mode "none": el archivo solo sirvió para entender el pedido.
            - Usa los nombres de columnas del archivo exactamente como aparecen. Sin archivo adjunto, omite «fileUse».
            - En la «consulta actual», las listas largas de InList vienen resumidas («a; b; c … (+N más)»): si el filtro sigue, devuélvelo EXACTAMENTE igual (Solvedex repone la lista completa); si el usuario pide quitarlo, omítelo.

            Convenciones de FENRINO:
            - Cada base corresponde a una empresa y un ejercicio (año). MESV es el mes del voucher como texto de 2 dígitos ('01' a '12'; '00' apertura). Para «marzo», filtra MESV = 03 en vez de rangos de fecha.
            - T es el origen o libro del voucher (código de MDH_TO.TOV). VOU es el número de voucher dentro del mes y origen.
            - TL marca la línea que alimenta los registros: C = compras, V = ventas, H = honorarios. Para listar comprobantes de venta o compra (una fila por comprobante) filtra TL = V o TL = C: esa línea trae NETO (base imponible), IGV, DOC, NUMERO, FECHAD y RUT.
            - MONEDA: S = soles, D = dólares. DEBE y HABER están en la moneda de la línea; TC es el tipo de cambio.
            - MDH_PC es el maestro de proveedores y clientes (RUT = RUC o DNI, RS = razón social, TIPO 1 = proveedor, 2 = cliente).
            - Las fechas vacías se guardan como 01/01/1970: para «sin fecha» usa IsEmpty.
            - Cuentas contables: el plan sigue el PCGE peruano (ej. 12 cuentas por cobrar, 42 por pagar, 40 tributos, 60-69 gastos, 70 ventas). «Cuentas que empiezan con 70» = StartsWith 70 sobre CUENTA.

            Hoy es {{today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}} (para interpretar «este mes», «el mes pasado», etc.).
            """;
    }

    /// <summary>Resumen del esquema que se manda con cada consulta; cambia cuando cambia el esquema.</summary>
    public static string SchemaContext(FenrinoSchema schema)
    {
        // The header is sent once, followed by one "## table" block per table in the open schema.
        var b = new StringBuilder("ESQUEMA DE LA BASE (tablas y columnas reales):\n");
        // Tables known to the catalog sort first, because false orders before true. Each group is
        // then sorted by name, ignoring case. For example, a catalog table "ZZ" comes before an
        // unknown table "AA".
        foreach (var table in schema.Tables.Values.OrderBy(t => FenrinoCatalog.FindTable(t.Name) is null).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The catalog is looked up again to get the friendly name and description. Unknown
            // tables show only their real name.
            var named = FenrinoCatalog.FindTable(table.Name);
            b.Append("\n## ").Append(table.Name);
            if (named is not null) b.Append(" — ").Append(named.FriendlyName).Append(": ").Append(named.Description);
            b.Append("\nColumnas: ");
            // Columns are listed in their ordinal order, joined with "; ", each formatted by
            // DescribeColumn.
            b.Append(string.Join("; ", table.Columns.OrderBy(c => c.Ordinal).Select(c => DescribeColumn(table.Name, c))));
            b.Append('\n');

            // Catalog relations are offered only when their target table exists in this database.
            // Each is rendered as "FROMCOL → TABLE.COL (label)", the form the model uses to build
            // joins.
            var relations = FenrinoCatalog.RelationsFrom(table.Name)
                // La relación es útil si la tabla relacionada existe en la base abierta.
                .Where(r => schema.Find(r.ToTable) is not null)
                .Select(r => $"{r.FromColumn} → {r.ToTable}.{r.ToColumn} ({r.Label})")
                .ToList();
            // The "Relaciones conocidas" line is left out entirely when no relation survives the
            // filter.
            if (relations.Count > 0) b.Append("Relaciones conocidas: ").Append(string.Join("; ", relations)).Append('\n');
        }
        return b.ToString();
    }

    /// <summary>
    /// Number, date and yes/no columns get a fixed label. Other kinds are described as text. The
    /// length is shown only when it is between 1 and 255: length 11 gives "texto 11", while 0 or
    /// 1000 gives plain "texto". The catalog's note is appended when one exists.
    /// </summary>
    private static string DescribeColumn(string table, SchemaColumn column)
    {
        var type = column.Kind switch
        {
            ColumnKind.Number  => "número",
            ColumnKind.Date    => "fecha",
            ColumnKind.Boolean => "sí/no",
            _                  => column.Length is > 0 and <= 255 ? $"texto {column.Length}" : "texto",
        };
        var note = FenrinoCatalog.ColumnDescription(table, column.Name);
        return note is null ? $"{column.Name} ({type})" : $"{column.Name} ({type}) {note}";
    }

    /// <summary>Mensaje del usuario: lo que quiere + la consulta actual (sin mandar los datos).</summary>
    public static string UserMessage(string request, QueryDefinition? current, AttachedTable? attachment = null)
    {
        // The message is built in this order: the trimmed request, then the attachment summary,
        // then the current query. Row data is never included.
        var b = new StringBuilder();
        b.Append("Pedido del usuario:\n").Append(request.Trim()).Append('\n');

        // The attachment contributes only the text returned by its Summary method.
        if (attachment is not null)
            b.Append('\n').Append(attachment.Summary());

        // The current query is sent only when it has a non-empty base table. A null query and an
        // empty builder are both skipped, so the model starts from scratch in either case.
        if (current is not null && current.BaseTable is { Length: > 0 })
        {
            b.Append("\nConsulta actual en pantalla (JSON, misma estructura que la herramienta):\n")
             .Append(ToToolJson(current).ToJsonString(PromptJson)).Append('\n');
        }
        return b.ToString();
    }

    /// <summary>
    /// Relaxed escaping keeps non-ASCII text literal. It is used only for building prompt text, not
    /// for HTML output.
    /// </summary>
    private static readonly JsonSerializerOptions PromptJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Marca con la que Solvedex resume las listas largas antes de mandarlas a la IA.</summary>
    public const string ListSummaryMarker = "… (+"; // «… (+123 más)»

    /// <summary>«valor; valor … (+N más)» si la lista pasa de 5 valores — para mandar la consulta actual.</summary>
    public static string SummarizeList(string value)
    {
        // Values are split with the same splitter the filter uses. Up to five values are rejoined
        // as-is with "; ". Beyond that, only the first five are kept plus a count. For example,
        // eight values a…h become "a; b; c; d; e … (+3 más)".
        var values = QueryFilter.SplitList(value);
        if (values.Count <= 5) return string.Join("; ", values);
        return string.Join("; ", values.Take(5)) + $" {ListSummaryMarker}{values.Count - 5} más)";
    }

    /// <summary>Indica si el valor es una lista resumida con <see cref="SummarizeList"/>.</summary>
    public static bool IsSummarizedList(string value)
        => value.Contains(ListSummaryMarker, StringComparison.Ordinal) || SummaryTail.IsMatch(value);

    /// <summary>
    /// The tail pattern also recognizes a summary when the model drops the ellipsis. For example,
    /// "a; b (+3 más)" still matches. It is anchored at the end and allows trailing whitespace.
    /// </summary>
    private static readonly Regex SummaryTail = new(@"\(\+\d+ más\)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Repone la lista completa en los filtros InList que la respuesta trae resumidos antes de
    /// generar el SQL: el usuario nunca escribe un «…».
    ///
    /// Si el resumen no corresponde a ninguna lista de la consulta actual, se DETIENE y avisa.
    /// </summary>
    public static void RestoreLists(QueryDefinition answer, QueryDefinition? current)
    {
        // Only InList filters that look shortened are processed. ToToolJson shortens no other
        // operator, so NotInList values are always sent in full.
        foreach (var filter in answer.Filters.Where(f => f.Operator == FilterOperator.InList && IsSummarizedList(f.Value)))
        {
            // La lista de la consulta actual de Solvedex, si el filtro sigue ahí.
            var original = current?.Filters.FirstOrDefault(f =>
                f.Operator == FilterOperator.InList
                && string.Equals(f.Alias, filter.Alias, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Column, filter.Column, StringComparison.OrdinalIgnoreCase));
            // The original list is matched by alias and column, ignoring case, and the first such
            // InList filter is used. When there is no current query, or the model moved the
            // summary to another column, nothing can be restored. An exception is thrown so a
            // literal "…" never reaches the SQL.
            if (original is null)
            {
                throw new QueryValidationException(
                    $"El filtro InList de «{filter.Column}» está resumido y no corresponde a ninguna lista de la consulta actual: " +
                    "conserva las listas resumidas tal cual (misma tabla y columna) o escribe los valores completos.");
            }
            // The answer's filter is modified in place, taking the full value from the current
            // on-screen query.
            filter.Value = original.Value;
        }
    }

    /// <summary>Operadores que el constructor de la pantalla aplica según el TIPO de columna.</summary>
    public static IReadOnlyList<FilterOperator> UiOperators(ColumnKind kind) => kind switch
    {
        ColumnKind.Text =>
        [
            FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Contains, FilterOperator.NotContains,
            FilterOperator.StartsWith, FilterOperator.Between, FilterOperator.IsEmpty, FilterOperator.IsNotEmpty,
            FilterOperator.InList, FilterOperator.NotInList, FilterOperator.LengthEquals,
            FilterOperator.LengthLessThan, FilterOperator.LengthGreaterThan,
            FilterOperator.ColumnEquals, FilterOperator.ColumnNotEquals,
        ],
        ColumnKind.Number =>
        [
            FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.GreaterThan, FilterOperator.GreaterOrEqual,
            FilterOperator.LessThan, FilterOperator.LessOrEqual, FilterOperator.Between,
            FilterOperator.IsEmpty, FilterOperator.IsNotEmpty,
            FilterOperator.InList, FilterOperator.NotInList,
            FilterOperator.ColumnEquals, FilterOperator.ColumnNotEquals, FilterOperator.ColumnGreaterThan, FilterOperator.ColumnLessThan,
        ],
        ColumnKind.Boolean => [FilterOperator.Equals, FilterOperator.NotEquals,
            FilterOperator.ColumnEquals, FilterOperator.ColumnNotEquals],
        _ =>
        [
            FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.GreaterThan, FilterOperator.GreaterOrEqual,
            FilterOperator.LessThan, FilterOperator.LessOrEqual, FilterOperator.Between,
            FilterOperator.IsEmpty, FilterOperator.IsNotEmpty,
            FilterOperator.ColumnEquals, FilterOperator.ColumnNotEquals, FilterOperator.ColumnGreaterThan, FilterOperator.ColumnLessThan,
        ],
    };

    /// <summary>
    /// Comprueba que cada filtro use un operador que la pantalla ofrece para el tipo de su columna;
    /// si no, avisa con los operadores válidos.
    /// </summary>
    public static void EnsureOperatorsFitScreen(QueryDefinition definition, FenrinoSchema schema)
    {
        // A map from alias to schema table is built, ignoring case. The base table is registered
        // as t0 and each join under its own alias; a repeated alias keeps the later join. Tables
        // not found in the schema are left out of the map.
        var byAlias = new Dictionary<string, SchemaTable>(StringComparer.OrdinalIgnoreCase);
        var baseTable = schema.Find(definition.BaseTable);
        if (baseTable is not null) byAlias["t0"] = baseTable;
        foreach (var join in definition.Joins)
        {
            var table = schema.Find(join.Table);
            if (table is not null) byAlias[join.Alias] = table;
        }

        foreach (var filter in definition.Filters)
        {
            // A filter whose alias or column cannot be resolved is not reported here. Only the
            // operator-to-type fit is checked.
            if (!byAlias.TryGetValue(filter.Alias, out var table)) continue;
            var column = table.Find(filter.Column);
            if (column is null) continue;
            // Date columns, and any kind other than text, number or yes/no, get the default list
            // from UiOperators. That list has comparisons but no InList or Length operators.
            var allowed = UiOperators(column.Kind);
            if (!allowed.Contains(filter.Operator))
            {
                // The message lists the allowed operators. For text columns it adds a hint about
                // Between, since comparison operators like GreaterThan are not offered for text.
                throw new QueryValidationException(
                    $"El operador {filter.Operator} no se puede usar en «{column.Name}» ({column.Kind}). " +
                    $"Usa uno de: {string.Join(", ", allowed)}." +
                    (column.Kind == ColumnKind.Text ? " Para rangos en textos (por ejemplo meses) usa Between." : string.Empty));
            }
        }
    }

    /// <summary>Argumentos de la herramienta → definición + archivo (validación los revisa fuera de aquí).</summary>
    public static AiQueryAnswer ParseToolInput(JsonElement input, string queryName)
    {
        // Anything other than a JSON object is rejected with AiQueryException, not a validation
        // error, because there is nothing to validate.
        if (input.ValueKind != JsonValueKind.Object)
            throw new AiQueryException("La IA devolvió una respuesta con un formato inesperado. Intenta de nuevo.");

        // Text returns an empty string for a missing property. Trim therefore never sees null, and
        // a missing explanation is simply empty.
        var explanation = Text(input, "explanation").Trim();
        // A missing or unreadable canAnswer counts as true. A usable answer is decided by the
        // presence of a base table.
        var canAnswer = Flag(input, "canAnswer") ?? true;
        var baseTable = Text(input, "baseTable").Trim();
        // A reply with no base table is treated as unanswerable even if canAnswer is true. A
        // generic explanation replaces an empty one.
        if (!canAnswer || baseTable.Length == 0)
        {
            return new AiQueryAnswer
            {
                CanAnswer = false,
                Explanation = explanation.Length > 0 ? explanation : "La IA no pudo armar una consulta para ese pedido.",
            };
        }

        // matchAll defaults to true, meaning AND. The limit is kept only for positive integers: 0,
        // negative numbers, decimals, strings or values beyond int range all become null, meaning
        // no limit.
        var definition = new QueryDefinition
        {
            Name = queryName,
            BaseTable = baseTable,
            MatchAll = Flag(input, "matchAll") ?? true,
            Limit = Integer(input, "limit") is > 0 and var limit ? limit : null,
        };

        // Join aliases are lowercased but not defaulted, so an empty alias stays empty. Any kind
        // other than "INNER" (in any letter case) becomes Left. An empty fromAlias becomes t0.
        foreach (var join in Items(input, "joins"))
        {
            definition.Joins.Add(new QueryJoin
            {
                Alias = Text(join, "alias").Trim().ToLowerInvariant(),
                Table = Text(join, "table").Trim(),
                Kind = Text(join, "kind").Trim().Equals("INNER", StringComparison.OrdinalIgnoreCase)
                    ? JoinKind.Inner : JoinKind.Left,
                FromAlias = Alias(Text(join, "fromAlias")),
                FromColumn = Text(join, "fromColumn").Trim(),
                ToColumn = Text(join, "toColumn").Trim(),
            });
        }

        // The aggregate is optional. Unknown words map to None, which turns the column into a
        // group-by column.
        foreach (var c in Items(input, "columns"))
        {
            definition.Columns.Add(new QuerySelect
            {
                Alias = Alias(Text(c, "alias")),
                Column = Text(c, "column").Trim(),
                Aggregate = ParseAggregate(Text(c, "aggregate")),
            });
        }

        foreach (var f in Items(input, "filters"))
        {
            // Operator names are matched against the enum names ignoring case, then parsed with
            // the exact enum spelling. For example, "inlist" resolves to "InList". An unknown name
            // throws with the full list of names.
            var operatorText = Text(f, "operator").Trim();
            var op = Enum.Parse<FilterOperator>(
                OperatorNames.FirstOrDefault(n => n.Equals(operatorText, StringComparison.OrdinalIgnoreCase))
                ?? throw new QueryValidationException($"Operador de filtro desconocido: «{operatorText}». Usa uno de: {string.Join(", ", OperatorNames)}."));
            // Values are not trimmed. Numbers and booleans come through Text as raw JSON text, so
            // 1500.50 stays "1500.50".
            definition.Filters.Add(new QueryFilter
            {
                Alias = Alias(Text(f, "alias")),
                Column = Text(f, "column").Trim(),
                Operator = op,
                Value = Text(f, "value"),
                Value2 = Text(f, "value2"),
            });
        }

        // A sort is descending only when the flag reads as true. A missing flag, or one that
        // cannot be read, means ascending.
        foreach (var s in Items(input, "sorts"))
        {
            definition.Sorts.Add(new QuerySort
            {
                Alias = Alias(Text(s, "alias")),
                Column = Text(s, "column").Trim(),
                Descending = Flag(s, "descending") == true,
            });
        }

        // fileUse is read only when it is a JSON object. Its mode is lowercased, and anything
        // other than "filter" or "compare" becomes None.
        AiFileUse? fileUse = null;
        if (TryGet(input, "fileUse", out var fileElement) && fileElement.ValueKind == JsonValueKind.Object)
        {
            var mode = Text(fileElement, "mode").Trim().ToLowerInvariant() switch
            {
                "filter" => AiFileUseMode.Filter,
                "compare" => AiFileUseMode.Compare,
                _ => AiFileUseMode.None,
            };
            fileUse = new AiFileUse
            {
                Mode = mode,
                FileColumn = Text(fileElement, "fileColumn").Trim(),
                Alias = Alias(Text(fileElement, "alias")),
                Column = Text(fileElement, "column").Trim(),
                FileAmountColumn = Text(fileElement, "fileAmountColumn").Trim(),
                AmountAlias = Alias(Text(fileElement, "amountAlias")),
                AmountColumn = Text(fileElement, "amountColumn").Trim(),
            };
        }

        // Only shape is checked here. Tables, columns, operators and file use are checked by the
        // other methods in this class.
        return new AiQueryAnswer { CanAnswer = true, Explanation = explanation, Definition = definition, FileUse = fileUse };
    }

    /// <summary>
    /// Revisa la parte de archivo/cruce de una respuesta.
    /// Devuelve el uso depurado o null si no hay archivo; lanza mensajes entendibles si algo no cuadra.
    /// </summary>
    public static AiFileUse? ValidateFileUse(AiFileUse? use, QueryDefinition definition, FenrinoSchema schema, AttachedTable? file)
    {
        // A fileUse given without an attachment, or with mode None, is dropped by returning null.
        // The caller then treats the query as having no file.
        if (file is null || use is null || use.Mode == AiFileUseMode.None) return null;

        // The key column must exist among the file's headers. The message lists those headers so
        // the model can correct the name.
        if (file.ColumnIndex(use.FileColumn) < 0)
            throw new QueryValidationException($"El archivo no tiene la columna «{use.FileColumn}». Columnas del archivo: {string.Join(", ", file.Headers)}.");

        // The query-side key must resolve through the base table or a join alias, and must be text
        // or number so it can be compared with file values.
        var target = ResolveColumn(definition, schema, use.Alias, use.Column)
            ?? throw new QueryValidationException($"«{use.Alias}.{use.Column}» no es una columna de la consulta: indica en fileUse una tabla (alias) y columna existentes.");
        if (target.Kind is not (ColumnKind.Text or ColumnKind.Number))
            throw new QueryValidationException($"Para comparar con el archivo usa una columna de texto o número (no «{target.Name}»).");

        // Amount comparison needs both sides. If either column name is empty, both are cleared and
        // the comparison runs on the key alone. AmountAlias is left as it was.
        if (use.Mode == AiFileUseMode.Compare && (use.FileAmountColumn.Length == 0 || use.AmountColumn.Length == 0))
        {
            // Comparar montos es opcional: si falta una de las dos columnas, no se comparan.
            use.FileAmountColumn = string.Empty;
            use.AmountColumn = string.Empty;
        }

        // When both amount columns are present, the file column must exist and the query column
        // must resolve to a number column. Otherwise an exception is thrown.
        if (use.Mode == AiFileUseMode.Compare && use.FileAmountColumn.Length > 0)
        {
            if (file.ColumnIndex(use.FileAmountColumn) < 0)
                throw new QueryValidationException($"El archivo no tiene la columna de monto «{use.FileAmountColumn}». Columnas: {string.Join(", ", file.Headers)}.");
            var amountTarget = ResolveColumn(definition, schema, use.AmountAlias, use.AmountColumn);
            if (amountTarget is null || amountTarget.Kind != ColumnKind.Number)
                throw new QueryValidationException($"«{use.AmountAlias}.{use.AmountColumn}» debe ser una columna numérica de la consulta para comparar montos.");
        }
        else if (use.Mode == AiFileUseMode.Compare)
        {
            // This branch runs only in Compare mode when the file amount column is empty. It keeps
            // the pair consistently empty. Filter mode leaves the amount fields untouched.
            use.FileAmountColumn = string.Empty;
            use.AmountColumn = string.Empty;
        }
        // The same instance that was passed in is returned, possibly with its amount fields
        // cleared.
        return use;
    }

    /// <summary>Columna validada (tabla base o relación) por alias.</summary>
    public static SchemaColumn? ResolveColumn(QueryDefinition definition, FenrinoSchema schema, string alias, string column)
    {
        // t0 always means the base table. Any other alias is looked up among the joins ignoring
        // case, and the first match wins. If nothing matches, or the table or column is not in the
        // schema, the result is null.
        var tableName = string.Equals(alias, "t0", StringComparison.OrdinalIgnoreCase)
            ? definition.BaseTable
            : definition.Joins.FirstOrDefault(j => string.Equals(j.Alias, alias, StringComparison.OrdinalIgnoreCase))?.Table;
        return tableName is null ? null : schema.Find(tableName)?.Find(column);
    }

    /// <summary>La misma estructura de la herramienta, serializada igual (para mandar la consulta actual).</summary>
    public static JsonObject ToToolJson(QueryDefinition definition) => new()
    {
        ["baseTable"] = definition.BaseTable,
        ["joins"] = new JsonArray(definition.Joins.Select(j => (JsonNode?)new JsonObject
        {
            // "INNER" or "LEFT" is written exactly as ParseToolInput reads it back, so a current
            // query can round-trip through the model unchanged.
            ["alias"] = j.Alias, ["table"] = j.Table, ["kind"] = j.Kind == JoinKind.Inner ? "INNER" : "LEFT",
            ["fromAlias"] = j.FromAlias, ["fromColumn"] = j.FromColumn, ["toColumn"] = j.ToColumn,
        }).ToArray()),
        ["columns"] = new JsonArray(definition.Columns.Select(c =>
        {
            // The aggregate is written only when one is set. This matches the prompt's rule that a
            // missing aggregate means group-by.
            var obj = new JsonObject { ["alias"] = c.Alias, ["column"] = c.Column };
            if (c.Aggregate != AggregateFunction.None) obj["aggregate"] = AggregateName(c.Aggregate);
            return (JsonNode?)obj;
        }).ToArray()),
        ["filters"] = new JsonArray(definition.Filters.Select(f => (JsonNode?)new JsonObject
        {
            // Operators are written as enum names, so ParseToolInput accepts them back. InList
            // values are shortened here, and RestoreLists relies on finding those summaries by
            // alias and column.
            ["alias"] = f.Alias, ["column"] = f.Column, ["operator"] = f.Operator.ToString(),
            ["value"] = f.Operator == FilterOperator.InList ? SummarizeList(f.Value) : f.Value, ["value2"] = f.Value2,
        }).ToArray()),
        ["matchAll"] = definition.MatchAll,
        ["sorts"] = new JsonArray(definition.Sorts.Select(s => (JsonNode?)new JsonObject
        {
            ["alias"] = s.Alias, ["column"] = s.Column, ["descending"] = s.Descending,
        }).ToArray()),
        ["limit"] = definition.Limit,
    };

    /// <summary>Nombre sugerido para la vista a partir del pedido (primera letra en mayúscula, recortado).</summary>
    public static string QueryNameFrom(string request)
    {
        // Splitting on null separators splits on any whitespace. Runs of spaces, tabs and newlines
        // therefore collapse to single spaces.
        var text = string.Join(' ', request.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A request that is empty or only whitespace gets the default name.
        if (text.Length == 0) return "Consulta IA";
        // Only the first character is uppercased, using the current culture. The rest is kept as
        // typed.
        text = char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..];
        // Text over 60 characters is cut to 57, trailing spaces are trimmed and an ellipsis is
        // added. A 70-character request therefore yields at most 58 characters.
        return text.Length > 60 ? text[..57].TrimEnd() + "…" : text;
    }

    // --- JSON Schema de la herramienta -----------------------------------------------------------

    public static JsonObject ToolInputSchema()
    {
        // These local helpers build the JSON Schema fragments: a described string, an array of
        // items, and an enum of string values.
        static JsonObject Str(string description) => new()
        {
            ["type"] = "string",
            ["description"] = description,
        };
        static JsonObject Arr(JsonObject items) => new() { ["type"] = "array", ["items"] = items };

        static JsonArray EnumOf(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

        // All six join properties are required, because a join cannot be built without both ends
        // and an alias.
        var join = ObjectSchema(new JsonObject
        {
            ["alias"] = Str("t1, t2, t3… en orden"),
            ["table"] = Str("tabla que se agrega"),
            ["kind"] = new JsonObject { ["type"] = "string", ["enum"] = EnumOf(["LEFT", "INNER"]) },
            ["fromAlias"] = Str("t0 o el alias de una relación anterior"),
            ["fromColumn"] = Str("columna de la tabla de origen"),
            ["toColumn"] = Str("columna de la tabla que se agrega"),
        }, "alias", "table", "kind", "fromAlias", "fromColumn", "toColumn");
        // Only alias and column are required. Leaving out aggregate means a plain or group-by
        // column.
        var column = ObjectSchema(new JsonObject
        {
            ["alias"] = Str("alias de la tabla"),
            ["column"] = Str("columna"),
            ["aggregate"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = EnumOf(["none", "sum", "count", "avg", "min", "max"]),
                ["description"] = "cálculo sobre la columna; none o ausente = sin cálculo (la columna sirve para agrupar)",
            },
        }, "alias", "column");
        // The operator enum is built from OperatorNames, the same list ParseToolInput matches
        // against. Adding an enum member updates both automatically.
        var filter = ObjectSchema(new JsonObject
        {
            ["alias"] = Str("alias de la tabla"),
            ["column"] = Str("columna"),
            ["operator"] = new JsonObject { ["type"] = "string", ["enum"] = EnumOf(OperatorNames) },
            ["value"] = Str("valor (vacío para IsEmpty / IsNotEmpty)"),
            ["value2"] = Str("segundo valor, solo para Between"),
        }, "alias", "column", "operator");
        var sort = ObjectSchema(new JsonObject
        {
            ["alias"] = Str("alias de la tabla"),
            ["column"] = Str("columna"),
            ["descending"] = new JsonObject { ["type"] = "boolean" },
        }, "alias", "column");

        // Only mode is required. ValidateFileUse checks later that the columns fit the chosen
        // mode.
        var fileUse = ObjectSchema(new JsonObject
        {
            ["mode"] = new JsonObject { ["type"] = "string", ["enum"] = EnumOf(["none", "filter", "compare"]) },
            ["fileColumn"] = Str("columna del archivo con la clave o los valores"),
            ["alias"] = Str("alias de la tabla de la consulta"),
            ["column"] = Str("columna de la consulta que se compara con fileColumn"),
            ["fileAmountColumn"] = Str("solo compare: columna de monto del archivo (opcional)"),
            ["amountAlias"] = Str("solo compare: alias de la columna de monto de la consulta"),
            ["amountColumn"] = Str("solo compare: columna de monto de la consulta (opcional)"),
        }, "mode");
        // Only canAnswer and explanation are required at the top level. ParseToolInput therefore
        // treats every other property as optional and falls back to defaults.
        return ObjectSchema(new JsonObject
        {
            ["canAnswer"] = new JsonObject { ["type"] = "boolean", ["description"] = "false si el pedido no se puede resolver con estas tablas" },
            ["explanation"] = Str("1 a 3 frases en español: qué muestra la consulta y qué se supuso"),
            ["baseTable"] = Str("tabla principal (alias t0)"),
            ["joins"] = Arr(join),
            ["columns"] = Arr(column),
            ["filters"] = Arr(filter),
            ["matchAll"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = Y, false = O" },
            ["sorts"] = Arr(sort),
            ["limit"] = new JsonObject { ["type"] = "integer", ["description"] = "máximo de filas, solo si el usuario lo pide" },
            ["fileUse"] = fileUse,
        }, "canAnswer", "explanation");
    }

    /// <summary>Esquema de un objeto JSON con sus propiedades y las obligatorias.</summary>
    internal static JsonObject ObjectSchema(JsonObject properties, params string[] required) => new()
    {
        ["type"] = "object",
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
    };

    /// <summary>
    /// The enum member names, in declaration order. They are used both for the tool's enum and for
    /// matching operator text.
    /// </summary>
    private static readonly string[] OperatorNames = Enum.GetNames<FilterOperator>();

    /// <summary>
    /// English and Spanish words are accepted, with or without accents. Anything unrecognized
    /// silently becomes None instead of failing.
    /// </summary>
    private static AggregateFunction ParseAggregate(string text) => text.Trim().ToLowerInvariant() switch
    {
        "sum" or "suma" => AggregateFunction.Sum,
        "count" or "cantidad" => AggregateFunction.Count,
        "avg" or "promedio" or "average" => AggregateFunction.Average,
        "min" or "minimo" or "mínimo" => AggregateFunction.Min,
        "max" or "maximo" or "máximo" => AggregateFunction.Max,
        _ => AggregateFunction.None,
    };

    /// <summary>
    /// Produces the English names that ParseAggregate accepts back. None maps to "none", but
    /// ToToolJson never writes it.
    /// </summary>
    private static string AggregateName(AggregateFunction function) => function switch
    {
        AggregateFunction.Sum => "sum",
        AggregateFunction.Count => "count",
        AggregateFunction.Average => "avg",
        AggregateFunction.Min => "min",
        AggregateFunction.Max => "max",
        _ => "none",
    };

    // --- lectura defensiva de los argumentos ------------------------------------------------------

    /// <summary>Alias de tabla en minúsculas; vacío → «t0» (así los alias son consistentes en toda la consulta).</summary>
    private static string Alias(string value) => Or(value.Trim().ToLowerInvariant(), "t0");

    /// <summary>
    /// Replaces only the empty string. Callers trim beforehand, so whitespace-only input also falls
    /// back.
    /// </summary>
    private static string Or(string value, string fallback) => value.Length == 0 ? fallback : value;

    /// <summary>
    /// Property names are compared ignoring case, so "BaseTable" and "baseTable" both work. When
    /// two names differ only by case, the first one wins.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        value = default;
        return false;
    }

    /// <summary>
    /// Booleans and numbers become their raw JSON text, for example true gives "true" and 42 gives
    /// "42". Null, arrays, objects and missing properties give an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => TryGet(element, name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? string.Empty,
                JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number => value.GetRawText(),
                _ => string.Empty,
            }
            : string.Empty;

    /// <summary>
    /// Besides real booleans, strings such as "true" or "False" are parsed. Anything else returns
    /// null, so each caller chooses its own default.
    /// </summary>
    private static bool? Flag(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var flag) ? flag : null,
            _ => null,
        };
    }

    /// <summary>
    /// Only JSON numbers that fit an int are accepted. 12.5 and the string "10" both give null.
    /// </summary>
    private static int? Integer(JsonElement element, string name)
        => TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// A missing property or a non-array gives an empty sequence. Array entries that are not
    /// objects are skipped, so one bad entry does not stop the rest from being read.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value) || value.ValueKind != JsonValueKind.Array) return [];
        return value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
    }
}
