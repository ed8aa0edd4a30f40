namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Un solo paso, antes de escribir nada: cuántas filas tocaría, de cuántas serían,
/// cuáles serían las primeras, cuál sería el SQL y qué columnas exigen respetar al cliente.
/// </summary>
public sealed class UpdatePreview
{
    /// <summary>
    /// This is the figure the user later sends back as UpdateExecutionRequest.ExpectedRows.
    /// </summary>
    public required int AffectedRows { get; init; }
    public required int TotalRows { get; init; }

    /// <summary>
    /// Holds only the first rows, not every affected row.
    /// </summary>
    public required System.Data.DataTable Sample { get; init; }

    public required string DisplaySql { get; init; }

    public required string Description { get; init; }

    public bool HasSensitiveColumns { get; init; }

    /// <summary>
    /// Tablas que Fenrino tiene abiertas además de la elegida.
    /// </summary>
    public IReadOnlyList<string> OpenElsewhere { get; init; } = [];

    /// <summary>
    /// Condiciones que avisan de algo sin impedir la aplicación.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Condiciones que impiden aplicar.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; init; } = [];

    /// <summary>Se puede aplicar: no hay bloqueos.</summary>
    public bool CanExecute => Blockers.Count == 0;
}
