namespace Solvedex.Desktop.ViewModels
{
    /// <summary>
    /// Una tabla vinculable desde un alias, con la columna por la que entra.
    /// </summary>
    /// <param name="FromAlias">El alias del salto que se amplía, por ejemplo "p".</param>
    /// <param name="FromColumn">La columna de ese alias, por ejemplo "proId".</param>
    /// <param name="Table">La tabla a la que se llega, por ejemplo TBLPRODUCTOS.</param>
    /// <param name="ToColumn">La columna de esa tabla por la que entra.</param>
    /// <param name="Label">Cómo se lee la unión, por ejemplo "p.proId = ?.papId".</param>
    public sealed record QueryJoinSuggestion(
        string FromAlias,
        string FromColumn,
        string Table,
        string ToColumn,
        string Label);
}
