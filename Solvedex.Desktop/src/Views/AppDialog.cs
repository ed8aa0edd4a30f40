using System.Windows;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Sustituto en estilo Solvedex de <see cref="MessageBox"/>. Todos los avisos, confirmaciones
/// y errores de la app pasan por aquí, así que ninguna ventana vuelve al cuadro de Windows
/// por defecto (icono amarillo de atención, botones del sistema, tipografía de Windows).
/// </summary>
public static class AppDialog
{
    /// <summary>Pregunta Sí / No. Devuelve <c>true</c> si el usuario confirmó.</summary>
    public static bool Confirm(FrameworkElement ownerElement, string message, string title = "Solvedex ERP")
    {
        // Window.GetWindow gives null for an element that is not yet inside a window, in which
        // case the dialog has no owner.
        var dialog = new AppDialogWindow(message, title, AppDialogKind.Question, true)
        {
            Owner = Window.GetWindow(ownerElement),
        };
        // ShowDialog blocks until the dialog closes. Result is false unless the Yes button was
        // pressed, including when the window is closed from the title bar.
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>Mensaje informativo (éxitos, resúmenes). Solo botón Aceptar.</summary>
    public static void Info(FrameworkElement ownerElement, string message, string title = "Solvedex ERP")
        => new AppDialogWindow(message, title, AppDialogKind.Info, false)
        {
            Owner = Window.GetWindow(ownerElement),
        }.ShowDialog();

    /// <summary>Aviso o error que requiere atención. Solo botón Aceptar.</summary>
    public static void Warning(FrameworkElement ownerElement, string message, string title = "Solvedex ERP")
        => new AppDialogWindow(message, title, AppDialogKind.Warning, false)
        {
            Owner = Window.GetWindow(ownerElement),
        }.ShowDialog();
}
