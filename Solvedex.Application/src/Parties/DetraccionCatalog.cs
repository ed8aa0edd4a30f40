/*
 * Reference data and helpers for party profiles: a catalog of detracción codes with percentages
 * and display labels, the account usages offered for selection, fixed party codes, a picker that
 * chooses a party's accounting account for a usage and currency, and a display label for each
 * usage. The lists are built once when each type is first used.
 */
namespace Solvedex.Application.Parties;

public sealed record DetraccionOption(string Code, string Description, decimal Percent)
{
    /// <summary>
    /// Percent is printed with at most two decimals and no trailing zeros in the current culture:
    /// 10m shows as "(10 %)" and 1.5m as "(1.5 %)" under a culture that uses a point.
    /// </summary>
    public string Label => $"{Code} · {Description} ({Percent:0.##} %)";
}

/// <summary>Los usos de cuenta que se ofrecen al elegir, uno por valor (sin sus sinónimos).</summary>
public static class PartyAccountUsageOptions
{
    /// <summary>
    /// Enum members that share a value compare equal, so Distinct keeps only the first of each
    /// group, in the order GetValues returns them.
    /// </summary>
    public static IReadOnlyList<Solvedex.Domain.Entities.PartyAccountUsage> All { get; } =
        Enum.GetValues<Solvedex.Domain.Entities.PartyAccountUsage>().Distinct().ToList();
}

public static class PartyProfileTexts
{
    /// <summary>
    /// Fixed party codes; each begins with "*".
    /// </summary>
    public const string GeneralPartyCode = "*";
    public const string IcbperPartyCode = "*ICBPER";
    public const string OtrosTributosPartyCode = "*OTROSTRIB";
    public const string IcbperVentaPartyCode = "*ICBPERV";
    public const string OtrosTributosVentaPartyCode = "*OTROSTRIBV";

    /// <summary>
    /// Chooses the account for a usage, preferring an exact currency match and falling back to one
    /// with no currency.
    /// </summary>
    public static PartyAccountingAccountDto? Pick(
        IEnumerable<PartyAccountingAccountDto>? accounts,
        Solvedex.Domain.Entities.PartyAccountUsage usage,
        string? currencyIso)
    {
        // Null input, and an input with no qualifying account, both give null.
        if (accounts is null) return null;

        // Only accounts for the requested usage whose code is not blank after trimming qualify;
        // the list is materialized because it is searched twice.
        var forUsage = accounts
            .Where(a => a.Usage == usage && a.AccountCode.Trim().Length > 0)
            .ToList();

        // Example: with Payable accounts [USD "4211", no currency "4212"], currencyIso "usd" picks
        // 4211 and "EUR" picks 4212. With a null currencyIso the first pass matches only a null
        // Currency, and the fallback also accepts empty or blank ones.
        return forUsage.FirstOrDefault(a => string.Equals(a.Currency, currencyIso, StringComparison.OrdinalIgnoreCase))
            ?? forUsage.FirstOrDefault(a => string.IsNullOrWhiteSpace(a.Currency));
    }

    /// <summary>
    /// A usage without its own arm, including an undeclared numeric value, is labelled "Otra"; a
    /// member sharing a value with a listed one gets that one's label.
    /// </summary>
    public static string Usage(Solvedex.Domain.Entities.PartyAccountUsage usage) => usage switch
    {
        Solvedex.Domain.Entities.PartyAccountUsage.Payable => "Por pagar",
        Solvedex.Domain.Entities.PartyAccountUsage.Receivable => "Por cobrar",
        Solvedex.Domain.Entities.PartyAccountUsage.Expense => "Gasto / compra",
        Solvedex.Domain.Entities.PartyAccountUsage.Income => "Ingreso / venta",
        Solvedex.Domain.Entities.PartyAccountUsage.Advance => "Anticipo",
        Solvedex.Domain.Entities.PartyAccountUsage.Detraccion => "Detracción",
        Solvedex.Domain.Entities.PartyAccountUsage.Taxes => "Tributos",
        _ => "Otra"
    };
    /// <summary>
    /// Codes are three-digit strings so leading zeros stay, listed in ascending order. Percent is a
    /// whole percentage, not a fraction: applying code 022 at 12m to an amount of 1,000 gives 1,000
    /// × 12 / 100 = 120.
    /// </summary>
    public static IReadOnlyList<DetraccionOption> DetraccionOptions { get; } = new[]
    {
        new DetraccionOption("001", "Azúcar y melaza de caña", 10m),
        new DetraccionOption("003", "Alcohol etílico", 10m),
        new DetraccionOption("004", "Recursos hidrobiológicos", 4m),
        new DetraccionOption("005", "Maíz amarillo duro", 4m),
        new DetraccionOption("008", "Madera", 4m),
        new DetraccionOption("009", "Arena y piedra", 10m),
        new DetraccionOption("010", "Residuos, subproductos, desechos", 15m),
        new DetraccionOption("012", "Intermediación laboral y tercerización", 12m),
        new DetraccionOption("014", "Carnes y despojos comestibles", 4m),
        new DetraccionOption("016", "Aceite de pescado", 10m),
        new DetraccionOption("017", "Harina, polvo y pellets de pescado", 4m),
        new DetraccionOption("019", "Arrendamiento de bienes", 10m),
        new DetraccionOption("020", "Mantenimiento y reparación de bienes muebles", 12m),
        new DetraccionOption("021", "Movimiento de carga", 10m),
        new DetraccionOption("022", "Otros servicios empresariales", 12m),
        new DetraccionOption("024", "Comisión mercantil", 10m),
        new DetraccionOption("025", "Fabricación de bienes por encargo", 10m),
        new DetraccionOption("026", "Servicio de transporte de personas", 10m),
        new DetraccionOption("027", "Servicio de transporte de carga", 4m),
        new DetraccionOption("030", "Contratos de construcción", 4m),
        new DetraccionOption("031", "Oro gravado con el IGV", 10m),
        new DetraccionOption("034", "Minerales metálicos no auríferos", 10m),
        new DetraccionOption("035", "Bienes exonerados del IGV", 1.5m),
        new DetraccionOption("036", "Oro y demás minerales metálicos exonerados del IGV", 1.5m),
        new DetraccionOption("037", "Demás servicios gravados con el IGV", 12m),
        new DetraccionOption("039", "Minerales no metálicos", 10m),
        new DetraccionOption("040", "Bien inmueble gravado con IGV", 4m),
        new DetraccionOption("041", "Plomo", 15m),
    };
}
