using Solvedex.Application.Integrations;
using Solvedex.Application.Utilities.Queries;

namespace Solvedex.Application.Utilities.Updates;

/// <summary>
/// Petición de Utilidades → Actualización: tabla, valores a asignar y filtros.
/// </summary>
public sealed class UpdateDefinition
{
    public string Table { get; set; } = string.Empty;

    /// <summary>
    /// Each assignment is checked against the schema before it becomes an UpdateNewValue.
    /// </summary>
    public List<UpdateAssignment> Assignments { get; set; } = [];

    public List<QueryFilter> Filters { get; set; } = [];

    /// <summary>
    /// Y (true) u O (false) entre los filtros. Por defecto Y.
    /// </summary>
    public bool MatchAll { get; set; } = true;
}

/// <summary>
/// Un nuevo valor ya confirmado contra el esquema: la columna, su clase, el valor y
/// su protección.
///
/// Dos modos avisan de que <see cref="Value"/> <b>no se aplica tal cual</b>:
/// <list type="bullet">
///   <item><description><see cref="UpdateMode.CopyFromColumn"/> — el valor es
///   otra columna <b>de la misma fila</b>.</description></item>
///   <item><description><see cref="UpdateMode.RemoveDigitAt"/> — el valor de la fila
///   se recalcula con <see cref="RemoveDigit"/>.</description></item>
/// </list>
/// </summary>
public sealed record UpdateNewValue(
    string Column,
    ColumnKind Kind,
    object? Value,
    ColumnProtection Protection)
{
    /// <summary>
    /// Modo: para <see cref="UpdateMode.CopyFromColumn"/>, <see cref="SourceColumn"/>
    /// es la columna de la que se copia.
    /// </summary>
    public UpdateMode Mode { get; init; }
    /// <summary>
    /// Used only with CopyFromColumn; ComputeAfter dereferences it without a null check, so it must
    /// be set in that mode.
    /// </summary>
    public string? SourceColumn { get; init; }

    /// <summary>
    /// Solo con <see cref="UpdateMode.RemoveDigitAt"/>: la posición (1..n, empezando
    /// por la izquierda) del carácter que se quita del número. El signo cuenta como
    /// carácter: en -4732.51 la posición 5 es el «2».
    /// </summary>
    public int Position { get; init; }

    /// <summary>
    /// Solo con <see cref="UpdateMode.RemoveDigitAt"/>: los decimales que Fenrino
    /// guarda en la columna.
    /// </summary>
    public int Decimals { get; init; } = 2;

    /// <summary>
    /// ¿El valor depende de la fila, o vale lo mismo para todas?
    /// </summary>
    public bool IsPerRow => Mode is UpdateMode.CopyFromColumn or UpdateMode.RemoveDigitAt;

    /// <summary>
    /// Valor definitivo de esta fila según el modo: lo escrito, la columna copiada o el
    /// número con el carácter quitado.
    /// </summary>
    public object? ComputeAfter(Func<string, object?> before) => Mode switch
    {
        UpdateMode.CopyFromColumn => before(SourceColumn!) is DBNull ? null : before(SourceColumn!),
        UpdateMode.RemoveDigitAt => RemoveDigit(before(Column), Position, Decimals, Column),
        _ => Value
    };

    /// <summary>
    /// Quita del número, escrito con sus decimales, el carácter en la posición pedida y
    /// devuelve el número resultante.
    /// </summary>
    public static decimal RemoveDigit(object? value, int position, int decimals, string column)
    {
        // The row is rejected rather than skipped; a single empty value in the filtered set stops
        // the whole operation.
        if (value is null || value is DBNull)
        {
            throw new QueryValidationException(
                $"«{column}» está vacío en alguna fila: filtra para dejar fuera las filas vacías.");
        }

        // Conversion failures are turned into QueryValidationException so the user sees the column
        // name instead of a raw conversion error.
        decimal numeric;
        try
        {
            numeric = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
            when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new QueryValidationException($"«{column}» no es un número en alguna fila.");
        }

        // Rejects values with more fractional digits than the column holds, for example 1.234 with
        // 2 decimals; formatting with "F2" would round them and the removal would apply to a
        // number that is not the stored one.
        if (decimal.Round(numeric, decimals) != numeric)
        {
            throw new QueryValidationException(
                $"«{column}» tiene un valor con más de {decimals} decimales ({numeric}): no se puede quitar un carácter con seguridad.");
        }

        // With 2 decimals, -4732.51 becomes "-4732.51" (8 characters, positions 1..8); the sign
        // and the point count as characters.
        var baseStr = numeric.ToString("F" + decimals.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        if (position < 1 || position > baseStr.Length)
        {
            throw new QueryValidationException(
                $"«{column}» = {baseStr} tiene {baseStr.Length} caracteres: no existe la posición {position}. "
                + $"Filtra solo las filas que tienen el carácter de más (ej. {column} menor que 0 para quitar el signo).");
        }

        if (baseStr[position - 1] == '.')
        {
            throw new QueryValidationException(
                $"En «{column}» = {baseStr} la posición {position} es el punto decimal: no se puede quitar. Revisa la posición.");
        }

        // Removing position 1 from "-4732.51" gives "4732.51"; removing position 5 gives
        // "-473.51".
        var remaining = baseStr.Remove(position - 1, 1);
        // Occurs when the only character left is removed, for example position 1 of "5" with 0
        // decimals; the result is treated as zero.
        if (remaining is "" or "-")
        {
            remaining = "0";
        }

        // Example: removing the "5" from "5.25" leaves ".25", which becomes "0.25" before parsing.
        if (remaining.StartsWith('.') || remaining.StartsWith("-."))
        {
            remaining = remaining.Replace(".", "0.");
        }

        return decimal.Parse(remaining, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);
    }
}
