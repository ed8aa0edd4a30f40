using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Solvedex.Desktop.Services;

/// <summary>Hace que Intro confirme el texto escrito en las cajas que actualizan al perder el foco.</summary>
public static class EnterCommitsBinding
{
    /// <summary>
    /// Guards against registering twice, because a second class handler would run UpdateSource
    /// twice for each Enter.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;
        // A class handler on the preview event covers every TextBox in the application, including
        // ones created later.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown));
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Multiline boxes keep Enter as a new line, so their text is not pushed to the source
        // there.
        if (e.Key != Key.Enter || sender is not TextBox textBox || textBox.AcceptsReturn)
        {
            return;
        }

        var expression = textBox.GetBindingExpression(TextBox.TextProperty);
        // Only LostFocus bindings (including Default, which is LostFocus for Text) are pushed;
        // PropertyChanged bindings are already up to date, and Explicit bindings are left to their own code.
        if (expression?.ParentBinding?.UpdateSourceTrigger is UpdateSourceTrigger.LostFocus or UpdateSourceTrigger.Default)
        {
            expression.UpdateSource();
        }
    }
}
