using System;
using System.Collections.Generic;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>Tabla de origen leída de un Excel o CSV.</summary>
public sealed class SalesSourceTable
{
    /// <summary>
    /// Init-only: a table is built once by the reader and not modified afterwards.
    /// </summary>
    public string FileName { get; init; } = string.Empty;
    public string SheetName { get; init; } = string.Empty;
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each row maps original header text to the raw cell value, which may be null for empty cells.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; init; } = Array.Empty<IReadOnlyDictionary<string, object?>>();

    /// <summary>Número de fila original en el archivo (mismo orden que <see cref="Rows"/>), para reportar errores.</summary>
    public IReadOnlyList<int> RowNumbers { get; init; } = Array.Empty<int>();
}
