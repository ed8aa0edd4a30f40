using Solvedex.Domain.Entities;

namespace Solvedex.Persistence.Integrations;

/// <summary>Una empresa del catálogo de FENRINO (EMPRESA.mdh) con los datos para conectarse a su base.</summary>
public sealed class FenrinoCatalogCompany
{
    public string Name { get; init; } = string.Empty;

    public FenrinoDatabaseType Engine { get; init; }

    /// <summary>El catálogo no dice el motor: se dedujo de los datos de conexión.</summary>
    public bool EngineIsGuess { get; init; }

    public string EngineLabel => Engine switch
    {
        FenrinoDatabaseType.Access => "Access",
        FenrinoDatabaseType.SqlServer => "SQL Server",
        _ => "MySQL/MariaDB"
    };

    public string? FilePath { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? DatabaseName { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }

    public override string ToString() => Name;
}

/// <summary>Lo leído del catálogo: las empresas, o el motivo por el que no se pudo leer.</summary>
public sealed class FenrinoCatalogResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Path { get; init; }
    public IReadOnlyList<FenrinoCatalogCompany> Companies { get; init; } = [];
}
