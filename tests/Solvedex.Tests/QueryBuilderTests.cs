/*
 * Tests the query builder, which turns a QueryDefinition into SQL text, parameters, headers and a
 * readable display form for the MySql, SqlServer and Access dialects, using a fixed three-table
 * schema built here. One test creates a database on the shared MariaDB server, runs the built SQL
 * and checks the rows that come back. The other builder tests check generated text: the full
 * statement per dialect, the WHERE condition for single filters, and the validation messages for
 * refused queries. Two tests cover neighbouring pieces: reading a CSV attachment, and comparing a
 * query result with an attached table.
 */
using System.Globalization;
using MySqlConnector;
using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Persistence.Utilities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// The collection attribute makes every test here share one MariaDbServer, which arrives through
/// the primary constructor; only the tests that touch a real database use it.
/// </summary>
[Collection(MariaDbCollection.Name)]
public class QueryBuilderTests(MariaDbServer server)
{
    /// <summary>
    /// Number columns get scale 2 and every other kind gets none; length is passed only for text
    /// columns in this file.
    /// </summary>
    private static SchemaColumn C(string name, ColumnKind kind, int? length = null)
        => new() { Name = name, Kind = kind, Length = length, Scale = kind == ColumnKind.Number ? 2 : null };

    /// <summary>
    /// Internal so other tests can build the same schema. Tables are keyed by upper-case name, yet
    /// the first test names its base table "vou" and still expects it to resolve.
    /// </summary>
    internal static FenrinoSchema Schema(FenrinoSqlDialect dialect) => new()
    {
        Dialect = dialect,
        Tables =
        {
            ["VOU"] = new() { Name = "VOU", Columns = [C("MESV", ColumnKind.Text, 2), C("CUENTA", ColumnKind.Text, 10), C("RUT", ColumnKind.Text, 11),
                C("DEBE", ColumnKind.Number), C("FECHA", ColumnKind.Date), C("FECHAV", ColumnKind.Date), C("GLOSA", ColumnKind.Text, 30), C("ANULADO", ColumnKind.Boolean)] },
            ["PLAN"] = new() { Name = "PLAN", Columns = [C("CUENTA", ColumnKind.Text, 10), C("NOMBRE", ColumnKind.Text, 40)] },
            ["PC"] = new() { Name = "PC", Columns = [C("RUT", ColumnKind.Text, 11), C("CUENTA", ColumnKind.Text, 10), C("NOMBRE", ColumnKind.Text, 60)] },
        },
    };

    /// <summary>
    /// Both sides of the join use the same column name, and the join starts from the base alias t0
    /// unless another alias is given.
    /// </summary>
    private static QueryJoin Join(string alias, string table, JoinKind kind, string column, string from = "t0")
        => new() { Alias = alias, Table = table, Kind = kind, FromAlias = from, FromColumn = column, ToColumn = column };

    private static QueryFilter F(string column, FilterOperator op, string value = "", string value2 = "")
        => new() { Column = column, Operator = op, Value = value, Value2 = value2 };

    /// <summary>
    /// Dates are written without a time and other values with the invariant culture, so a decimal
    /// parameter reads "1.5" on any machine.
    /// </summary>
    private static string Text(object? value) => value is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(value, CultureInfo.InvariantCulture)!;

    [Fact]
    public void A_grouped_query_with_a_join_date_and_LIKE_filters_runs_on_MariaDB()
    {
        // Connects to the server's "mysql" database so the test database can be dropped and
        // created from scratch on each run.
        var admin = server.ConnectionString("mysql");
        using (var setup = new MySqlConnection(admin))
        {
            setup.Open();
            // The rows are chosen to test the two filters. Every row on 10 March must match
            // whatever its time of day, and the 11 March row must not. "PAGO 50X" must fail
            // because the % in "50%" is literal. Traced: account 6011 gives 100 + 20 = 120,
            // account 4011 gives 18 (the 7 is dropped), and the 999 is dropped.
            new MySqlCommand(
                "DROP DATABASE IF EXISTS qtest; CREATE DATABASE qtest; USE qtest;" +
                "CREATE TABLE VOU (MESV CHAR(2), CUENTA CHAR(10), RUT CHAR(11), DEBE DECIMAL(12,2), FECHA DATETIME, FECHAV DATETIME, GLOSA CHAR(30), ANULADO BIT);" +
                "CREATE TABLE PLAN (CUENTA CHAR(10), NOMBRE CHAR(40));" +
                "INSERT INTO PLAN VALUES ('6011','COMPRAS'),('4011','IGV');" +
                "INSERT INTO VOU (CUENTA, DEBE, FECHA, GLOSA) VALUES ('6011',100,'2026-03-10 15:30','PAGO 50% A'),('6011',20,'2026-03-10 09:00','PAGO 50% B')," +
                "('4011',18,'2026-03-10 23:59','PAGO 50% C'),('4011',7,'2026-03-10','PAGO 50X'),('6011',999,'2026-03-11','PAGO 50% D');", setup).ExecuteNonQuery();
        }

        // Limit is 10 but Build is called with maxRows 5, and the SQL is expected to end in LIMIT
        // 5, so the smaller cap wins. The date filter is written day/month/year.
        var query = new QueryDefinition
        {
            BaseTable = "vou",
            Joins = [Join("t1", "PLAN", JoinKind.Left, "CUENTA")],
            Columns = [new() { Column = "CUENTA" }, new() { Alias = "t1", Column = "NOMBRE" }, new() { Column = "DEBE", Aggregate = AggregateFunction.Sum }],
            Filters = [F("FECHA", FilterOperator.Equals, "10/03/2026"), F("GLOSA", FilterOperator.Contains, "50%")],
            Sorts = [new() { Column = "DEBE", Descending = true }],
            Limit = 10,
        };

        var built = FenrinoSqlBuilder.Build(query, Schema(FenrinoSqlDialect.MySql), maxRows: 5);
        var rows = new List<string>();
        // The dialect is passed with the raw connection, and the inner connection is opened before
        // CreateCommand is used.
        using (var connection = new FenrinoConnection(new MySqlConnection(server.ConnectionString("qtest")), FenrinoSqlDialect.MySql))
        {
            connection.Connection.Open();
            using var reader = connection.CreateCommand(built.Sql, built.Parameters.ToArray()).ExecuteReader();
            while (reader.Read()) rows.Add($"{reader.GetString(0)}|{reader.GetString(1)}|{reader.GetDecimal(2).ToString(CultureInfo.InvariantCulture)}");
        }

        // Sums from the setup data, sorted by the descending total: 120.00 for 6011, then 18.00
        // for 4011.
        Assert.Equal(["6011|COMPRAS|120.00", "4011|IGV|18.00"], rows);
        // Plain columns keep their name as header; the summed column gets "Suma de" in front.
        Assert.Equal(["CUENTA", "NOMBRE", "Suma de DEBE"], built.Headers);
        // ORDER BY repeats the aggregate expression instead of the output alias, and GROUP BY
        // lists every non-aggregated column, including the joined one.
        Assert.EndsWith("\nGROUP BY t0.`CUENTA`, t1.`NOMBRE`\nORDER BY SUM(t0.`DEBE`) DESC\nLIMIT 5", built.Sql);
        // The display form inlines values. Inside the LIKE pattern the user's % is escaped with a
        // backslash and wrapped in % on both sides.
        Assert.Contains("t0.`GLOSA` LIKE '%50\\%%'", built.DisplaySql);
    }

    [Theory]
    [InlineData(FenrinoSqlDialect.MySql,
        "SELECT t0.`CUENTA` AS `c0`, t2.`NOMBRE` AS `c1`\nFROM `VOU` AS t0 INNER JOIN `PLAN` AS t1 ON RTRIM(t0.`CUENTA`) = RTRIM(t1.`CUENTA`) LEFT JOIN `PC` AS t2 ON RTRIM(t0.`RUT`) = RTRIM(t2.`RUT`)\nWHERE RTRIM(t0.`GLOSA`) = @p0\n  AND t0.`FECHA` >= @p1\nLIMIT 5",
        "RTRIM(t0.`GLOSA`) = 'O''Hara'\n  AND t0.`FECHA` >= '2026-03-10'\nLIMIT 5")]
    [InlineData(FenrinoSqlDialect.SqlServer,
        "SELECT TOP (5) t0.[CUENTA] AS [c0], t2.[NOMBRE] AS [c1]\nFROM [VOU] AS t0 INNER JOIN [PLAN] AS t1 ON t0.[CUENTA] = t1.[CUENTA] LEFT JOIN [PC] AS t2 ON t0.[RUT] = t2.[RUT]\nWHERE t0.[GLOSA] = @p0\n  AND t0.[FECHA] >= @p1",
        "t0.[GLOSA] = 'O''Hara'\n  AND t0.[FECHA] >= '2026-03-10'")]
    [InlineData(FenrinoSqlDialect.Access,
        "SELECT TOP 5 t0.[CUENTA] AS [c0], t2.[NOMBRE] AS [c1]\nFROM ([VOU] AS t0 INNER JOIN [PLAN] AS t1 ON RTRIM(t0.[CUENTA]) = RTRIM(t1.[CUENTA])) LEFT JOIN [PC] AS t2 ON RTRIM(t0.[RUT]) = RTRIM(t2.[RUT])\nWHERE RTRIM(t0.[GLOSA]) = ?\n  AND t0.[FECHA] >= ?",
        "RTRIM(t0.[GLOSA]) = 'O''Hara'\n  AND t0.[FECHA] >= #2026-03-10#")]
    public void Each_dialect_gets_its_quoting_row_cap_joins_padding_and_markers(FenrinoSqlDialect dialect, string sql, string displayTail)
    {
        // The limit of 5 is below maxRows 50, so 5 appears in every dialect's SQL.
        var query = new QueryDefinition
        {
            BaseTable = "VOU",
            Joins = [Join("t1", "PLAN", JoinKind.Inner, "CUENTA"), Join("t2", "PC", JoinKind.Left, "RUT")],
            Columns = [new() { Column = "CUENTA" }, new() { Alias = "t2", Column = "NOMBRE" }],
            Filters = [F("GLOSA", FilterOperator.Equals, "O'Hara"), F("FECHA", FilterOperator.GreaterThan, "09/03/2026")],
            Limit = 5,
        };

        var built = FenrinoSqlBuilder.Build(query, Schema(dialect), maxRows: 50);

        Assert.Equal(sql, built.Sql);
        // Only the tail of the display form is compared; it shows the apostrophe in O'Hara
        // doubled.
        Assert.EndsWith(displayTail, built.DisplaySql);
    }

    [Fact]
    public void Access_turns_a_left_join_that_feeds_an_inner_join_into_inner_and_puts_left_joins_last()
    {
        // t2 is an inner join that starts from t1, and t1 is a left join. In Access the expected
        // SQL turns t1 into an inner join and moves the left join t3 to the end.
        var query = new QueryDefinition
        {
            BaseTable = "VOU",
            Joins = [Join("t1", "PC", JoinKind.Left, "RUT"), Join("t3", "PLAN", JoinKind.Left, "CUENTA"), Join("t2", "PLAN", JoinKind.Inner, "CUENTA", from: "t1")],
            Columns = [new() { Alias = "t2", Column = "NOMBRE" }],
        };

        // Neither Limit nor maxRows is given, and the expected SQL has no TOP.
        var built = FenrinoSqlBuilder.Build(query, Schema(FenrinoSqlDialect.Access));

        Assert.Equal("SELECT t2.[NOMBRE] AS [c0]\nFROM (([VOU] AS t0 INNER JOIN [PC] AS t1 ON RTRIM(t0.[RUT]) = RTRIM(t1.[RUT])) " +
                     "INNER JOIN [PLAN] AS t2 ON RTRIM(t1.[CUENTA]) = RTRIM(t2.[CUENTA])) LEFT JOIN [PLAN] AS t3 ON RTRIM(t0.[CUENTA]) = RTRIM(t3.[CUENTA])", built.Sql);
        // The join change produces exactly one note, and the display text is expected to begin
        // with an SQL comment line.
        Assert.Single(built.Notes);
        Assert.StartsWith("-- ", built.DisplaySql);
    }

    /// <summary>
    /// Expected cases: "on or before 31/01/2026" becomes "&lt; 2026-02-01". An empty date is NULL
    /// or earlier than 1970-01-02. Negated text filters also match NULL. SQL Server escapes _ as
    /// [_]. A list splits on ';' and newlines and drops the repeated "1". "1,5" reads as 1.5. "Sí"
    /// becomes true on a boolean. A column comparison resolves "fechav" to FECHAV and needs no
    /// parameter.
    /// </summary>
    [Theory]
    [InlineData(FenrinoSqlDialect.MySql, "FECHA", FilterOperator.LessOrEqual, "31/01/2026", "", "(t0.`FECHA` < @p0)", "2026-02-01")]
    [InlineData(FenrinoSqlDialect.Access, "GLOSA", FilterOperator.IsEmpty, "", "", "((t0.[GLOSA] IS NULL OR RTRIM(t0.[GLOSA]) = ''))", "")]
    [InlineData(FenrinoSqlDialect.SqlServer, "GLOSA", FilterOperator.IsNotEmpty, "", "", "(NOT (t0.[GLOSA] IS NULL OR LTRIM(RTRIM(t0.[GLOSA])) = ''))", "")]
    [InlineData(FenrinoSqlDialect.MySql, "FECHA", FilterOperator.IsEmpty, "", "", "((t0.`FECHA` IS NULL OR t0.`FECHA` < @p0))", "1970-01-02")]
    [InlineData(FenrinoSqlDialect.SqlServer, "GLOSA", FilterOperator.NotContains, "a_b", "", "((t0.[GLOSA] IS NULL OR t0.[GLOSA] NOT LIKE @p0))", "%a[_]b%")]
    [InlineData(FenrinoSqlDialect.MySql, "RUT", FilterOperator.NotInList, "1;2\n1", "", "((t0.`RUT` IS NULL OR RTRIM(t0.`RUT`) NOT IN (@p0, @p1)))", "1|2")]
    [InlineData(FenrinoSqlDialect.Access, "DEBE", FilterOperator.Between, "1,5", "2000", "((t0.[DEBE] >= ? AND t0.[DEBE] <= ?))", "1.5|2000")]
    [InlineData(FenrinoSqlDialect.MySql, "RUT", FilterOperator.LengthEquals, "11", "", "(CHAR_LENGTH(RTRIM(t0.`RUT`)) = @p0)", "11")]
    [InlineData(FenrinoSqlDialect.SqlServer, "ANULADO", FilterOperator.Equals, "Sí", "", "(t0.[ANULADO] = @p0)", "True")]
    [InlineData(FenrinoSqlDialect.Access, "FECHA", FilterOperator.ColumnLessThan, "fechav", "", "(t0.[FECHA] < t0.[FECHAV])", "")]
    public void Filter_conditions_follow_the_column_kind_and_dialect(FenrinoSqlDialect dialect, string column, FilterOperator op,
        string value, string value2, string where, string parameters)
    {
        // BuildWhereClause appends each parameter value here in the order its marker appears in
        // the returned text.
        var values = new List<object?>();
        // The WHERE builder looks columns up through an alias-to-table map, so the base table is
        // registered as t0.
        var tables = new Dictionary<string, SchemaTable> { ["t0"] = Schema(dialect).Tables["VOU"] };

        var sql = FenrinoSqlBuilder.BuildWhereClause(dialect, [F(column, op, value, value2)], tables, values, matchAll: true);

        Assert.Equal(where, sql);
        Assert.Equal(parameters, string.Join("|", values.Select(Text)));
    }

    [Fact]
    public async Task A_CSV_attachment_keeps_a_quoted_multi_line_cell_in_its_row()
    {
        // The file name carries a new GUID so runs in parallel cannot collide.
        var file = Path.Combine(Path.GetTempPath(), $"adjunto-{Guid.NewGuid():N}.csv");
        // The file is semicolon-separated with CRLF line ends. The second row has a quoted address
        // that spans two lines.
        await File.WriteAllTextAsync(file, "RUC;Dirección;Total\r\n20100070970;\"AV. LIMA 123\r\nLIMA\";118\r\n20100000002;JR. PUNO 4;59\r\n");

        var table = await new AttachmentReader().ReadAsync(file);
        File.Delete(file);

        // The header line is not among Rows, the quoted cell stays in its row, and its line break
        // comes back as a single \n.
        Assert.Equal(["20100070970|AV. LIMA 123\nLIMA|118", "20100000002|JR. PUNO 4|59"], table.Rows.Select(r => string.Join("|", r)));
    }

    [Fact]
    public async Task A_file_RUC_that_mdh_pc_lacks_is_added_to_the_comparison_as_only_in_the_file()
    {
        // Creates a database world on the shared server; the using block disposes it at the end of
        // the test.
        using var world = await FenrinoWorld.CreateAsync(server);
        await world.RowsAsync("INSERT INTO mdh_pc (RUT, NOMBRE) VALUES ('20100000001', 'UNO'), ('20100000002', 'DOS')");
        var queries = new FenrinoQueryService(world.Integration, world.Company);
        var schema = await queries.LoadSchemaAsync();
        var query = new QueryDefinition { BaseTable = "mdh_pc", Columns = [new() { Column = "RUT" }, new() { Column = "NOMBRE" }] };
        // The attached file has three RUCs, and mdh_pc holds only the first two of them.
        var file = new AttachedTable { Headers = ["RUC"], Rows = [["20100000001"], ["20100000002"], ["20100000003"]] };

        var result = await queries.ExecuteAsync(query, schema, 100);
        // Column 0 is compared on both sides: RUT in the query result and RUC in the file.
        var comparison = FileComparison.Compare(result.Table, 0, null, file, 0, null);

        // The two stored RUCs match with no amount to differ, and 20100000003 is counted as only
        // in the file.
        Assert.Contains("2 coinciden · 0 con diferencia de monto · 1 solo en el archivo", comparison.Summary);
    }

    [Theory]
    [InlineData("tabla", "La tabla «XX» no existe")]
    [InlineData("suma", "«VOU.GLOSA» no es numérica")]
    [InlineData("contiene", "«VOU.DEBE» es numérica")]
    [InlineData("alias", "Hay una relación con un identificador no válido")]
    [InlineData("origen", "La relación con ")]
    [InlineData("orden", "Con totales solo se puede ordenar")]
    [InlineData("fecha", "«VOU.FECHA»: escribe una fecha")]
    [InlineData("largo", "«VOU.DEBE» no es texto")]
    [InlineData("lista", "«VOU.RUT»: la lista tiene")]
    [InlineData("parametros", "Los filtros suman")]
    public void Queries_the_schema_does_not_allow_are_refused(string kase, string message)
    {
        // 700 values per list. The "lista" case uses 1001 entries in one filter, while the
        // "parametros" case uses three lists of 700. Since that case expects the total-parameter
        // message and not the per-list one, each list of 700 passes on its own.
        var many = string.Join(";", Enumerable.Range(1, 700));
        var query = new QueryDefinition { BaseTable = "VOU" };
        // Each case alters one part of a plain query on VOU so that exactly one rule is broken. An
        // identifier such as x1 is refused where t1 is used elsewhere. A join from an alias that
        // does not exist is refused. With a total, sorting by an ungrouped column is refused.
        // 31/02/2026 is not a valid date. A length filter on a number is refused.
        switch (kase)
        {
            case "tabla": query.BaseTable = "XX"; break;
            case "suma": query.Columns = [new() { Column = "GLOSA", Aggregate = AggregateFunction.Sum }]; break;
            case "contiene": query.Filters = [F("DEBE", FilterOperator.Contains, "5")]; break;
            case "alias": query.Joins = [Join("x1", "PLAN", JoinKind.Left, "CUENTA")]; break;
            case "origen": query.Joins = [Join("t1", "PLAN", JoinKind.Left, "CUENTA", from: "t5")]; break;
            case "orden":
                query.Columns = [new() { Column = "DEBE", Aggregate = AggregateFunction.Sum }];
                query.Sorts = [new() { Column = "FECHA" }];
                break;
            case "fecha": query.Filters = [F("FECHA", FilterOperator.Equals, "31/02/2026")]; break;
            case "largo": query.Filters = [F("DEBE", FilterOperator.LengthEquals, "3")]; break;
            case "lista": query.Filters = [F("RUT", FilterOperator.InList, string.Join(";", Enumerable.Range(1, 1001)))]; break;
            case "parametros": query.Filters = [F("DEBE", FilterOperator.InList, many), F("DEBE", FilterOperator.InList, many), F("DEBE", FilterOperator.InList, many)]; break;
        }

        // Only the start of the message is compared, so the text after the quoted name or the
        // count can change freely.
        var error = Assert.Throws<QueryValidationException>(() => FenrinoSqlBuilder.Build(query, Schema(FenrinoSqlDialect.MySql)));
        Assert.StartsWith(message, error.Message);
    }
}
