/*
 * Shows a modal message window whose XAML binds to its own get-only properties. The constructor
 * chooses the confirm label from whether a cancel button is shown, and the icon and colours from
 * the kind. The Yes and No handlers set Result and DialogResult, which closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Diálogo de mensaje de marca. Sustituye a <see cref="MessageBox"/>
/// nativo para que ningún aviso se vea como Windows por defecto.
/// </summary>
public partial class AppDialogWindow : Window
{
    public string DisplayTitle { get; }
    public string Message { get; }
    public string IconName { get; }
    public Color IconColorHex { get; }
    public Color IconBackgroundHex { get; }
    public bool ShowCancel { get; }
    public string ConfirmText { get; }

    /// <summary>
    /// Defaults to false, so closing the window any way other than Yes counts as not confirmed.
    /// </summary>
    public bool Result { get; private set; }

    public AppDialogWindow(string message, string title, AppDialogKind kind, bool showCancel)
    {
        DisplayTitle = title;
        Message = message;
        ShowCancel = showCancel;
        // AppDialog.Confirm passes true and gets "Sí"; Info and Warning pass false and get
        // "Aceptar".
        ConfirmText = showCancel ? "Sí" : "Aceptar";

        (IconName, IconColorHex, IconBackgroundHex) = kind switch
        {
            AppDialogKind.Question => ("Solid_CircleQuestion",    Color.FromRgb(0x14, 0x80, 0x7A), Color.FromArgb(0x22, 0x14, 0x80, 0x7A)),
            AppDialogKind.Warning  => ("Solid_TriangleExclamation", Color.FromRgb(0xC0, 0x39, 0x2B), Color.FromArgb(0x22, 0xC0, 0x39, 0x2B)),
            _                       => ("Solid_CircleInfo",        Color.FromRgb(0x14, 0x80, 0x7A), Color.FromArgb(0x22, 0x14, 0x80, 0x7A)),
        };

        InitializeComponent();
        // Every bound property is assigned above, before bindings resolve against this instance.
        DataContext = this;
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Result = true;
        // Setting DialogResult on a window opened with ShowDialog closes it and ends the
        // ShowDialog call.
        DialogResult = true;
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Result = false;
        DialogResult = false;
    }
}
