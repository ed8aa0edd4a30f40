/*
 * Builds, without running it, the SQL that reverses a logged update. Build validates the record
 * and picks identifying columns through MatchColumns. It then groups the logged rows by those
 * columns' after-values and emits one UPDATE per group that restores the before-values, plus a
 * COUNT(*) over the same WHERE. SQL text and parameter lists grow together, because each marker is
 * numbered by its parameter's position.
 */
using System.Text;

using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// One reversal step: the UPDATE with its parameters, a COUNT(*) over the same WHERE with its own
/// list, and ExpectedRows, the number of logged rows in the group.
/// </summary>
public sealed class UndoStatement
{
	public required string UpdateSql { get; init; }

	public required IReadOnlyList<object> UpdateParameters { get; init; }

	public required string CountSql { get; init; }

	public required IReadOnlyList<object> CountParameters { get; init; }

	public required int ExpectedRows { get; init; }
}

public sealed class UndoPlan
{
	public required IReadOnlyList<UndoStatement> Statements { get; init; }

	/// <summary>
	/// Rows left without a statement because rows sharing a key had different before-values.
	/// </summary>
	public required int AmbiguousRows { get; init; }
}

/// <summary>
/// Construye el UPDATE que devuelve una escritura de Fenrino a su estado anterior.
/// No ejecuta nada: el operador ve y aprueba el plan antes de dispararlo.
/// </summary>
/// <remarks>
/// Las filas se reconocen con las columnas ya marcadas por Fenrino como claves lógicas; si
/// no hay ninguna, con cualquier columna que tampoco sea parte del cambio. Una bitácora
/// incompleta, una tabla bloqueada o una columna bloqueada se rechazan.
/// </remarks>
public static class FenrinoUndoBuilder
{
	/// <summary>
	/// Floating-point columns match when the stored value differs from the logged one by less than
	/// this: for 1.1000000001 against 1.1 the difference is 1e-10, so the row matches.
	/// </summary>
	private const string Tolerance = "0.000001";
	/// <summary>
	/// Caps the fallback match list in MatchColumns; changed columns come first in it, ahead of the
	/// other candidates.
	/// </summary>
	private const int MaxConditions = 40;

	public static UndoPlan Build(UpdateAuditRecord record)
	{
		// Runs first so every column index used below is in range and blocked tables and columns
		// are refused before any SQL is built.
		Validate(record);
		FenrinoSqlDialect dialect = record.Dialect;
		IReadOnlyList<int> match = MatchColumns(record);

		List<UndoStatement> statements = [];
		int ambiguous = 0;
		string tableSql = FenrinoSqlBuilder.QuoteName(dialect, record.Table);

		// Rows whose match columns hold equal normalized after-values fall under one WHERE, so
		// they must share one statement.
		foreach (IGrouping<string, SnapshotRow> group in record.Rows.GroupBy(
			r => string.Join("\u001F", match.Select(i => NormalizeKey(
				r.After[i], record.ColumnTypes[i]))), StringComparer.Ordinal))
		{
			List<SnapshotRow> sameKey = group.ToList();
			SnapshotRow first = sameKey[0];
			// One UPDATE sets one set of values: two rows now both 10 that were 8 and 9 cannot
			// both be restored, so the whole group (2 rows) is counted as ambiguous and skipped.
			if (!sameKey.All(r => record.ChangedColumns.All(i => r.Before[i] == first.Before[i])))
			{
				ambiguous += sameKey.Count;
				continue;
			}

			List<object> setParameters = [];
			List<string> assignments = [];
			foreach (int column in record.ChangedColumns)
			{
				setParameters.Add(SnapshotValueCodec.Decode(first.Before[column],
					record.ColumnTypes[column])!);
				assignments.Add(FenrinoSqlBuilder.QuoteName(dialect, record.Columns[column])
					+ " = " + Marker(dialect, setParameters.Count - 1));
			}

			List<object> countParameters = [];
			// The update's WHERE parameters are appended after the SET values, so their indexes
			// continue from there: two SET values make the first WHERE marker @p2, while the
			// count's WHERE starts at @p0.
			string countWhere = Where(dialect, record, match, first, countParameters);
			List<object> updateParameters = [.. setParameters];
			string updateWhere = Where(dialect, record, match, first, updateParameters);

			statements.Add(new UndoStatement
			{
				UpdateSql = $"UPDATE {tableSql} SET {string.Join(", ", assignments)} WHERE {updateWhere}",
				UpdateParameters = updateParameters,
				CountSql = $"SELECT COUNT(*) FROM {tableSql} WHERE {countWhere}",
				CountParameters = countParameters,
				ExpectedRows = sameKey.Count,
			});
		}

		return new UndoPlan
		{
			Statements = statements,
			AmbiguousRows = ambiguous,
		};
	}

	/// <summary>
	/// Rejects lists of mismatched sizes, an empty, out-of-range or duplicated changed-column list,
	/// and rows of the wrong width; then rejects tables and changed columns blocked by policy.
	/// </summary>
	private static void Validate(UpdateAuditRecord record)
	{
		int columnCount = record.Columns.Count;
		if (string.IsNullOrWhiteSpace(record.Table) || columnCount == 0
			|| record.ColumnTypes.Count != columnCount
			|| record.ColumnLengths.Count != columnCount
			|| record.ChangedColumns.Count == 0
			|| record.ChangedColumns.Any(i => i < 0 || i >= columnCount)
			|| record.ChangedColumns.Distinct().Count() != record.ChangedColumns.Count
			|| record.Rows.Any(r => r.Before.Count != columnCount || r.After.Count != columnCount))
		{
			throw new InvalidOperationException(
				"La bitácora de esta actualización está incompleta o dañada: "
				+ "no se puede deshacer.");
		}

		if (FenrinoUpdatePolicy.TableBlockReason(record.Table) is not null)
		{
			throw new InvalidOperationException(
				"La bitácora apunta a una tabla que no se puede modificar desde Solvedex.");
		}

		foreach (int column in record.ChangedColumns)
		{
			if (FenrinoUpdatePolicy.Classify(record.Table, record.Columns[column])
				== ColumnProtection.Blocked)
			{
				throw new InvalidOperationException(
					"La bitácora pide cambiar «" + record.Columns[column] + "», que está "
					+ "bloqueada.");
			}
		}
	}

	/// <summary>
	/// Claves lógicas declaradas por Fenrino, si todas están en la bitácora y se pueden
	/// cotejar; si no, las columnas cambiadas y las que tampoco se cambiaron. Las columnas
	/// de texto largo o binario no se pueden comparar: si una de las cambiadas lo es, la
	/// bitácora se rechaza.
	/// </summary>
	public static IReadOnlyList<int> MatchColumns(UpdateAuditRecord record)
	{
		if (record.ChangedColumns.Any(i => !SnapshotValueCodec.IsMatchable(
			record.ColumnTypes[i], record.ColumnLengths[i])))
		{
			throw new InvalidOperationException(
				"Una de las columnas cambiadas no se puede comparar (texto largo o dato "
				+ "binario): no se puede deshacer con seguridad. "
				+ "Usa la copia de seguridad.");
		}

		List<int> changed = record.ChangedColumns.ToList();

		// Key names are found case-insensitively; a missing name yields -1, which fails the check
		// below and sends the method to the fallback.
		List<int> keys = [.. FenrinoUpdatePolicy.KeyColumnsOf(record.Table)
			.Select(column => record.Columns.FindIndex(c =>
				string.Equals(c, column, StringComparison.OrdinalIgnoreCase)))];
		if (keys.Count > 0 && keys.All(i =>
		{
			return i >= 0 && SnapshotValueCodec.IsMatchable(record.ColumnTypes[i], record.ColumnLengths[i]);
		}))
		{
			// The changed columns follow the keys, so the WHERE also requires their after-values.
			return keys.Concat(changed).Distinct().ToList();
		}

		IEnumerable<int> candidates = Enumerable.Range(0, record.Columns.Count)
			.Where(i => SnapshotValueCodec.IsMatchable(
				record.ColumnTypes[i], record.ColumnLengths[i])
				&& !changed.Contains(i)
				&& FenrinoUpdatePolicy.Classify(record.Table, record.Columns[i])
					!= ColumnProtection.Blocked);
		List<int> match = [.. changed.Concat(candidates).Take(MaxConditions)];
		if (match.Count == 0)
		{
			throw new InvalidOperationException("Esta tabla no tiene columnas con las que "
				+ "reconocer las filas: no se puede deshacer.");
		}

		return match;
	}

	/// <summary>
	/// Null becomes "\0" so it differs from an empty string, and strings drop trailing spaces to
	/// agree with the RTRIM comparison in Where: "ab  " and "ab" share a group.
	/// </summary>
	private static string NormalizeKey(string? value, string typeName)
	{
		return value is null ? "\0" : typeName == "System.String" ? value.TrimEnd() : value;
	}

	/// <summary>
	/// Appends to parameters as it goes and numbers each marker by the list's new last index, so
	/// the list passed in must hold exactly the parameters that precede this WHERE in the SQL. Null
	/// becomes IS NULL with no parameter, strings compare right-trimmed, floating types use the
	/// tolerance, and the rest use equality.
	/// </summary>
	private static string Where(
		FenrinoSqlDialect dialect,
		UpdateAuditRecord record,
		IReadOnlyList<int> match,
		SnapshotRow row,
		List<object> parameters)
	{
		StringBuilder where = new();
		foreach (int column in match)
		{
			if (where.Length > 0)
			{
				where.Append(" AND ");
			}

			string columnSql = FenrinoSqlBuilder.QuoteName(dialect, record.Columns[column]);
			string typeName = record.ColumnTypes[column];
			object? value = SnapshotValueCodec.Decode(row.After[column], typeName);
			if (value is null)
			{
				where.Append(columnSql).Append(" IS NULL");
			}
			else if (value is string text)
			{
				parameters.Add(text.TrimEnd());
				where.Append("RTRIM(").Append(columnSql).Append(") = ")
					.Append(Marker(dialect, parameters.Count - 1));
			}
			else
			{
				parameters.Add(value);
				string marker = Marker(dialect, parameters.Count - 1);
				if (SnapshotValueCodec.IsFloating(typeName))
				{
					where.Append("ABS(").Append(columnSql).Append(" - ").Append(marker)
						.Append(") < ").Append(Tolerance);
				}
				else
				{
					where.Append(columnSql).Append(" = ").Append(marker);
				}
			}
		}

		return where.ToString();
	}

	private static string Marker(FenrinoSqlDialect dialect, int index)
	{
		return dialect == FenrinoSqlDialect.MySql ? "?" : "@p" + index.ToString();
	}
}
