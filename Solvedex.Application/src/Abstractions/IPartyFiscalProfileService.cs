namespace Solvedex.Application.Abstractions;

/// <summary>
/// Perfil fiscal de un proveedor o cliente por RUC (código y cuenta de detracción), en los datos
/// tributarios de la empresa; quien lo completa deja su firma en <see cref="Fuentes"/>.
/// </summary>
public sealed class PartyFiscalProfile
{
    public string Ruc { get; set; } = string.Empty;
    public string? RazonSocial { get; set; }
    public string? DetraccionCodigo { get; set; }
    public decimal? DetraccionPorcentaje { get; set; }
    public string? BancoNacionCuenta { get; set; }
    /// <summary>De dónde salieron los datos: firmas separadas por «;».</summary>
    public string? Fuentes { get; set; }
}

public interface IPartyFiscalProfileService
{
    /// <summary>El perfil del RUC, o null si no hay.</summary>
    Task<PartyFiscalProfile?> FindAsync(string ruc, CancellationToken cancellationToken = default);

    Task SaveAsync(PartyFiscalProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>Firmas de las fuentes de un dato.</summary>
public static class FuentesDatos
{
    public const string FirmaCatalogoSunat = "catalogo-sunat";

    /// <summary>Agrega la firma a la lista si todavía no está.</summary>
    public static string AgregarFirma(string? fuentes, string firma)
    {
        var lista = (fuentes ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (!lista.Contains(firma, StringComparer.OrdinalIgnoreCase))
            lista.Add(firma);
        return string.Join(";", lista);
    }
}
