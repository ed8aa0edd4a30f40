using System.Data.Common;
using System.Globalization;
using MySqlConnector;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.Updates;
using Xunit;

namespace Solvedex.Tests;

[Collection(MariaDbCollection.Name)]
public class UpdateBuilderTests(MariaDbServer server)
{
    /// <summary>
    /// A static counter, so ordinals keep growing across every schema built in the run, in
    /// declaration order.
    /// </summary>
    private static int _ordinal;

    /// <summary>
    /// Non-integer numbers get scale 2. Text without a length counts as memo, as NOTA does below.
    /// </summary>
    private static SchemaColumn C(string name, ColumnKind kind, int? length = null, bool integer = false)
        => new() { Name = name, Kind = kind, Length = length, IsInteger = integer, Scale = kind == ColumnKind.Number && !integer ? 2 : null, Ordinal = _ordinal++ };

    /// <summary>
    /// MDH_VAR exists to be refused, and MTV and NOTA exist to test blocked and memo columns.
    /// </summary>
    private static FenrinoSchema Schema(FenrinoSqlDialect dialect) => new()
    {
        Dialect = dialect,
        Tables =
        {
            ["MDH_VOU"] = new() { Name = "MDH_VOU", Columns = [C("MESV", ColumnKind.Text, 2), C("T", ColumnKind.Text, 2), C("MTV", ColumnKind.Text, 6),
                C("CUENTA", ColumnKind.Text, 10), C("DEBE", ColumnKind.Number), C("GLOSA", ColumnKind.Text, 30), C("FECHAD", ColumnKind.Date),
                C("NOTA", ColumnKind.Text), C("ORDEN", ColumnKind.Number, integer: true)] },
            ["MDH_VAR"] = new() { Name = "MDH_VAR", Columns = [C("VALOR", ColumnKind.Text, 10)] },
        },
    };

    /// <summary>
    /// Every definition starts with a filter, because an update without one is refused.
    /// </summary>
    private static UpdateDefinition Definition(params UpdateAssignment[] assignments) => new()
    {
        Table = "MDH_VOU",
        Assignments = [.. assignments],
        Filters = [new() { Column = "CUENTA", Operator = FilterOperator.Equals, Value = "6011" }],
    };

    private static UpdateAssignment Set(string column, string? value, UpdateMode mode = UpdateMode.SetLiteral)
        => new() { Column = column, Value = value, Mode = mode };

    private static DbCommand Command(FenrinoConnection connection, string sql, IEnumerable<object?> parameters)
        => connection.CreateCommand(sql, parameters.ToArray()!);

    /// <summary>
    /// Ordered by MTV and formatted with the invariant culture, so dumps compare as strings.
    /// </summary>
    private static List<string> Dump(FenrinoConnection connection)
    {
        using var reader = Command(connection, "SELECT MESV, MTV, CUENTA, DEBE, GLOSA, FECHAD FROM MDH_VOU ORDER BY MTV", []).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
        return rows;
    }

    [Fact]
    public void An_update_runs_on_MariaDB_with_its_snapshot_and_the_undo_restores_every_row()
    {
        using (var setup = new MySqlConnection(server.ConnectionString("mysql")))
        {
            setup.Open();
            // Of these rows, CUENTA 6011 with MESV 03 selects only 000001 and 000002. 000003 fails
            // the account and 000004 fails the month.
            new MySqlCommand(
                "DROP DATABASE IF EXISTS utest; CREATE DATABASE utest; USE utest;" +
                "CREATE TABLE MDH_VOU (MESV CHAR(2), T CHAR(2), MTV CHAR(6), CUENTA CHAR(10), DEBE DECIMAL(12,2), GLOSA CHAR(30), FECHAD DATETIME, NOTA TEXT, ORDEN INT) ENGINE=InnoDB;" +
                "INSERT INTO MDH_VOU VALUES ('03','21','000001','6011',100,'PAGO A','2026-03-10',NULL,1),('03','21','000002','6011',50,'PAGO B','2026-03-11','x',2)," +
                "('03','21','000003','4011',18,'PAGO C','2026-03-10',NULL,3),('04','21','000004','6011',70,'PAGO D','2026-04-10',NULL,4);", setup).ExecuteNonQuery();
        }

        // The lower-case "glosa" checks that columns match regardless of case. SetEmpty on a date
        // ends as 1970-01-01 in the dump.
        var definition = Definition(Set("glosa", "CORREGIDO"), Set("FECHAD", null, UpdateMode.SetEmpty));
        definition.Filters.Add(new() { Column = "MESV", Operator = FilterOperator.Equals, Value = "03" });
        var built = FenrinoUpdateBuilder.Build(definition, Schema(FenrinoSqlDialect.MySql));

        using var connection = new FenrinoConnection(new MySqlConnection(server.ConnectionString("utest")), FenrinoSqlDialect.MySql);
        connection.Connection.Open();
        var original = Dump(connection);
        Assert.Equal(2L, Convert.ToInt64(Command(connection, built.CountSql, built.WhereParameters).ExecuteScalar()));

        // Foto previa, como la toma el servicio: todas las columnas antes y el valor nuevo de las cambiadas.
        var record = new UpdateAuditRecord { Table = built.Table, Dialect = FenrinoSqlDialect.MySql };
        using (var reader = Command(connection, built.SnapshotSql, built.WhereParameters).ExecuteReader())
        {
            // Index i serves both the reader and SnapshotColumns, so the snapshot SELECT must list
            // columns in SnapshotColumns order.
            for (var i = 0; i < reader.FieldCount; i++)
            {
                record.Columns.Add(built.SnapshotColumns[i].Name);
                record.ColumnTypes.Add(reader.GetFieldType(i).FullName!);
                record.ColumnLengths.Add(built.SnapshotColumns[i].Length);
            }
            record.ChangedColumns = built.NewValues.Select(v => record.Columns.FindIndex(c => c == v.Column)).ToList();
            var values = new object?[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                var before = values.Select(SnapshotValueCodec.Encode).ToList();
                var after = new List<string?>(before);
                // ComputeAfter reads the row's old values by column name. The result is converted
                // to the column's type before encoding, so After compares like Before.
                foreach (var (index, value) in record.ChangedColumns.Zip(built.NewValues))
                    after[index] = SnapshotValueCodec.Encode(SnapshotValueCodec.ConvertTo(value.ComputeAfter(n => values[record.Columns.IndexOf(n)]), record.ColumnTypes[index]));
                record.Rows.Add(new SnapshotRow { Before = before, After = after });
            }
        }

        Assert.Equal(2, Command(connection, built.UpdateSql, built.UpdateParameters).ExecuteNonQuery());
        var updated = Dump(connection);
        Assert.Equal(["03|000001|6011|100.00|CORREGIDO|01/01/1970 00:00:00", "03|000002|6011|50.00|CORREGIDO|01/01/1970 00:00:00"], updated.Take(2));
        Assert.Equal(original.Skip(2), updated.Skip(2));

        // Each statement is counted before it runs. A count other than ExpectedRows would mean the
        // rows changed since the snapshot.
        var plan = FenrinoUndoBuilder.Build(record);
        Assert.Equal(0, plan.AmbiguousRows);
        foreach (var statement in plan.Statements)
        {
            Assert.Equal(statement.ExpectedRows, Convert.ToInt64(Command(connection, statement.CountSql, statement.CountParameters).ExecuteScalar()));
            Assert.Equal(statement.ExpectedRows, Command(connection, statement.UpdateSql, statement.UpdateParameters).ExecuteNonQuery());
        }

        Assert.Equal(original, Dump(connection));
    }

    /// <summary>
    /// MySQL and Access trim the CHAR filter column, and SQL Server does not, because its = already
    /// ignores trailing spaces. The value is padded to GLOSA's 30 characters. Access binds "?" by
    /// position, so the new value must come before the filters.
    /// </summary>
    [Theory]
    [InlineData(FenrinoSqlDialect.MySql, "UPDATE `MDH_VOU` AS t0 SET t0.`GLOSA` = @p0\nWHERE (RTRIM(t0.`CUENTA`) = @p1)",
        "UPDATE `MDH_VOU` AS t0 SET t0.`GLOSA` = '{X}'\nWHERE (RTRIM(t0.`CUENTA`) = '6011')")]
    [InlineData(FenrinoSqlDialect.SqlServer, "UPDATE t0 SET t0.[GLOSA] = @p0\nFROM [MDH_VOU] AS t0\nWHERE (t0.[CUENTA] = @p1)",
        "UPDATE t0 SET t0.[GLOSA] = '{X}'\nFROM [MDH_VOU] AS t0\nWHERE (t0.[CUENTA] = '6011')")]
    [InlineData(FenrinoSqlDialect.Access, "UPDATE [MDH_VOU] AS t0 SET t0.[GLOSA] = ?\nWHERE (RTRIM(t0.[CUENTA]) = ?)",
        "UPDATE [MDH_VOU] AS t0 SET t0.[GLOSA] = '{X}'\nWHERE (RTRIM(t0.[CUENTA]) = '6011')")]
    public void The_UPDATE_of_each_dialect_binds_the_new_value_before_the_filters_and_shows_both(FenrinoSqlDialect dialect, string sql, string display)
    {
        var built = FenrinoUpdateBuilder.Build(Definition(Set("GLOSA", "X")), Schema(dialect));

        Assert.Equal(sql, built.UpdateSql);
        Assert.Equal(display.Replace("{X}", "X".PadRight(30)), built.DisplaySql);
        Assert.Equal(["X".PadRight(30), "6011"], built.UpdateParameters);
        Assert.Equal(["6011"], built.WhereParameters);
        Assert.Equal("GLOSA = «X» en ", built.Description[..15]);
    }

    [Fact]
    public void Removing_a_digit_is_previewed_as_a_comment_and_run_per_group_with_the_old_value_required()
    {
        // With RemoveDigitAt, each new value depends on the old one, so a single UPDATE can only
        // be shown with a comment. Each group runs with its old value in the WHERE clause.
        var definition = Definition(Set("DEBE", "1", UpdateMode.RemoveDigitAt));
        var built = FenrinoUpdateBuilder.Build(definition, Schema(FenrinoSqlDialect.MySql));

        var (sql, parameters) = FenrinoUpdateBuilder.BuildGroupUpdate(built, new Dictionary<string, object?> { ["DEBE"] = -4732.51m });

        Assert.True(built.NeedsGroupedExecution);
        Assert.Equal("UPDATE `MDH_VOU` AS t0 SET t0.`DEBE` = /* DEBE sin el carácter 1 */ t0.`DEBE`\nWHERE (RTRIM(t0.`CUENTA`) = @p0)", built.UpdateSql);
        Assert.Equal("UPDATE `MDH_VOU` AS t0 SET t0.`DEBE` = @p0\nWHERE (RTRIM(t0.`CUENTA`) = @p1) AND t0.`DEBE` = @p2", sql);
        // The new value comes first, then the filter, then the old value. Removing position 1 of
        // -4732.51 drops the sign.
        Assert.Equal([4732.51m, "6011", -4732.51m], parameters);
    }

    /// <summary>
    /// Positions count from 1 over the number written with the column's 2 decimals. In "5.25"
    /// position 1 leaves ".25" (0.25), position 2 is the point, and position 5 does not exist.
    /// </summary>
    [Theory]
    [InlineData("-4732.51", 1, "4732.51")]
    [InlineData("5.25", 1, "0.25")]
    [InlineData("1.234", 1, "más de 2 decimales")]
    [InlineData("5.25", 2, "es el punto decimal")]
    [InlineData("5.25", 5, "no existe la posición 5")]
    public void A_digit_is_removed_by_its_position_in_the_stored_number(string stored, int position, string expected)
    {
        var value = decimal.Parse(stored, CultureInfo.InvariantCulture);

        var actual = 0m;
        var error = Record.Exception(() => actual = UpdateNewValue.RemoveDigit(value, position, 2, "DEBE"));

        // An expected value starting with a letter is part of an error message, and anything else
        // is the resulting number.
        if (char.IsLetter(expected[0])) Assert.Contains(expected, Assert.IsType<QueryValidationException>(error).Message);
        else Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), actual);
    }

    /// <summary>
    /// Each case breaks one rule. NOTA has no length (memo), text into a date mixes types, GLOSA
    /// (30) into CUENTA (10) may not fit, "1,50" uses a comma, and 31 characters exceed 30.
    /// </summary>
    [Theory]
    [InlineData("MDH_VAR", "VALOR", "1", UpdateMode.SetLiteral, "no se puede actualizar desde Solvedex")]
    [InlineData("MDH_VOU", "MTV", "1", UpdateMode.SetLiteral, "«MTV» está bloqueada")]
    [InlineData("MDH_VOU", "NOTA", "1", UpdateMode.SetLiteral, "es un texto largo (memo)")]
    [InlineData("MDH_VOU", "FECHAD", "GLOSA", UpdateMode.CopyFromColumn, "son de tipos distintos")]
    [InlineData("MDH_VOU", "CUENTA", "GLOSA", UpdateMode.CopyFromColumn, "puede ser más largo")]
    [InlineData("MDH_VOU", "GLOSA", "2", UpdateMode.RemoveDigitAt, "no es numérica")]
    [InlineData("MDH_VOU", "ORDEN", "1.5", UpdateMode.SetLiteral, "es entera")]
    [InlineData("MDH_VOU", "DEBE", "1.005", UpdateMode.SetLiteral, "admite hasta 2 decimales")]
    [InlineData("MDH_VOU", "DEBE", "1,50", UpdateMode.SetLiteral, "escribe un número con punto decimal")]
    [InlineData("MDH_VOU", "GLOSA", "1234567890123456789012345678901", UpdateMode.SetLiteral, "admite hasta 30 caracteres")]
    [InlineData("MDH_VOU", "GLOSA", "", UpdateMode.SetLiteral, "escribe el valor nuevo")]
    public void Updates_that_could_not_be_undone_safely_or_break_FENRINO_are_refused(string table, string column, string value, UpdateMode mode, string message)
    {
        var definition = Definition(Set(column, value, mode));
        definition.Table = table;

        var error = Assert.Throws<QueryValidationException>(() => FenrinoUpdateBuilder.Build(definition, Schema(FenrinoSqlDialect.MySql)));

        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData("sin filtro", "nunca se aplica a toda la tabla")]
    [InlineData("otra tabla", "Los filtros deben ser sobre la tabla que se actualiza.")]
    [InlineData("repetida", "está dos veces")]
    public void An_update_needs_filters_on_its_own_table_and_one_change_per_column(string kase, string message)
    {
        var definition = Definition(Set("GLOSA", "X"));
        if (kase == "sin filtro") definition.Filters.Clear();
        // Alias t1 puts the filter on a table other than the one updated (t0).
        if (kase == "otra tabla") definition.Filters[0].Alias = "t1";
        if (kase == "repetida") definition.Assignments.Add(Set("glosa", "Y"));

        Assert.Contains(message, Assert.Throws<QueryValidationException>(() => FenrinoUpdateBuilder.Build(definition, Schema(FenrinoSqlDialect.Access))).Message);
    }

    /// <summary>
    /// MONTO (index 2) is the changed column. ID and NOMBRE locate the row, and NOTA has no length,
    /// so it is memo and stays out of the WHERE clause.
    /// </summary>
    private static UpdateAuditRecord UndoRecord(params (string?[] Before, string?[] After)[] rows) => new()
    {
        Table = "TMP",
        Dialect = FenrinoSqlDialect.SqlServer,
        Columns = ["ID", "NOMBRE", "MONTO", "NOTA"],
        ColumnTypes = ["System.Int32", "System.String", "System.Decimal", "System.String"],
        ColumnLengths = [null, 20, null, null],
        ChangedColumns = [2],
        Rows = rows.Select(r => new SnapshotRow { Before = [.. r.Before], After = [.. r.After] }).ToList(),
    };

    [Fact]
    public void Undo_finds_each_row_by_its_new_values_and_skips_groups_it_cannot_restore_in_one_statement()
    {
        // Rows 3 and 4 look the same after the change (3, C, 0) but had 5 and 6 before, so one
        // statement cannot restore both, and both are skipped.
        var record = UndoRecord(
            (["1", "A  ", "10.5", "n"], ["1", "A  ", "0", "n"]),
            (["2", null, "20", null], ["2", null, "0", null]),
            (["3", "C", "5", null], ["3", "C", "0", null]),
            (["3", "C", "6", null], ["3", "C", "0", null]));

        var plan = FenrinoUndoBuilder.Build(record);

        Assert.Equal(2, plan.AmbiguousRows);
        Assert.Equal(2, plan.Statements.Count);
        var first = plan.Statements[0];
        // MONTO is matched by its new value within a tolerance. NOMBRE is trimmed, so "A  " is
        // bound as "A". A null NOMBRE becomes IS NULL.
        Assert.Equal("UPDATE [TMP] SET [MONTO] = @p0 WHERE ABS([MONTO] - @p1) < 0.000001 AND [ID] = @p2 AND RTRIM([NOMBRE]) = @p3", first.UpdateSql);
        Assert.Equal([10.5m, 0m, 1, "A"], first.UpdateParameters);
        Assert.Equal("SELECT COUNT(*) FROM [TMP] WHERE ABS([MONTO] - @p0) < 0.000001 AND [ID] = @p1 AND RTRIM([NOMBRE]) = @p2", first.CountSql);
        Assert.EndsWith("AND [ID] = @p2 AND [NOMBRE] IS NULL", plan.Statements[1].UpdateSql);
    }

    [Theory]
    [InlineData("dañada", "incompleta o dañada")]
    [InlineData("memo", "no se puede comparar")]
    [InlineData("bloqueada", "bloqueada")]
    public void Undo_refuses_a_damaged_log_an_uncomparable_change_and_a_blocked_column(string kase, string message)
    {
        var record = UndoRecord((["1", "A", "1", null], ["1", "A", "0", null]));
        // After is one value shorter than Columns.
        if (kase == "dañada") record.Rows[0].After.RemoveAt(3);
        if (kase == "memo") record.ChangedColumns = [3];
        // MTV on MDH_VOU is blocked for undo as well as for update.
        if (kase == "bloqueada") (record.Table, record.Columns[0]) = ("MDH_VOU", "MTV");
        if (kase == "bloqueada") record.ChangedColumns = [0];

        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => FenrinoUndoBuilder.Build(record)).Message);
    }
}
