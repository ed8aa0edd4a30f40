namespace Solvedex.Application.Abstractions;

/// <summary>
/// Payload para dar de alta la empresa y sus credenciales MySQL.
/// </summary>
public class CreateCompanyRequest
{
    /// <summary>RUC — 11 dígitos.</summary>
    public string RUC { get; init; } = string.Empty;

    /// <summary>
    /// Legal company name. It also appears in the duplicate-registration error message.
    /// </summary>
    public string RazonSocial { get; init; } = string.Empty;

    // --- Credenciales de conexión a la BD MySQL ---

    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// 3306 is the standard MySQL port, used when no port is given.
    /// </summary>
    public int Port { get; init; } = 3306;

    public string DatabaseName { get; init; } = string.Empty;

    public string DatabaseUsername { get; init; } = string.Empty;

    /// <summary>
    /// Contraseña MySQL en texto plano.
    /// </summary>
    public string DatabasePassword { get; init; } = string.Empty;

    /// <summary>
    /// Off by default, so it must be set explicitly to encrypt the connection.
    /// </summary>
    public bool UseSsl { get; init; }

    // --- Opcional: licenciamiento centralizado ---

    public string? LicenseApiUrl { get; init; }

    /// <summary>
    /// Used together with LicenseApiUrl; both may be left null when central licensing is not used.
    /// </summary>
    public string? LicenseToken { get; init; }
}
