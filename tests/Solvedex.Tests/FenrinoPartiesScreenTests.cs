using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Parties;
using Solvedex.Desktop.ViewModels;
using Solvedex.Domain.Entities;
using Xunit;

namespace Solvedex.Tests;

/// <summary>The FENRINO parties screen (Anexos) as the program's container builds it, on MariaDB.</summary>
[Collection(MariaDbCollection.Name)]
public sealed class FenrinoPartiesScreenTests(MariaDbServer server)
{
    [Fact]
    public async Task Bulk_edit_saves_the_account_and_tax_data_of_the_checked_parties_and_reports_the_one_without_RUC()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var services = world.ProgramServices();
        using var company = services.CreateScope();
        var parties = company.ServiceProvider.GetRequiredService<FenrinoPartiesViewModel>();

        // The rows LoadAsync reads from mdh_pc, all checked: LoadAsync itself names WPF's Application, which does not load here.
        typeof(FenrinoPartiesViewModel).GetField("_all", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(parties, new List<FenrinoPartyRow>
        {
            new() { Rut = "20100000001", RazonSocial = "PROVEEDOR UNO SAC", TipoCode = "1", IsChecked = true },
            new() { Rut = "20100000002", RazonSocial = "PROVEEDOR DOS SAC", TipoCode = "1", IsChecked = true },
            new() { Rut = "", RazonSocial = "SIN DOCUMENTO", TipoCode = "1", IsChecked = true },
        });
        // «Masivo» as PartyBulkWindow sends it: the 42121 as payable in soles, and perception agent.
        var result = await parties.ApplyBulkAsync(new PartyBulkRequest
        {
            SetAccount = true, AccountCode = "42121", Usage = PartyAccountUsage.Payable, Currency = "PEN", PerceptionAgent = true,
        });

        Assert.Equal((2, 2), (result.Accounts, result.Profiles));
        Assert.Equal("SIN DOCUMENTO: no tiene RUC/DNI.", Assert.Single(result.Errors));
        Assert.Equal("42121", Assert.Single(parties.LedgerAccountsOf("20100000002")).AccountCode);
        Assert.True(parties.TaxProfileOf("20100000001")!.IsPerceptionAgent);
    }
}
