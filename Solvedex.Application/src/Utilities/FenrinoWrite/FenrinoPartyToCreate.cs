namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Un tercero (anexo) que se crea en FENRINO si aún no existe.</summary>
public sealed class FenrinoPartyToCreate
{
    public string Rut { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;
    public string TipoDocIdentidad { get; set; } = string.Empty;

    /// <summary>1 proveedor, 2 cliente.</summary>
    public int Tipo { get; set; }
}
