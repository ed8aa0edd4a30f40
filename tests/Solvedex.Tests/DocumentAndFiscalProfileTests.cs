/*
 * Tests three things inside a FenrinoWorld. First, per-document overrides of exchange rate and
 * cost center, kept in the company database, with the cost-center list read from FENRINO's mdh_cc.
 * Second, PartyFiscalProfileService reading and writing the tax profile that PartyProfileService
 * keeps. Third, the honorarios data file saved through program-wired scopes while another handle
 * holds it.
 */
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Solvedex.Desktop.ViewModels;
using Solvedex.Persistence.CompanyDb;
using Xunit;

namespace Solvedex.Tests;

/// <summary>
/// The T.C./centro de costo a user fixes per document, with FENRINO's cost centers, and a supplier's
/// fiscal profile written into the company's tax profiles.
/// </summary>
[Collection(MariaDbCollection.Name)]
public sealed class DocumentAndFiscalProfileTests(MariaDbServer server)
{
    [Fact]
    public async Task Document_override_is_saved_an_empty_one_removes_it_and_cost_centers_come_from_fenrino()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using (var connection = new MySqlConnection(server.ConnectionString(world.FenrinoDatabase)))
        {
            await connection.OpenAsync();
            // One name has a trailing space and one is NULL. They are expected back trimmed and as
            // an empty string.
            await new MySqlCommand("INSERT INTO mdh_cc (CODIGO, NOM) VALUES ('ADM', 'ADMINISTRACION '), ('VEN', NULL)", connection).ExecuteNonQueryAsync();
        }
        var overrides = new DocumentOverrideService(world.Companies, world.Company, world.Integration);
        // An override key is built from target type, party code, document type and number.
        var kept = DocumentOverrideKeys.Of(ReconciliationTargetType.Payable, "20100000001", "01", "F001-15");
        var cleared = DocumentOverrideKeys.Of(ReconciliationTargetType.Receivable, "20100000002", "01", "F002-7");

        await overrides.SaveAsync(kept, new DocumentOverride(3.75m, "ADM"));
        await overrides.SaveAsync(cleared, new DocumentOverride(null, "VEN"));
        // Saving a null rate with a blank cost center deletes the stored override, so only the
        // kept one remains.
        await overrides.SaveAsync(cleared, new DocumentOverride(null, " "));

        var saved = Assert.Single(await overrides.LoadAsync());
        Assert.Equal((kept, new DocumentOverride(3.75m, "ADM")), (saved.Key, saved.Value));
        // Saving overrides writes nothing that the FENRINO side would report.
        Assert.Empty(await overrides.LoadFenrinoAsync());
        Assert.Equal([("ADM", "ADMINISTRACION"), ("VEN", "")], (await overrides.LoadCostCentersAsync()).OrderBy(c => c.Codigo));
    }

    [Fact]
    public async Task Fiscal_profile_fills_the_tax_profile_and_keeps_its_other_data()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        var parties = new PartyProfileService(world.Companies, world.Company);
        await parties.SaveProfileAsync(new SavePartyTaxProfileRequest { PartyCode = "20100000001", PartyName = "PROVEEDOR SAC", IsRetentionAgent = true, Notes = "pago quincenal" });
        var fiscal = new PartyFiscalProfileService(world.Companies, world.Company);

        // The padded code still finds the profile saved under the trimmed code.
        var profile = await fiscal.FindAsync(" 20100000001 ");
        profile!.DetraccionCodigo = "037";
        profile.DetraccionPorcentaje = 12m;
        // The profile starts with no sources, so adding the SUNAT catalog signature yields exactly
        // catalogo-sunat.
        profile.Fuentes = FuentesDatos.AgregarFirma(profile.Fuentes, FuentesDatos.FirmaCatalogoSunat);
        await fiscal.SaveAsync(profile);

        var found = await fiscal.FindAsync("20100000001");
        Assert.Equal(("PROVEEDOR SAC", "037", 12m, "catalogo-sunat"), (found!.RazonSocial, found.DetraccionCodigo, found.DetraccionPorcentaje, found.Fuentes));
        var tax = await parties.GetProfileAsync("20100000001");
        // The fiscal save sets the detracción flag and code. The retention flag and notes saved
        // earlier by PartyProfileService are kept.
        Assert.Equal((true, "037", true, "pago quincenal"), (tax.IsDetraccionSubject, tax.DetraccionCode, tax.IsRetentionAgent, tax.Notes));
        Assert.Null(await fiscal.FindAsync("20100000002"));
    }

    [Fact]
    public async Task Receipt_data_saved_while_another_user_has_the_shared_file_open_keeps_what_was_stored()
    {
        using var world = await FenrinoWorld.CreateAsync(server);
        await using var services = world.ProgramServices();
        var scopes = services.GetRequiredService<IServiceScopeFactory>();
        string path;
        using (var scope = scopes.CreateScope())
            path = Path.Combine(await scope.ServiceProvider.GetRequiredService<ISunatHonorariosService>().GetAreaFolderAsync("honorarios"), "datos.json");
        await HonorarioDatosStore.SaveAsync(scopes, new Dictionary<string, HonorarioDatos> { ["10400000001"] = new("63211") });

        // Holding the file with FileShare.None makes the second save fail with an IOException.
        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            await Assert.ThrowsAnyAsync<IOException>(() => HonorarioDatosStore.SaveAsync(scopes, new Dictionary<string, HonorarioDatos> { ["10400000002"] = new("63212") }));

        // Only the first entry is read back, so the failed save left the stored file unchanged.
        Assert.Equal("63211", Assert.Single(await HonorarioDatosStore.LoadAsync(scopes)).Value.Cuenta);
    }
}
