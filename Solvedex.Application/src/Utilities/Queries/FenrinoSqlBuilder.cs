using System.Globalization;
using System.Text.RegularExpressions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.SalesImport;

namespace Solvedex.Application.Utilities.Queries;

/// <summary>
///     Construye la consulta SQL (con parámetros, nunca texto concatenado del usuario) a partir de una
///     <see cref="QueryDefinition" /> y de un <see cref="FenrinoSchema" />.
/// </summary>
public static partial class FenrinoSqlBuilder
{
	/// <summary>Límite duro de parámetros por consulta.</summary>
	public const int MaxParameters = 2000;

	/// <summary>Solo letras y cifras en los alias: así nunca hay que entrecomillarlos.</summary>
	[GeneratedRegex(@"^t\d{1,3}$")]
	private static partial Regex AliasPattern();

	#region Construcción

	/// <summary>
	///     Construye la consulta y rechaza cualquier cosa que el cliente no haya definido antes: tablas ausentes,
	///     columnas de otra tabla, comparaciones de tipos distintos, números mal escritos...
	/// </summary>
	/// <param name="maxRows">
	///     Tope EXIGIDO por el llamador. SIEMPRE gana el más bajo entre este y el límite de la propia
	///     consulta: así la consulta no puede ensanchar lo que el llamador permite.
	/// </param>
	public static BuiltQuery Build(QueryDefinition query, FenrinoSchema schema, int? maxRows = null)
	{
		// Todo va con parámetros, en orden de aparición. Para el visor se sustituyen al final.
		var dialect = schema.Dialect;
		var parameters = new List<object?>();

		var tables = new Dictionary<string, SchemaTable>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(query.BaseTable))
			throw new QueryValidationException("Elige la tabla principal.");
		var baseTable = schema.Find(query.BaseTable)
			?? throw new QueryValidationException($"La tabla «{query.BaseTable}» no existe en esta base de FENRINO.");
		tables["t0"] = baseTable;

		var notes = new List<string>();
		// Under Access the joins may be reordered and retyped, and each change adds a note shown
		// at the top of the display SQL.
		var joins = dialect == FenrinoSqlDialect.Access ? NormalizeJoinsForAccess(query.Joins, notes) : query.Joins;

		// FROM con sus uniones: t0 es la tabla principal y cada relación añade la siguiente (t1, t2...).
		// Los alias se restringen a «t\d+» (abajo), nunca texto del llamador en el SQL, y las columnas de
		// la relación se resuelven contra el esquema real, así que un ON no puede apuntar a algo inexistente.
		var from = QuoteName(dialect, baseTable.Name) + " AS t0";
		var joinIndex = 0;
		foreach (var join in joins)
		{
			// The alias must look like t plus 1 to 3 digits and must not already be in use, so t0
			// is never reused. Aliases go into the SQL as they are, without quoting.
			if (!AliasPattern().IsMatch(join.Alias) || tables.ContainsKey(join.Alias))
				throw new QueryValidationException("Hay una relación con un identificador no válido. Quítala y vuelve a agregarla.");
			var joined = schema.Find(join.Table)
				?? throw new QueryValidationException($"La tabla «{join.Table}» de una relación no existe en esta base de FENRINO.");
			// The join's source table must already have been added. Joins therefore have to be
			// listed after the join that introduces their FromAlias.
			if (!tables.TryGetValue(join.FromAlias, out var from_))
				throw new QueryValidationException(
					$"La relación con «{FenrinoCatalog.FriendlyTableName(joined.Name)}» sale de una tabla que ya no está en la consulta.");
			var fromColumn = from_.Find(join.FromColumn)
				?? throw new QueryValidationException($"La columna «{join.FromColumn}» no existe en {from_.Name}.");
			var toColumn = joined.Find(join.ToColumn)
				?? throw new QueryValidationException($"La columna «{join.ToColumn}» no existe en {joined.Name}.");
			tables[join.Alias] = joined;
			var keyword = join.Kind == JoinKind.Inner ? "INNER JOIN" : "LEFT JOIN";
			var condition = JoinCondition(dialect, join.FromAlias, fromColumn, join.Alias, toColumn);
			// MS Access solo acepta una relación por JOIN: la primera sigue en línea plana y desde la segunda
			// hay que anidar lo construido, entre paréntesis, a la izquierda.
			if (dialect == FenrinoSqlDialect.Access && joinIndex > 0)
				from = "(" + from + ")";
			from = $"{from} {keyword} {QuoteName(dialect, joined.Name)} AS {join.Alias} ON {condition}";
			joinIndex++;
		}

		// SELECT: siempre «alias.columna», con alias propio (c0, c1...) por si dos columnas coinciden.
		var selected = new List<(string Alias, SchemaTable Table, SchemaColumn Column, AggregateFunction Aggregate)>();
		foreach (var selection in query.Columns)
		{
			var (table, column) = Resolve(tables, selection.Alias, selection.Column);
			if (selection.Aggregate is AggregateFunction.Sum or AggregateFunction.Average && column.Kind != ColumnKind.Number)
				throw new QueryValidationException(
					$"«{table.Name}.{column.Name}» no es numérica: no se puede {(selection.Aggregate == AggregateFunction.Sum ? "sumar" : "promediar")}. Usa «Cantidad», «Mínimo» o «Máximo».");
			selected.Add((selection.Alias, table, column, selection.Aggregate));
		}

		// Sin columnas marcadas: todas las de la tabla principal, para que la consulta siempre devuelva algo.
		if (selected.Count == 0)
			selected.AddRange(baseTable.Columns.OrderBy(c => c.Ordinal)
				.Select(c => ("t0", baseTable, c, AggregateFunction.None)));

		// Con función de grupo, las que no la llevan van al «GROUP BY».
		var isAggregated = selected.Any(s => s.Aggregate != AggregateFunction.None);

		// Encabezados: el nombre de la columna, con la tabla delante si se repite y la función delante si se agrega.
		var headers = BuildHeaders(selected.Select(s => (s.Table, s.Column)).ToList());
		for (var i = 0; i < headers.Count; i++)
			if (selected[i].Aggregate != AggregateFunction.None)
				headers[i] = QuerySelect.AggregateLabel(selected[i].Aggregate) + " de " + headers[i];

		string SelectExpression((string Alias, SchemaTable Table, SchemaColumn Column, AggregateFunction Aggregate) s)
		{
			var column = s.Alias + "." + QuoteName(dialect, s.Column.Name);
			return s.Aggregate switch
			{
				AggregateFunction.Sum => "SUM(" + column + ")",
				AggregateFunction.Count => "COUNT(" + column + ")",
				AggregateFunction.Average => "AVG(" + column + ")",
				AggregateFunction.Min => "MIN(" + column + ")",
				AggregateFunction.Max => "MAX(" + column + ")",
				_ => column
			};
		}

		// Output columns are named c0, c1 and so on in selection order. The Headers list has the
		// same order, so index i in the results matches headers[i].
		var columns = selected.Select((s, i) => SelectExpression(s) + " AS " + QuoteName(dialect, "c" + i.ToString()));

		// Unaggregated columns are grouped by the same expression they are selected with. With no
		// aggregate at all, there is no GROUP BY.
		var groupBy = isAggregated
			? selected.Where(s => s.Aggregate == AggregateFunction.None).Select(SelectExpression).ToList()
			: new List<string>();

		// WHERE se resuelve columna a columna; con totales, el ORDER BY repite la expresión de la columna
		// del resultado.
		var where = new List<string>();
		foreach (var filter in query.Filters)
		{
			var (table, column) = Resolve(tables, filter.Alias, filter.Column);
			where.Add(FilterCondition(dialect, filter, table, column, parameters));
		}

		// Un «está en la lista» con miles de valores basta para pasarse del límite de parámetros.
		EnsureParameterLimit(parameters);

		var orderBy = new List<string>();
		foreach (var sort in query.Sorts)
		{
			var (table, column) = Resolve(tables, sort.Alias, sort.Column);
			var expression = sort.Alias + "." + QuoteName(dialect, column.Name);
			if (isAggregated)
			{
				// With totals, the sort must reuse an expression from the result. An unaggregated
				// selection of the column is preferred, because once one is found a later
				// aggregated entry cannot replace it. Otherwise the first aggregated occurrence is
				// used.
				var match = -1;
				for (var i = 0; i < selected.Count; i++)
					if (string.Equals(selected[i].Alias, sort.Alias, StringComparison.OrdinalIgnoreCase)
					    && string.Equals(selected[i].Column.Name, column.Name, StringComparison.OrdinalIgnoreCase)
					    && (match < 0 || selected[i].Aggregate == AggregateFunction.None))
						match = i;
				if (match < 0)
					throw new QueryValidationException(
						$"Con totales solo se puede ordenar por columnas que estén en el resultado: «{column.Name}» no está.");

				// The sort repeats the full expression, for example SUM(t0.[X]), instead of using
				// the output alias.
				expression = SelectExpression(selected[match]);
			}

			orderBy.Add(expression + (sort.Descending ? " DESC" : string.Empty));
		}

		// El tope de la consulta y el del llamador: siempre gana el más bajo.
		var limit = query.Limit is > 0 ? query.Limit : null;
		if (maxRows is > 0)
			limit = limit is null ? maxRows : Math.Min(limit.Value, maxRows.Value);

		var sql = new System.Text.StringBuilder("SELECT ");
		// Access and SQL Server put the row cap right after SELECT, while MySQL puts it at the end
		// as LIMIT. At most one of these three branches ever fires.
		if (limit is { } top && dialect == FenrinoSqlDialect.Access)
			sql.Append("TOP ").Append(top).Append(' ');
		if (limit is { } topN && dialect == FenrinoSqlDialect.SqlServer)
			sql.Append("TOP (").Append(topN).Append(") ");

		sql.Append(string.Join(", ", columns));
		sql.Append("\nFROM ").Append(from);
		if (where.Count > 0)
			sql.Append("\nWHERE ").Append(string.Join(query.MatchAll ? "\n  AND " : "\n  OR ", where));
		if (groupBy.Count > 0)
			sql.Append("\nGROUP BY ").Append(string.Join(", ", groupBy));
		if (orderBy.Count > 0)
			sql.Append("\nORDER BY ").Append(string.Join(", ", orderBy));
		if (limit is { } mysqlLimit && dialect == FenrinoSqlDialect.MySql)
			sql.Append("\nLIMIT ").Append(mysqlLimit);

		var realSql = sql.ToString();
		// Display SQL is built from the real SQL after every parameter is added, so the
		// placeholder numbers and the "?" order line up with the parameters list one to one.
		var displaySql = ToDisplaySql(dialect, realSql, parameters);
		if (notes.Count > 0)
			displaySql = string.Join("\n", notes.Select(n => "-- " + n)) + "\n" + displaySql;

		return new BuiltQuery
			{ Sql = realSql, Parameters = parameters, Headers = headers, DisplaySql = displaySql, Notes = notes };
	}

	/// <summary>
	///     Prepara las uniones en el orden que acepta MS Access, que NO ACEPTA una relación que depende de
	///     otra todavía tapada por un «LEFT JOIN»: una tabla de la que sale un «INNER JOIN» pasa también a
	///     «INNER JOIN» (el resultado es el mismo: solo cambia la forma de escribir la consulta), y los
	///     «LEFT JOIN» van al final de la lista. Cada cambio de tipo deja una nota.
	/// </summary>
	public static IReadOnlyList<QueryJoin> NormalizeJoinsForAccess(IReadOnlyList<QueryJoin> joins, List<string> notes)
	{
		// With zero or one join there is nothing to reorder or nest.
		if (joins.Count < 2)
			return joins;

		var byAlias = new Dictionary<string, QueryJoin>(StringComparer.Ordinal);
		foreach (var j in joins)
		{
			// Blank or repeated aliases leave the list unchanged. Build then rejects them with its
			// own message instead of this method failing on a duplicate key.
			if (string.IsNullOrEmpty(j.Alias) || !byAlias.TryAdd(j.Alias, j))
				return joins;
		}

		var kinds = joins.ToDictionary(j => j.Alias, j => j.Kind, StringComparer.Ordinal);
		foreach (var inner in joins.Where(j => j.Kind == JoinKind.Inner))
		{
			var src = inner.FromAlias;
			// This walks up the chain of FromAlias links towards t0, turning every LEFT join above
			// an INNER join into INNER. The loop stops after joins.Count steps, so a cyclic
			// FromAlias chain cannot loop forever. The walk ends when it reaches an alias that is
			// not a join, such as t0.
			for (var g = 0; g < joins.Count && byAlias.TryGetValue(src, out var s); g++)
			{
				if (kinds[s.Alias] == JoinKind.Left)
				{
					kinds[s.Alias] = JoinKind.Inner;
					notes.Add(
						$"«{FenrinoCatalog.FriendlyTableName(s.Table)}» se une como «solo las que coinciden» porque de ella sale otra relación de ese tipo (el resultado es el mismo; así lo exige Access).");
				}

				src = s.FromAlias;
			}
		}

		// Inner joins keep their relative order, followed by the left joins. A join's parent is
		// INNER or t0 whenever the join itself is INNER, so an inner join never comes before the
		// table it depends on.
		return joins.Where(j => kinds[j.Alias] == JoinKind.Inner)
			.Concat(joins.Where(j => kinds[j.Alias] == JoinKind.Left))
			.Select(j => new QueryJoin
				{ Alias = j.Alias, Table = j.Table, Kind = kinds[j.Alias], FromAlias = j.FromAlias, FromColumn = j.FromColumn, ToColumn = j.ToColumn })
			.ToList();
	}

	/// <summary>
	///     Construye solo la condición «WHERE» de un conjunto de filtros (entre paréntesis), añadiendo sus
	///     valores a <paramref name="parameters" />. La usan las utilidades que recorren los registros de una
	///     tabla por lotes: así la misma condición sirve para contar y para recorrer, sin que los filtros de
	///     una y otra puedan divergir. Sin filtros devuelve «».
	/// </summary>
	public static string BuildWhereClause(FenrinoSqlDialect dialect, IEnumerable<QueryFilter> filters,
		IReadOnlyDictionary<string, SchemaTable> tables, List<object?> parameters, bool matchAll)
	{
		var where = new List<string>();
		foreach (var filter in filters)
		{
			var (table, column) = Resolve(tables, filter.Alias, filter.Column);
			where.Add(FilterCondition(dialect, filter, table, column, parameters));
		}

		EnsureParameterLimit(parameters);
		// The result is wrapped in parentheses so the caller can AND it with other conditions
		// safely.
		return where.Count == 0 ? string.Empty : "(" + string.Join(matchAll ? " AND " : " OR ", where) + ")";
	}

	/// <summary>Resuelve una referencia «alias.columna» contra el esquema.</summary>
	private static (SchemaTable Table, SchemaColumn Column) Resolve(
		IReadOnlyDictionary<string, SchemaTable> tables, string alias, string column)
	{
		if (!tables.TryGetValue(alias, out var table))
			throw new QueryValidationException($"La columna «{column}» pertenece a una tabla que ya no está en la consulta.");
		var found = table.Find(column) ?? throw new QueryValidationException($"La columna «{column}» no existe en {table.Name}.");
		return (table, found);
	}

	/// <summary>
	///     Encabezados legibles de las columnas elegidas. Si varias comparten nombre, se les antepone el de
	///     su tabla («ARTÍCULOS.Detalles» y «VTAS.Detalles»); si aun así se repiten, se numeran.
	/// </summary>
	private static List<string> BuildHeaders(IReadOnlyList<(SchemaTable Table, SchemaColumn Column)> columns)
	{
		var duplicated = columns.GroupBy(c => c.Column.Name, StringComparer.OrdinalIgnoreCase)
			.Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

		var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var headers = new List<string>();
		foreach (var (table, column) in columns)
		{
			// The table name is added to every column whose name appears more than once, including
			// the first such column.
			var baseHeader = duplicated.Contains(column.Name) ? table.Name + "." + column.Name : column.Name;
			var header = baseHeader;
			// For example, three "X" headers become "X", "X (2)" and "X (3)". Duplicates are
			// detected without regard to case.
			for (var suffix = 2; !used.Add(header); suffix++) header = $"{baseHeader} ({suffix})";
			headers.Add(header);
		}

		return headers;
	}

	/// <summary>
	///     Entrecomilla un identificador según el dialecto: corchetes en Access y en el puente (T-SQL),
	///     comillas invertidas en MySQL. El carácter de cierre se elimina del nombre.
	/// </summary>
	public static string QuoteName(FenrinoSqlDialect dialect, string name) =>
		dialect != FenrinoSqlDialect.MySql
			? "[" + name.Replace("]", string.Empty) + "]"
			: "`" + name.Replace("`", string.Empty) + "`";

	/// <summary>
	///     ¿Los campos de texto de este dialecto se recortan al comparar? El MDB guarda los CHAR a longitud fija y
	///     vienen rellenos de espacios; el puente devuelve VARCHAR, que no llevan nada. No es una
	///     preocupación de presentación: es lo que decide si un «=» entre columnas casa o no.
	/// </summary>
	public static bool TrimsTrailingSpaces(FenrinoSqlDialect dialect) => dialect != FenrinoSqlDialect.SqlServer;

	/// <summary>Condición de la relación, en el dialecto de la base de FENRINO.</summary>
	private static string JoinCondition(FenrinoSqlDialect dialect, string fromAlias, SchemaColumn fromColumn,
		string toAlias, SchemaColumn toColumn)
	{
		var left = fromAlias + "." + QuoteName(dialect, fromColumn.Name);
		var right = toAlias + "." + QuoteName(dialect, toColumn.Name);

		// Los CHAR del MDB vienen rellenos de espacios a su longitud fija: comparados «a pelo», «5  x» no
		// empareja con «5 x». Por eso se recortan ambos en todos los dialectos salvo el puente, cuyos
		// VARCHAR no llevan nada.
		if (TrimsTrailingSpaces(dialect) && fromColumn.Kind == ColumnKind.Text && toColumn.Kind == ColumnKind.Text)
			return $"RTRIM({left}) = RTRIM({right})";

		return left + " = " + right;
	}

	/// <summary>
	///     Fecha límite de «vacío»: una fecha anterior a esta es un sentinela de campo sin usar y cuenta como
	///     vacía.
	/// </summary>
	private static readonly DateTime EmptyDateLimit = new(1970, 1, 2);

	/// <summary>Condición de un filtro, con su valor ya vinculado a un parámetro (nunca concatenado).</summary>
	private static string FilterCondition(FenrinoSqlDialect dialect, QueryFilter filter, SchemaTable table,
		SchemaColumn column, List<object?> parameters)
	{
		// Se añade el PARÁMETRO y se devuelve su marcador: posicional «?» en Access y con nombre «@pN» en
		// el puente y en MySQL.
		string P(object? value)
		{
			parameters.Add(value);
			// A marker's number is its position in the shared parameters list, so numbering keeps
			// counting across filters, for example @p0, @p1 and so on.
			return dialect != FenrinoSqlDialect.Access ? "@p" + (parameters.Count - 1) : "?";
		}

		var name = filter.Alias + "." + QuoteName(dialect, column.Name);
		var label = table.Name + "." + column.Name;

		if (filter.Operator is FilterOperator.IsEmpty or FilterOperator.IsNotEmpty)
		{
			// For dates, "empty" also covers any value before 1970-01-02. That value is passed as
			// a parameter, so an empty-date test uses one parameter slot.
			var emptyCondition = column.Kind switch
			{
				// El MDB guarda los textos a longitud fija y vienen RELLENOS DE ESPACIOS: una celda sin nada
				// no es «= ''».
				// El puente no recorta el texto: sin RTRIM, un hueco de espacios no sería «vacío» y los
				// filtros lo saltarían.
				ColumnKind.Text => dialect switch
				{
					FenrinoSqlDialect.SqlServer => $"({name} IS NULL OR LTRIM(RTRIM({name})) = '')",
					FenrinoSqlDialect.MySql => $"({name} IS NULL OR TRIM({name}) = '')",
					_ => $"({name} IS NULL OR RTRIM({name}) = '')"
				},
				ColumnKind.Number => $"({name} IS NULL OR {name} = 0)",
				// Una fecha anterior al límite es un sentinela de «sin fecha».
				ColumnKind.Date => $"({name} IS NULL OR {name} < {P(EmptyDateLimit)})",
				_ => $"{name} IS NULL"
			};
			// Wrapping with NOT around the full parenthesised condition also counts NULL as
			// "empty", so a NOT empty test excludes the NULLs.
			return filter.Operator == FilterOperator.IsEmpty ? emptyCondition : "NOT " + emptyCondition;
		}

		if (filter.Operator is FilterOperator.InList or FilterOperator.NotInList)
			return InListCondition(dialect, filter, column, name, label, P);

		// Comparación contra OTRA columna de la misma tabla: «emitido antes de vencimiento» o «VINCULADO
		// distinto de INCLUIDO». El nombre se resuelve contra el esquema y no hay parámetro, así que el
		// texto del usuario nunca se concatena en el SQL.
		if (filter.Operator is FilterOperator.ColumnEquals or FilterOperator.ColumnNotEquals or FilterOperator.ColumnGreaterThan
		    or FilterOperator.ColumnLessThan)
		{
			// Here Value holds a column name, not data, and that column is looked up in the same
			// table under the same alias.
			var other = filter.Value.Trim();
			if (other.Length == 0)
				throw new QueryValidationException($"«{label}»: escribe el nombre de la otra columna de {table.Name} con la que se compara.");

			var right = table.Find(other)
				?? throw new QueryValidationException($"«{label}»: la columna «{other}» no existe en {table.Name}.");
			if (right.Kind != column.Kind)
				throw new QueryValidationException($"«{label}» y «{right.Name}» son de tipos distintos: no se pueden comparar.");
			if (column.Kind == ColumnKind.Boolean && filter.Operator is FilterOperator.ColumnGreaterThan or FilterOperator.ColumnLessThan)
				throw new QueryValidationException($"«{label}» es sí/no: solo se compara con «igual» o «distinto».");

			var rightName = filter.Alias + "." + QuoteName(dialect, right.Name);
			// El relleno de los CHAR del MDB: se recortan ambos lados donde el dialecto lo exige.
			var trim = column.Kind == ColumnKind.Text && TrimsTrailingSpaces(dialect);
			var left = trim ? "RTRIM(" + name + ")" : name;
			var rightOperand = trim ? "RTRIM(" + rightName + ")" : rightName;
			var symbol = filter.Operator switch
			{
				FilterOperator.ColumnEquals => "=",
				FilterOperator.ColumnNotEquals => "<>",
				FilterOperator.ColumnGreaterThan => ">",
				_ => "<"
			};
			return $"{left} {symbol} {rightOperand}";
		}

		if (filter.Operator is FilterOperator.LengthEquals or FilterOperator.LengthLessThan or FilterOperator.LengthGreaterThan)
		{
			// Cantidad de caracteres de un texto («DNI tiene 11»). Sin el argumento (o con uno que no sea un
			// número entero) «LEN(columna)» casa con todo o con nada.
			if (column.Kind != ColumnKind.Text)
				throw new QueryValidationException($"«{label}» no es texto: el largo solo se compara en columnas de texto.");
			// NumberStyles.None allows digits only, so signs, decimals and spaces inside the
			// number are rejected. Values above 8000 are refused.
			if (!int.TryParse(filter.Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var characters) || characters > 8000)
				throw new QueryValidationException($"«{label}»: escribe la cantidad de caracteres como número entero (ej. 11).");

			// El largo es el de lo escrito, no el de la celda:
			// el MDB rellena los CHAR y «LEN» contaría los espacios de más.
			var length = dialect switch
			{
				FenrinoSqlDialect.SqlServer => "LEN(" + name + ")",
				FenrinoSqlDialect.MySql => "CHAR_LENGTH(RTRIM(" + name + "))",
				_ => "LEN(RTRIM(" + name + "))"
			};
			var comparisonSymbol = filter.Operator switch
			{
				FilterOperator.LengthEquals => "=",
				FilterOperator.LengthLessThan => "<",
				_ => ">"
			};
			return $"{length} {comparisonSymbol} {P(characters)}";
		}

		switch (column.Kind)
		{
			case ColumnKind.Number:
			{
				// «contiene» / «empieza con» sobre un dato que no es texto no casa con NADA y la consulta sale vacía
				// sin aviso.
				if (filter.Operator is FilterOperator.Contains or FilterOperator.StartsWith or FilterOperator.NotContains)
					throw new QueryValidationException($"«{label}» es numérica: usa igual, mayor, menor o entre.");
				var number = ParseNumber(filter.Value, label);
				if (filter.Operator == FilterOperator.Between)
					return $"({name} >= {P(number)} AND {name} <= {P(ParseNumber(filter.Value2, label))})";
				return $"{name} {ComparisonSymbol(filter.Operator)} {P(number)}";
			}
			case ColumnKind.Date:
			{
				// Mismo motivo que en las cifras: «contiene» sobre una fecha no casa con nada.
				if (filter.Operator is FilterOperator.Contains or FilterOperator.StartsWith or FilterOperator.NotContains)
					throw new QueryValidationException($"«{label}» es una fecha: usa igual, antes, después o entre.");
				// Una fecha se guarda con hora: «= 31/01/2026» pide el día entero,
				// y «<= 31/01/2026» es la única manera de no perderse las 23:59 del 31.
				var date = ParseDate(filter.Value, label);
				// Each date is widened to a whole day. For example, "= 31/01/2026" becomes >=
				// 31/01 and < 01/02, and "> 31/01" becomes >= 01/02.
				var next = date.AddDays(1);
				return filter.Operator switch
				{
					FilterOperator.Equals => $"({name} >= {P(date)} AND {name} < {P(next)})",
					FilterOperator.NotEquals => $"({name} < {P(date)} OR {name} >= {P(next)})",
					FilterOperator.GreaterThan => name + " >= " + P(next),
					FilterOperator.GreaterOrEqual => name + " >= " + P(date),
					FilterOperator.LessThan => name + " < " + P(date),
					FilterOperator.LessOrEqual => name + " < " + P(next),
					FilterOperator.Between => $"({name} >= {P(date)} AND {name} < {P(ParseDate(filter.Value2, label).AddDays(1))})",
					_ => throw new QueryValidationException($"Operador no válido para «{label}».")
				};
			}
			case ColumnKind.Boolean:
			{
				// «mayor que» sobre un sí/no compara un -1/0 sin significado.
				if (filter.Operator is not (FilterOperator.Equals or FilterOperator.NotEquals))
					throw new QueryValidationException($"«{label}» es sí/no: usa «igual a» o «distinto de».");
				return $"{name} {ComparisonSymbol(filter.Operator)} {P(ParseBoolean(filter.Value, label))}";
			}
			default:
			{
				var text = filter.Value.Trim();

				// El MDB rellena los textos a longitud fija: «igual a 30005» no casaba con un CHAR(20)
				// relleno de espacios.
				var compared = TrimsTrailingSpaces(dialect) ? "RTRIM(" + name + ")" : name;

				// Because of the "or" patterns, this reads as an empty text together with any of
				// the four listed operators. Equals with an empty text is still allowed.
				if (text.Length == 0 && filter.Operator is FilterOperator.Contains or FilterOperator.StartsWith
					    or FilterOperator.Between or FilterOperator.NotContains)
					throw new QueryValidationException($"«{label}»: escribe el texto a buscar (vacío coincidiría con todo).");
				if (filter.Operator == FilterOperator.Between && filter.Value2.Trim().Length == 0)
					throw new QueryValidationException($"«{label}»: escribe los dos extremos del rango.");

				// «NOT LIKE» deja fuera los nulos: sin el IS NULL, una celda vacía no saldría en
				// «no contiene X».
				if (filter.Operator == FilterOperator.NotContains)
					return $"({name} IS NULL OR {name} NOT LIKE {P("%" + EscapeLike(dialect, text) + "%")})";

				return filter.Operator switch
				{
					FilterOperator.Contains => $"{name} LIKE {P("%" + EscapeLike(dialect, text) + "%")}",
					FilterOperator.StartsWith => $"{name} LIKE {P(EscapeLike(dialect, text) + "%")}",
					FilterOperator.Between => $"({compared} >= {P(text)} AND {compared} <= {P(filter.Value2.Trim())})",
					_ => $"{compared} {ComparisonSymbol(filter.Operator)} {P(text)}"
				};
			}
		}
	}

	/// <summary>
	///     Corta una consulta que va a llevar más de <see cref="MaxParameters" /> valores, antes de mandarla
	///     a la base.
	/// </summary>
	private static void EnsureParameterLimit(IReadOnlyCollection<object?> parameters)
	{
		if (parameters.Count > MaxParameters)
			throw new QueryValidationException(
				$"Los filtros suman {parameters.Count:N0} valores y el máximo por consulta es {MaxParameters:N0}. Acorta las listas «está en la lista».");
	}

	/// <summary>Condición «está en la lista»: positiva o, invertida, «NOT IN».</summary>
	private static string InListCondition(FenrinoSqlDialect dialect, QueryFilter filter, SchemaColumn column, string name,
		string label, Func<object?, string> parameter)
	{
		var values = QueryFilter.SplitList(filter.Value);
		if (values.Count == 0) throw new QueryValidationException($"«{label}»: la lista está vacía. Escribe los valores separados por «;» o uno por línea.");
		// The list is capped at 1000 values per filter. The 2000-parameter total is checked later,
		// over all filters combined.
		if (values.Count > 1000) throw new QueryValidationException($"«{label}»: la lista tiene {values.Count:N0} valores; el máximo es {1000:N0}. Divide la lista o usa «cruzar con archivo».");

		var negate = filter.Operator == FilterOperator.NotInList;
		return column.Kind switch
		{
			ColumnKind.Text =>
				Compared(TrimsTrailingSpaces(dialect) ? "RTRIM(" + name + ")" : name, string.Join(", ", values.Select(v => parameter(v)))),
			ColumnKind.Number =>
				Compared(name, string.Join(", ", values.Select(v => parameter(ParseNumber(v, label))))),
			_ => throw new QueryValidationException($"«{label}»: «está en la lista» solo se usa con textos y números.")
		};

		// «NOT IN» deja fuera los nulos: se añaden aparte para que una celda vacía cuente como
		// «no está en la lista».
		string Compared(string compared, string list) => negate
			? $"({name} IS NULL OR {compared} NOT IN ({list}))"
			: $"{compared} IN ({list})";
	}

	private static decimal ParseNumber(string text, string label) =>
		SalesValueParser.Amount(text, out var doubtful) is { } number && !doubtful
			? number
			: throw new QueryValidationException($"«{label}»: escribe un número (ej. 1500.50).");

	private static DateTime ParseDate(string text, string label) =>
		SalesValueParser.Date(text) ?? throw new QueryValidationException($"«{label}»: escribe una fecha dd/mm/aaaa.");

	/// <summary>Sí/no escrito a mano, normalizado con <see cref="SalesColumnAutoMapper.NormalizeHeader" />.</summary>
	private static bool ParseBoolean(string text, string label) =>
		SalesColumnAutoMapper.NormalizeHeader(text) switch
		{
			"SI" or "TRUE" or "VERDADERO" or "1" or "S" => true,
			"NO" or "FALSE" or "FALSO" or "0" or "N" => false,
			_ => throw new QueryValidationException($"«{label}»: escribe sí o no.")
		};

	/// <summary>Escapa el texto para «LIKE» (fuera de MySQL los comodines se escapan como «[%]», «[_]» y «[[]»).</summary>
	public static string EscapeLike(FenrinoSqlDialect dialect, string value) => dialect == FenrinoSqlDialect.MySql
		? value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") // MySQL escapa con «\» por defecto
		: value.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
	private static string ComparisonSymbol(FilterOperator op) => op switch
	{
		FilterOperator.Equals => "=",
		// En el MDB «!=» NO parsea.
		FilterOperator.NotEquals => "<>",
		FilterOperator.GreaterThan => ">",
		FilterOperator.GreaterOrEqual => ">=",
		FilterOperator.LessThan => "<",
		FilterOperator.LessOrEqual => "<=",
		_ => "="
	};

	#endregion


	#region Render para el visor

	/// <summary>
	///     SQL que se muestra: sustituye los marcadores por su valor escrito como literal. En Access los «?»
	///     van en orden de aparición; en el puente y en MySQL cada «@pN» por el valor de su número.
	/// </summary>
	internal static string ToDisplaySql(FenrinoSqlDialect dialect, string sql, IReadOnlyList<object?> parameters)
	{
		if (dialect == FenrinoSqlDialect.Access)
		{
			var result = new System.Text.StringBuilder();
			var index = 0;
			foreach (var e in sql)
			{
				// The "?" marks are matched purely by position, and this pass does not look inside
				// quoted text. In the generated SQL every value is a parameter, so the only "?"
				// characters are the markers themselves.
				if (e == '?' && index < parameters.Count)
					result.Append(Literal(dialect, parameters[index++]));
				else
					result.Append(e);
			}

			return result.ToString();
		}

		// Each "@pN" is replaced by looking up its own index. A marker whose number is out of
		// range is left untouched rather than failing, so the display routine never throws.
		return Regex.Replace(sql, @"@p(\d+)", m =>
			int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index < parameters.Count
				? Literal(dialect, parameters[index])
				: m.Value);
	}

	private static string Literal(FenrinoSqlDialect dialect, object? value) => value switch
	{
		null => "NULL",
		string text => "'" + text.Replace("'", "''") + "'",
		DateTime date => DateLiteral(dialect, date),
		decimal number => number.ToString(CultureInfo.InvariantCulture),
		bool flag => BooleanLiteral(dialect, flag),
		_ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
	};

	/// <summary>
	/// Access date literals use #...#, while the other dialects use a quoted ISO date. Only the day
	/// is shown, and any time part is dropped.
	/// </summary>
	private static string DateLiteral(FenrinoSqlDialect dialect, DateTime date) => dialect == FenrinoSqlDialect.Access
		? "#" + date.ToString("yyyy-MM-dd") + "#"
		: "'" + date.ToString("yyyy-MM-dd") + "'";
	private static string BooleanLiteral(FenrinoSqlDialect dialect, bool value) => dialect == FenrinoSqlDialect.Access
		? (value ? "True" : "False")
		: (value ? "1" : "0");

	#endregion

} // class FenrinoSqlBuilder
