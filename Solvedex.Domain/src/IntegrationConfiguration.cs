using Solvedex.Domain.Common;

namespace Solvedex.Domain.Entities;

/// <summary>
/// Connection and credential settings for one external system, selected by SystemKey.
/// </summary>
public class IntegrationConfiguration : AuditableEntity
{
    public Guid Id { get; set; }
    public IntegrationSystemKey SystemKey { get; set; }   // Extensible para múltiples sistemas
    public bool IsEnabled { get; set; }

    // Contable
    public AccountingSystemKey AccountingSystem { get; set; }
    /// <summary>
    /// Decides whether Host, Port and DatabaseName or FilePath is used to connect.
    /// </summary>
    public FenrinoDatabaseType? DatabaseType { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? DatabaseName { get; set; }
    public string? DatabaseUsername { get; set; }
    public string? FilePath { get; set; }          // Access: .mdb-. SqlServer: path UNC opcional
    public string? NetworkUsername { get; set; }    // Access or SqlServer: SMB credentials for UNC path
    public string? NetworkPasswordProtected { get; set; }  // Password protegida con DPAPI

    // SUNAT / SIRE
    public string? Ruc { get; set; }

    /// <summary>
    /// Login name only; secrets are looked up through CredentialKey.
    /// </summary>
    public string? PortalUsername { get; set; }

    // SUNAT SOL
    public string? ApiEndpoint { get; set; }

    // Credentials are stored in SecureCredentialStore, not in this table.
    public string CredentialKey { get; set; } = string.Empty;

    // Status
    public DateTime? LastTestedAt { get; set; }
    /// <summary>
    /// Null when the connection has never been tested.
    /// </summary>
    public bool? LastTestSucceeded { get; set; }
    public string? LastTestMessage { get; set; }
}
