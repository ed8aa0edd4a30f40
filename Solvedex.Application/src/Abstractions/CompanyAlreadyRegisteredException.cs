namespace Solvedex.Application.Abstractions;

/// <summary>
/// Se lanza cuando se intenta registrar una empresa cuyo RUC ya existe.
/// </summary>
public sealed class CompanyAlreadyRegisteredException : InvalidOperationException
{
    /// <summary>
    /// Carries the existing company's data so callers can act on the duplicate, for example
    /// reactivate it when IsActive is false.
    /// </summary>
    public CompanyAlreadyRegisteredException(Guid companyId, string ruc, string razonSocial, bool isActive)
        : base($"La empresa con RUC {ruc} ({razonSocial}) ya está registrada en Solvedex.")
    {
        CompanyId = companyId;
        Ruc = ruc;
        RazonSocial = razonSocial;
        IsActive = isActive;
    }

    public Guid CompanyId { get; }

    public string Ruc { get; }

    public string RazonSocial { get; }

    public bool IsActive { get; }
}
