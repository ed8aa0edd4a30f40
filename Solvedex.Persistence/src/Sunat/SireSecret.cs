namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Secreto de la fila SIRE en el baúl de credenciales: el Client Id y el Client Secret OAuth,
/// guardados como JSON.
/// </summary>
internal sealed class SireSecret
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}
