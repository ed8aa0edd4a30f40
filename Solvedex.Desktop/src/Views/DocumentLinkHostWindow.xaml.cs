using System.Windows;
using System.Windows.Controls;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Ventana que aloja la bandeja de CxC o CxP para vincular varios movimientos a sus documentos.
/// </summary>
public partial class DocumentLinkHostWindow : Window
{
    public DocumentLinkHostWindow(UserControl host, string title, string subtitle, Window? owner)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        Owner = owner;
        HostContent.Content = host;
        // The view comes from the container and may be shown elsewhere later, so it is released
        // when the window closes.
        Closed += (_, _) => HostContent.Content = null;
    }
}
