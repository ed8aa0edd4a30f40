using System.Windows;
using System.Windows.Controls;

namespace Solvedex.Desktop.Views;

/// <summary>Qué icono y tono pide el aviso.</summary>
public enum AppDialogKind
{
    Info,
    Question,
    Warning,
}

/// <summary>Tipo de filtro de una columna del grid.</summary>
public enum GridFilterKind
{
    /// <summary>
    /// None means the column offers no filter.
    /// </summary>
    None,
    Text,
    Date,
    Amount,
}
