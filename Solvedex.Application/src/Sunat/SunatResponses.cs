/*
 * Data shapes for SUNAT credentials and operation results, plus mappings from a SIRE book to its
 * codes and labels. SunatCredentialsInfo reports only whether secrets exist, while
 * SaveSunatCredentialsRequest carries new values. SireBookExtensions returns the sales value for
 * SireBook.Ventas and the purchase value for any other.
 */
namespace Solvedex.Application.Sunat;

/// <summary>Credenciales SUNAT visibles (los secretos nunca se devuelven, solo si existen).</summary>
public sealed class SunatCredentialsInfo
{
    public string Ruc { get; init; } = string.Empty;
    public string SolUser { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public bool HasSolPassword { get; init; }
    public bool HasClientSecret { get; init; }
    public string ApiBaseUrl { get; init; } = string.Empty;
    public DateTime? LastTestedAt { get; init; }
    public bool? LastTestSucceeded { get; init; }
    public string? LastTestMessage { get; init; }

    /// <summary>
    /// Complete only with an 11-character RUC, a user and a client id set, and both secrets stored;
    /// a stored secret is known here only through the Has flags.
    /// </summary>
    public bool IsComplete =>
        Ruc.Length == 11 && SolUser.Length > 0 && ClientId.Length > 0 && HasSolPassword && HasClientSecret;
}

public sealed class SaveSunatCredentialsRequest
{
    public required string Ruc { get; init; }
    public required string SolUser { get; init; }
    public required string ClientId { get; init; }
    /// <summary>Vacío = mantener el guardado.</summary>
    public string? SolPassword { get; init; }
    /// <summary>Vacío = mantener el guardado.</summary>
    public string? ClientSecret { get; init; }
    public string? ApiBaseUrl { get; init; }
}

public sealed class SunatOperationResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;

    public static SunatOperationResult Ok(string message) => new() { Succeeded = true, Message = message };
    public static SunatOperationResult Fail(string message) => new() { Succeeded = false, Message = message };
}

public static class SireBookExtensions
{
    /// <summary>
    /// Each mapping tests only for Ventas, so any other SireBook value, not just the purchase book,
    /// gets the purchase code, segment, folder, letter or label.
    /// </summary>
    public static string CodLibro(this SireBook book) => book == SireBook.Ventas ? "140000" : "080000";
    public static string ApiSegment(this SireBook book) => book == SireBook.Ventas ? "rvie" : "rce";
    public static string FolderName(this SireBook book) => book == SireBook.Ventas ? "RVIE" : "RCE";
    public static string FenrinoTl(this SireBook book) => book == SireBook.Ventas ? "V" : "C";
    public static string DisplayName(this SireBook book) => book == SireBook.Ventas ? "Ventas (RVIE)" : "Compras (RCE)";
}
