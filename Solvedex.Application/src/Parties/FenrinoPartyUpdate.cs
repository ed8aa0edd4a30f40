namespace Solvedex.Application.Parties;

/// <summary>
/// Datos a escribir en FENRINODESA para un tercero localizado por RUC.
/// Solo se aplican las propiedades que no estén en null.
/// </summary>
public sealed class FenrinoPartyUpdate
{
    /// <summary>
    /// RUC completo de 11 dígitos.
    /// </summary>
    public string Rut { get; init; } = string.Empty;

    /// <summary>
    /// Razón social a escribir en CLIERAZSOC / PROVERAZSOC.
    /// </summary>
    public string? RazonSocial { get; init; }

    /// <summary>
    /// Dirección fiscal a escribir en CLIEDIRE / PROVEDIRE.
    /// </summary>
    public string? Direccion { get; init; }

    /// <summary>
    /// Apellido paterno a escribir en CLIEAPAT / PROVEAPAT. Solo persona natural RUC 10.
    /// </summary>
    public string? ApellidoPaterno { get; init; }

    /// <summary>
    /// Apellido materno a escribir en CLIEAMAT / PROVEAMAT. Solo persona natural RUC 10.
    /// </summary>
    public string? ApellidoMaterno { get; init; }

    /// <summary>
    /// Nombres a escribir en CLIENOMB / PROVENOMB. Solo persona natural RUC 10.
    /// </summary>
    public string? Nombres { get; init; }
}

/// <summary>
/// Resultado de una operación de escritura en FENRINODESA.
/// </summary>
public sealed class FenrinoPartyUpdateResult
{
    /// <summary>
    /// Total de columnas afectadas en todas las tablas.
    /// </summary>
    public int RowsUpdated { get; init; }

    /// <summary>
    /// RUCs que no se localizaron en ninguna de las tablas GENCLI / GENPROV.
    /// </summary>
    public IReadOnlyList<string> NotFound { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Columnas que efectivamente se actualizaron (ej. "GENCLI.CLIERAZSOC", "GENPROV.PROVEDIRE").
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Ruta completa del archivo .bak generado antes de escribir.
    /// </summary>
    public string? BackupPath { get; init; }

    /// <summary>
    /// Ruta completa del log de auditoría .txt (registro local, no afecta FENRINODESA).
    /// </summary>
    public string? AuditPath { get; init; }
}
