using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Application.Utilities.FenrinoWrite;
using Solvedex.Desktop.ViewModels;
using Solvedex.DniLookup.StandIn;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.Sunat;
using Solvedex.Persistence.Utilities;
using Solvedex.SunatApi.StandIn;
using Xunit;

namespace Solvedex.Tests;

[Collection(MariaDbCollection.Name)]
public sealed class SireDownloadTests(MariaDbServer server)
{
    private const string Proveedor = "20100070970";
    private static readonly DateTime Emision = new(2026, 3, 5);

    private static async Task<(FenrinoWorld World, SunatApiStandIn Sunat, SunatSireService Sire, string Ruc)> StartAsync(MariaDbServer server, string solPassword,
        Func<string, string>? proposalOf = null)
    {
        var ruc = "20" + Random.Shared.NextInt64(100_000_000, 999_999_999);
        var world = await FenrinoWorld.CreateAsync(server);
        var proposal = proposalOf?.Invoke(ruc) ??
            "RUC|Razón social|Periodo|CAR SUNAT|Fecha de emisión|Tipo CP/Doc.|Serie del CDP|Nro CP o Doc. Nro Inicial (Rango)|Tipo Doc Identidad|Nro Doc Identidad|Apellidos Nombres/ Razón Social|BI Gravado DG|IGV / IPM DG|Total CP|Moneda\r\n" +
            $"{ruc}|MI EMPRESA|202603|C1|05/03/2026|01|F001|1|6|{Proveedor}|PROVEEDOR SA|100.00|18.00|118.00|PEN\r\n" +
            $"{ruc}|MI EMPRESA|202603|C2|05/03/2026|01|F001|2|6|{Proveedor}|PROVEEDOR SA|200.00|36.00|236.00|PEN\r\n" +
            $"{ruc}|MI EMPRESA|202603|C3|05/03/2026|01|F001|3|6|{Proveedor}|PROVEEDOR SA|50.00|9.00|59.00|PEN\r\n";
        var sunat = new SunatApiStandIn(new SolAccount(ruc, "USUARIO1", "clave-sol", "cliente-1", "secreto-1"),
            new Dictionary<string, IReadOnlyList<SirePeriodo>>(), new Dictionary<(string, string), string> { [("080000", "202603")] = proposal },
            new Dictionary<string, CpeFile>());
        var sire = new SunatSireService(world.Companies, world.Company, world.Credentials, world.Integration, sunat.CreateHttpClient());
        await sire.SaveCredentialsAsync(new SaveSunatCredentialsRequest
        {
            Ruc = ruc, SolUser = "usuario1", SolPassword = solPassword, ClientId = "cliente-1", ClientSecret = "secreto-1", ApiBaseUrl = sunat.BaseUrl,
        });
        return (world, sunat, sire, ruc);
    }

    /// <summary>A purchase as Solvedex's purchase builder writes it: expense, IGV line of the register (TL = C), payable.</summary>
    private static FenrinoVoucherToWrite Compra(string numero, decimal baseGravada, decimal igv)
    {
        FenrinoLineToWrite Line(string cuenta, decimal debe, decimal haber) => new()
        {
            Cuenta = cuenta, Debe = debe, Haber = haber, Glosa = "Compra", Doc = "01", Numero = "F001-" + numero, Rut = Proveedor, FechaDoc = Emision,
        };
        var registro = Line("40111", igv, 0m);
        registro.Libro = "C";
        registro.Igv = igv;
        registro.Netos[0] = baseGravada;
        return new FenrinoVoucherToWrite
        {
            Key = numero, Origen = "05", Mes = "03", Fecha = Emision, Lines = { Line("6011", baseGravada, 0m), registro, Line("42121", 0m, baseGravada + igv) },
        };
    }

    [Fact]
    public async Task Proposal_downloaded_from_SUNAT_is_compared_with_FENRINO_and_a_row_carried_there_then_matches()
    {
        var (world, sunat, sire, ruc) = await StartAsync(server, "clave-sol");
        using var _ = sunat;
        using var __ = world;
        var writer = new FenrinoBatchWriterService(world.Integration, world.Company);
        await writer.WriteAsync(new FenrinoWriteRequest { Description = "compras", Vouchers = [Compra("1", 100m, 18m), Compra("2", 100m, 18m), Compra("9", 100m, 18m)] }, "tester");

        var download = await sire.DownloadProposalAsync(SireBook.Compras, "202603");
        var result = await sire.CompareWithFenrinoAsync(SireBook.Compras, "202603", download.Rows);

        Assert.True(download.Succeeded, download.Message);
        Assert.Equal(
            new Dictionary<string, SireMatchStatus> { ["1"] = SireMatchStatus.Coincide, ["2"] = SireMatchStatus.Diferencia, ["3"] = SireMatchStatus.SoloSunat, ["9"] = SireMatchStatus.SoloFenrino },
            result.Rows.ToDictionary(r => r.Numero, r => r.Status));

        // «Llevar» the row only in SUNAT, as the llevar window does: the purchase builder, then the FENRINO writer.
        var defaults = await sire.GetFenrinoDefaultsAsync(SireBook.Compras, "202603");
        var voucher = SireCompraVoucherBuilder.Build(result.Rows.Single(r => r.Numero == "3"), new SireAsientoChoice("6011", "", "Compra"), defaults, "202603", out var problems);
        Assert.Empty(problems);
        Assert.Single((await writer.WriteAsync(new FenrinoWriteRequest { Description = "SIRE", Vouchers = [voucher!] }, "tester")).Written);

        var again = await sire.CompareWithFenrinoAsync(SireBook.Compras, "202603", download.Rows);
        Assert.Equal(SireMatchStatus.Coincide, again.Rows.Single(r => r.Numero == "3").Status);
        Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvedex", "SUNAT", ruc), true);
    }

    [Fact]
    public async Task A_batch_number_already_linked_to_its_bank_charge_is_refused_and_its_payment_file_kept()
    {
        var (world, sunat, sire, ruc) = await StartAsync(server, "clave-sol", r =>
            "RUC|Razón social|Periodo|CAR SUNAT|Fecha de emisión|Tipo CP/Doc.|Serie del CDP|Nro CP o Doc. Nro Inicial (Rango)|Tipo Doc Identidad|Nro Doc Identidad|Apellidos Nombres/ Razón Social|BI Gravado DG|IGV / IPM DG|Total CP|Moneda|Detracción\r\n" +
            $"{r}|MI EMPRESA|202603|C4|05/03/2026|01|F001|4|6|{Proveedor}|PROVEEDOR SA|1000.00|180.00|1180.00|PEN|1\r\n" +
            $"{r}|MI EMPRESA|202603|C5|05/03/2026|01|F001|5|6|{Proveedor}|PROVEEDOR SA|2000.00|360.00|2360.00|PEN|1\r\n");
        using var _ = sunat;
        using var __ = world;
        await sire.DownloadProposalAsync(SireBook.Compras, "202603");
        // F001-4 in FENRINO, so the link finds it in Cuentas por Pagar, and the bank charge of its 12 % (142).
        await new FenrinoBatchWriterService(world.Integration, world.Company).WriteAsync(new FenrinoWriteRequest { Description = "compras", Vouchers = [Compra("4", 1000m, 180m)] }, "tester");
        await world.AddMovementAsync("DETRACCIONES BN", 142m, DateTime.Today);
        await using var services = world.ProgramServices();
        using var company = services.CreateScope();
        await company.ServiceProvider.GetRequiredService<IPartyProfileService>().SaveProfileAsync(new SavePartyTaxProfileRequest
        {
            PartyCode = Proveedor, PartyName = "PROVEEDOR SA", IsDetraccionSubject = true, DetraccionCode = "037", DetraccionPercent = 12m, DetraccionAccountNumber = "00-000-123456",
        });
        var detracciones = company.ServiceProvider.GetRequiredService<DetraccionesComprasViewModel>();
        detracciones.SelectedYear = 2026;
        detracciones.SelectedMonth = detracciones.Months[2];
        await detracciones.LoadCommand.ExecuteAsync(null);
        async Task GenerarAsync(string numero, string? lote = null)
        {
            foreach (var row in detracciones.DisplayedRows) row.IsSelected = row.Item.Row.Numero == numero;
            await detracciones.OpenLoteCommand.ExecuteAsync(null);
            detracciones.LoteNumero = lote ?? detracciones.LoteNumero;
            await detracciones.GenerarLoteCommand.ExecuteAsync(null);
        }

        // The batch of F001-4, paid and linked to its bank charge as the batch window does; then F001-5 under the same number.
        await GenerarAsync("4");
        var (primero, archivo) = (detracciones.LoteNumero, detracciones.LoteArchivo);
        var contenido = await File.ReadAllTextAsync(archivo);
        await detracciones.LoadCargoCandidatesCommand.ExecuteAsync(null);
        await detracciones.VincularCargoCommand.ExecuteAsync(null);
        Assert.True(detracciones.LoteVinculado, detracciones.StatusMessage);
        await GenerarAsync("5", primero);

        Assert.Equal($"El lote {primero} ya se generó y está vinculado a su cargo del banco. Usa otro número de lote.", detracciones.LoteMessage);
        Assert.Equal(contenido, await File.ReadAllTextAsync(archivo));
        Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solvedex", "SUNAT", ruc), true);
    }

    [Fact]
    public async Task A_party_account_set_in_dollars_keeps_the_one_in_soles_and_a_new_one_in_soles_replaces_it()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var services = world.ProgramServices();
        using var company = services.CreateScope();
        var parties = company.ServiceProvider.GetRequiredService<IPartyProfileService>();
        await parties.SaveAccountAsync(new SavePartyAccountingAccountRequest { PartyCode = Proveedor, AccountCode = "42121", Usage = PartyAccountUsage.PorPagar, Currency = "PEN" });

        // The save behind «Cuentas contables» of the SIRE screen, as SirePartyAccountsWindow asks it (always with replace),
        // over the party's accounts as read again after each save; the view model itself needs WPF, which does not load here.
        var saveOne = typeof(SunatSireViewModel).GetMethod("SaveOneAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        async Task SaveAsync(string code, string currency) => await (Task<bool>)saveOne.Invoke(null,
            [parties, new SirePartyTarget { Rut = Proveedor, Name = "PROVEEDOR SA" }, (await parties.ListAccountsByPartyAsync(Proveedor)).ToList(),
                PartyAccountUsage.PorPagar, code, currency, null, true])!;
        await SaveAsync("42122", "USD");
        await SaveAsync("42123", "PEN");

        Assert.Equal([("42123", "PEN"), ("42122", "USD")],
            (await parties.ListAccountsByPartyAsync(Proveedor)).Select(a => (a.AccountCode, a.Currency)));
    }

    [Fact]
    public async Task Automatic_glosas_ask_the_AI_when_it_is_configured()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        // What «Configurar IA» leaves for Claude: the company's key in the credential store (no ia.json means the defaults).
        await world.Credentials.SetSecretAsync($"Solvedex/IA/{world.Company.CompanyId:N}/Anthropic", "sk-ant-prueba");
        await using var services = world.ProgramServices();

        // The pass behind the automatic glosas, on a view model left unbuilt: its constructor needs WPF, which does not load here.
        var vm = (SunatSireViewModel)RuntimeHelpers.GetUninitializedObject(typeof(SunatSireViewModel));
        typeof(SunatSireViewModel).GetField("_scopeFactory", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, services.GetRequiredService<IServiceScopeFactory>());
        var stats = Activator.CreateInstance(typeof(SunatSireViewModel).GetNestedType("AutoGlosaStats", BindingFlags.NonPublic)!, true)!;
        await (Task)typeof(SunatSireViewModel).GetMethod("GenerateAutoGlosasAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [0, SireBook.Compras, "202603", new List<SireComparisonRow>(), stats, CancellationToken.None])!;

        Assert.True((bool)stats.GetType().GetField("AiOn")!.GetValue(stats)!);
    }

    [Fact]
    public async Task Consultar_SUNAT_counts_as_unknown_only_the_supplier_whose_lookup_failed()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        using var decolecta = new DecolectaStandIn("token-1", new Dictionary<string, Person>(),
            new Dictionary<string, Taxpayer> { [Proveedor] = new("PROVEEDOR SA", "ACTIVO", "HABIDO", "AV. LIMA 123", false) }, new Dictionary<DateOnly, Rate>());
        await world.Integration.SaveAsync(new SaveIntegrationConfigurationRequest
        {
            SystemKey = IntegrationSystemKey.DniLookup, IsEnabled = true, ApiEndpoint = decolecta.BaseUrl, Credential = "token-1",
        });
        await using var services = world.ProgramServices();
        var cierre = new SireCierreViewModel(services.GetRequiredService<IServiceScopeFactory>(), "202610", "octubre 2026")
        {
            Proveedores = { new SireCierreParty(Proveedor, "PROVEEDOR SA"), new SireCierreParty("20555555551", "OTRO SAC") },
        };

        await cierre.ConsultarProveedoresCommand.ExecuteAsync(null);

        Assert.StartsWith("1 proveedores no se pudieron consultar en SUNAT", cierre.ProveedoresSummary);
    }

    [Fact]
    public async Task A_line_edited_while_an_earlier_save_runs_is_saved_for_its_receipt_after_moving_on()
    {
        var xml = Path.GetTempFileName();
        File.WriteAllText(xml, "<Invoice><InvoiceLine><LineExtensionAmount>100</LineExtensionAmount></InvoiceLine></Invoice>");
        SireComparisonRow Receipt(string key) => new() { Key = key, Status = SireMatchStatus.SoloSunat, Sunat = new SireProposalRow(), XmlPath = xml };
        var first = new TaskCompletionSource();
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var saved = new List<(string Key, string Cuenta)>();
        var viewer = new CpeViewerViewModel([Receipt("1"), Receipt("2")], 0, false, _ => { }, saveItems: async (row, choices) =>
        {
            saved.Add((row.Key, choices.Single().Cuenta));
            if (saved.Count == 1) await first.Task;
            else second.TrySetResult();
        });

        viewer.ItemRows[0].Cuenta = "6011"; // its save is still running
        viewer.ItemRows[0].Cuenta = "6012";
        viewer.NextCommand.Execute(null);
        first.SetResult();
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(("1", "6012"), saved[1]);
        File.Delete(xml);
    }

    [Fact]
    public async Task A_wrong_SOL_password_is_refused()
    {
        var (world, sunat, sire, _) = await StartAsync(server, "otra-clave");
        using var _ = sunat;
        using var __ = world;

        var result = await sire.TestConnectionAsync();

        Assert.False(result.Succeeded);
        Assert.StartsWith("SUNAT no aceptó las credenciales: usuario o clave SOL incorrectos", result.Message);
    }
}
