using Solvedex.Application.Utilities.Queries;
namespace Solvedex.Desktop.ViewModels
{
    /// <summary>Un tipo de salto, con cómo se muestra.</summary>
    public sealed record QueryJoinKindOption(JoinKind Kind, string Label)
    {
        /// <summary>
        /// Lets the combo box show the label without a display template.
        /// </summary>
        public override string ToString() => Label;
    }
}
