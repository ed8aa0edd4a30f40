/*
 * Data shapes exchanged by the accounting integration: an open-item row read from the accounting
 * system, a read view of an integration's configuration, the request that saves one, and the
 * results of a connection test and a plan preview. The read view carries only HasCredential and
 * HasNetworkPassword flags, while the save request carries Credential and NetworkPassword as text.
 */
using Solvedex.Domain.Entities;

namespace Solvedex.Application.Integrations;

/// <summary>
/// Tc and Cc default to null, so a row can be built from the first thirteen values alone.
/// </summary>
public record FenrinoOpenItemRow(
    string Rut,
    string Cuenta,
    string Numero,
    decimal Debe,
    decimal Haber,
    string Glosa,
    string Doc,
    DateTime? Fecha,
    DateTime? FechaDoc,
    DateTime? FechaVenc,
    string Vou,
    string Moneda,
    string RazonSocial,
    decimal? Tc = null,
    string? Cc = null);

/// <summary>
/// Connection and portal fields are all nullable, so one shape serves configurations that set only
/// some of them.
/// </summary>
public class IntegrationConfigurationDto
{
    public Guid Id { get; init; }
    public IntegrationSystemKey SystemKey { get; init; }
    public bool IsEnabled { get; init; }

    public AccountingSystemKey AccountingSystem { get; init; }

    public FenrinoDatabaseType? DatabaseType { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? DatabaseName { get; init; }
    public string? DatabaseUsername { get; init; }
    public string? FilePath { get; init; }

    public string? Ruc { get; init; }
    public string? PortalUsername { get; init; }
    public string? ApiEndpoint { get; init; }

    /// <summary>
    /// Tells whether a credential is stored; this type has no property holding the credential
    /// itself.
    /// </summary>
    public bool HasCredential { get; init; }

    public string? NetworkUsername { get; init; }
    public bool HasNetworkPassword { get; init; }

    /// <summary>
    /// The three test fields are nullable and can stay empty when no test result has been set.
    /// </summary>
    public DateTime? LastTestedAt { get; init; }
    public bool? LastTestSucceeded { get; init; }
    public string? LastTestMessage { get; init; }
}

public class SaveIntegrationConfigurationRequest
{
    /// <summary>
    /// The required modifier makes every object initializer set SystemKey; all other properties may
    /// be omitted.
    /// </summary>
    public required IntegrationSystemKey SystemKey { get; init; }
    public bool IsEnabled { get; init; }

    public AccountingSystemKey AccountingSystem { get; init; }

    public FenrinoDatabaseType? DatabaseType { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? DatabaseName { get; init; }
    public string? DatabaseUsername { get; init; }
    public string? FilePath { get; init; }

    public string? Ruc { get; init; }
    public string? PortalUsername { get; init; }
    public string? ApiEndpoint { get; init; }

    /// <summary>
    /// Credential and NetworkPassword travel here as text, while the read view exposes only
    /// HasCredential and HasNetworkPassword.
    /// </summary>
    public string? Credential { get; init; }

    public string? NetworkUsername { get; init; }
    public string? NetworkPassword { get; init; }
}

public class TestConnectionResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}

public class FenrinoPlanPreviewResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;

    public int TotalRowCountApprox { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a failed preview still gives non-null lists to
    /// enumerate.
    /// </summary>
    public IReadOnlyList<string> ColumnNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string[]> SampleRows { get; init; } = Array.Empty<string[]>();
}
