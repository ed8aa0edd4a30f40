namespace Solvedex.Persistence;

/// <summary>
/// Normalización de host de base de datos para todos los connection strings de Solvedex.
/// "localhost" puede resolver a ::1 (IPv6) en Windows, donde el servidor puede escuchar solo IPv4.
/// </summary>
public static class DatabaseHostHelper
{
    /// <summary>Host vacío/null/"localhost" → 127.0.0.1 (IPv4 forzado).</summary>
    public static string NormalizeHost(string? host) =>
        string.IsNullOrWhiteSpace(host) || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            ? "127.0.0.1"
            : host;
}
