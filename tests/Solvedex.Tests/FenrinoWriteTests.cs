/*
 * Tests the FENRINO writing and querying services against a fresh FenrinoWorld per test.
 * FenrinoBatchWriterService takes FenrinoWriteRequest vouchers and parties, numbers the vouchers
 * from mdh_to, and skips vouchers whose Key is already written. The PLE import test chains
 * FenrinoVouImportService, VouImportConverter and the writer into one path. FenrinoQueryService
 * saves a query definition and runs it against the FENRINO schema. Results are checked by reading
 * the tables back with RowsAsync.
 */
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Application.Utilities.Queries;
using Solvedex.Application.Utilities.VouImport;
using Solvedex.Persistence.Utilities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// Tests in one xUnit collection share the MariaDbServer fixture and do not run in parallel with
/// each other.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class FenrinoWriteTests(MariaDbServer server)
{
    /// <summary>
    /// Builds a balanced two-line purchase voucher: the amount debited to 6011 and credited to
    /// 42121, both lines carrying the same glosa and document number. Key is what the writer
    /// reports back in SkippedDuplicates.
    /// </summary>
    private static FenrinoVoucherToWrite Voucher(string key, decimal amount, string rut) => new()
    {
        Key = key,
        Origen = "5",
        Mes = "03",
        Fecha = new DateTime(2026, 3, 15),
        Lines =
        {
            new FenrinoLineToWrite { Cuenta = "6011", Debe = amount, Glosa = "Compra " + key, Rut = rut, Doc = "01", Numero = "F001-" + key },
            new FenrinoLineToWrite { Cuenta = "42121", Haber = amount, Glosa = "Compra " + key, Rut = rut, Doc = "01", Numero = "F001-" + key },
        },
    };

    [Fact]
    public async Task Batch_of_vouchers_is_refused_while_the_integration_is_off_then_written_numbered_and_not_repeated()
    {
        // A world with the integration disabled, used only to see the preflight refuse and give a
        // reason.
        using var off = await FenrinoWorld.CreateAsync(server, enabled: false);
        var refused = await new FenrinoBatchWriterService(off.Integration, off.Company).PreflightAsync();
        Assert.False(refused.CanWrite);
        Assert.NotNull(refused.Problem);

        // A separate world with its own databases, so the refused one leaves nothing behind here.
        using var world = await FenrinoWorld.CreateAsync(server);
        var writer = new FenrinoBatchWriterService(world.Integration, world.Company);
        Assert.True((await writer.PreflightAsync()).CanWrite);
        var request = new FenrinoWriteRequest
        {
            Description = "prueba",
            Vouchers = [Voucher("1", 100m, "20100000001"), Voucher("2", 250.5m, "20100000001")],
            Parties = [new FenrinoPartyToCreate { Rut = "20100000001", RazonSocial = "PROVEEDOR SAC", TipoDocIdentidad = "6", Tipo = 1 }],
        };

        var result = await writer.WriteAsync(request, "tester");

        // mdh_to says the last voucher of origin 05 in March is 10, so these are 11 and 12.
        Assert.Equal([11, 12], result.Written.Select(w => w.Vou));
        Assert.Equal(1, result.PartiesCreated);
        // Ordering by VOU and then MTV puts the two lines of voucher 11 first, so lines[2] is the
        // debit line of voucher 12, with 250.50.
        var lines = await world.RowsAsync("SELECT T, MESV, VOU, CUENTA, DEBE, HABER, MTV, AUSER FROM mdh_vou ORDER BY VOU, MTV");
        Assert.Equal(4, lines.Count);
        // Each line key the writer stores in MTV starts with GTA.
        Assert.All(lines, l => Assert.StartsWith("GTA", (string)l["MTV"]!));
        Assert.Equal(250.50m, lines[2]["DEBE"]);
        // The writer advances the mdh_to counter for origin 05 from 10 to 12, one per written
        // voucher.
        Assert.Equal(12, (await world.RowsAsync("SELECT NUMERO03 FROM mdh_to WHERE TOV = '05'"))[0]["NUMERO03"]);
        Assert.Equal("PROVEEDOR SAC", (await world.RowsAsync("SELECT RS FROM mdh_pc WHERE RUT = '20100000001'"))[0]["RS"]);

        // The same request again: both keys already exist, so nothing is written and both keys
        // come back as skipped.
        var again = await writer.WriteAsync(request, "tester");
        Assert.Empty(again.Written);
        Assert.Equal(["1", "2"], again.SkippedDuplicates);
    }

    [Fact]
    public async Task Two_writes_in_the_same_second_both_land_with_their_own_line_keys()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var writer = new FenrinoBatchWriterService(world.Integration, world.Company);
        // The first write takes number 11, so the two timed writes below get 12 and 13.
        await writer.WriteAsync(new FenrinoWriteRequest { Vouchers = [Voucher("0", 1m, "20100000001")] }, "tester");

        // Both writes start early in one second, so their keys share its stamp.
        while (DateTime.Now.Millisecond > 100) await Task.Delay(5);
        // The two writes run back to back after the wait, so they share one second of the clock.
        await writer.WriteAsync(new FenrinoWriteRequest { Vouchers = [Voucher("1", 100m, "20100000001")] }, "tester");
        await writer.WriteAsync(new FenrinoWriteRequest { Vouchers = [Voucher("2", 200m, "20100000001")] }, "tester");

        // VOU > 11 leaves out the first voucher; ordering by MTV and getting 12,12,13,13 shows the
        // four keys are distinct and follow the write order.
        var lines = await world.RowsAsync("SELECT VOU FROM mdh_vou WHERE VOU > 11 ORDER BY MTV");
        Assert.Equal([12, 12, 13, 13], lines.Select(l => Convert.ToInt32(l["VOU"])));
    }

    [Fact]
    public async Task Voucher_whose_glosa_has_an_emoji_is_written_once()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var writer = new FenrinoBatchWriterService(world.Integration, world.Company);
        var voucher = Voucher("1", 100m, "20100000001");
        // The pizza emoji is a four-byte UTF-8 character; the test checks that the voucher is
        // written once and that a repeat still finds it as a duplicate.
        foreach (var line in voucher.Lines) line.Glosa = "Almuerzo 🍕 equipo";
        var request = new FenrinoWriteRequest { Vouchers = [voucher] };

        Assert.Single((await writer.WriteAsync(request, "tester")).Written);
        Assert.Equal(["1"], (await writer.WriteAsync(request, "tester")).SkippedDuplicates);
    }

    [Fact]
    public async Task Ple_journal_file_is_read_converted_and_written_into_fenrino()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var file = Path.Combine(Path.GetTempPath(), $"diario-{Guid.NewGuid():N}.txt");
        // Three journal lines of one voucher with origin 5: debits of 100.00 and 18.00 against a
        // credit of 118.00, with document series F001 and number 123.
        await File.WriteAllLinesAsync(file,
        [
            "20260300|5-1|M001|6011|||PEN|6|20100000002|01|F001|123|15/03/2026|15/04/2026|15/03/2026|FERRETERIA LIMA SAC||100.00|0.00||1|",
            "20260300|5-1|M002|40111|||PEN|6|20100000002|01|F001|123|15/03/2026|15/04/2026|15/03/2026|FERRETERIA LIMA SAC||18.00|0.00||1|",
            "20260300|5-1|M003|42121|||PEN|6|20100000002|01|F001|123|15/03/2026|15/04/2026|15/03/2026|FERRETERIA LIMA SAC||0.00|118.00||1|",
        ]);
        var import = new FenrinoVouImportService(world.Integration, world.Company);

        var source = await import.ReadSourceAsync(file);
        var lookups = await import.LoadLookupsAsync();
        var template = new VouImportTemplate();
        // Maps the file's origin 5 to FENRINO origin 05, the origin whose last March voucher is 10
        // in the seed.
        template.Origins["5"] = new VouOriginMapping { Origen = "05", Libro = "C" };
        // The converter numbers the voucher from lookups: the last voucher of origin 05 in March,
        // 10, plus 1 gives 11.
        var converted = VouImportConverter.Convert(source, template, lookups);
        // Splits the conversion into vouchers to write and parties missing from mdh_pc; here that
        // is 20100000002.
        var (vouchers, parties) = VouImportConverter.ToWrite(converted, lookups);
        var result = await new FenrinoBatchWriterService(world.Integration, world.Company).WriteAsync(new FenrinoWriteRequest
        {
            Vouchers = vouchers,
            Parties = parties,
            DuplicateRule = FenrinoDuplicateRule.SkipExisting,
        }, "tester");

        Assert.Equal(3, source.Lines.Count);
        Assert.True(lookups.IsConnected, lookups.ConnectionMessage);
        Assert.Equal(10, lookups.LastVoucher[("05", "03")]);
        Assert.Equal(11, converted.Vouchers.Single().VoucherNumber);
        Assert.Equal(11, result.Written.Single().Vou);
        var lines = await world.RowsAsync("SELECT CUENTA, DEBE, HABER, DOC, NUMERO, TL, RUT FROM mdh_vou WHERE T = '05' AND MESV = '03' AND VOU = 11 ORDER BY MTV");
        Assert.Equal(["6011", "40111", "42121"], lines.Select(l => (string)l["CUENTA"]!));
        // The series and number from separate PLE columns are stored joined as F001-123.
        Assert.All(lines, l => Assert.Equal("F001-123", l["NUMERO"]));
        Assert.Single(await world.RowsAsync("SELECT RUT FROM mdh_pc WHERE RUT = '20100000002'"));
    }

    [Fact]
    public async Task Saved_query_is_stored_in_fenrino_and_runs_against_its_schema()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var queries = new FenrinoQueryService(world.Integration, world.Company);
        // Of the seeded plan accounts, only 40111 starts with "40", so the saved query must return
        // exactly one row.
        await queries.SaveAsync(new QueryDefinition
        {
            Name = "Cuentas de IGV",
            BaseTable = "mdh_plan",
            Columns = [new QuerySelect { Column = "CUENTA" }, new QuerySelect { Column = "NOMBRE" }],
            Filters = [new QueryFilter { Column = "CUENTA", Operator = FilterOperator.StartsWith, Value = "40" }],
        });

        var saved = Assert.Single(await queries.ListSavedAsync());
        var schema = await queries.LoadSchemaAsync();
        // Runs with a limit of 100 rows; with one matching row, Truncated stays false.
        var result = await queries.ExecuteAsync(saved, schema, 100);

        Assert.Equal("Cuentas de IGV", saved.Name);
        // Find looks up a table in the loaded schema and then a column in it, giving null when
        // either is absent.
        Assert.NotNull(schema.Find("mdh_vou")?.Find("DEBE"));
        var row = Assert.Single(result.Table.Rows.Cast<System.Data.DataRow>());
        Assert.Equal("40111", row[0]);
        Assert.False(result.Truncated);
    }
}
