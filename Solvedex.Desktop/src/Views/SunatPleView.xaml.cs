/*
 * Backs the PLE view by giving its view model two prompts: one marks a period as filed with an
 * optional receipt file, and one locates the SUNAT PLE program. The first Loaded event runs the
 * full load command, and later Loaded events only re-read preferences.
 */
using System.Windows;
using System.Windows.Controls;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.ViewModels;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

public partial class SunatPleView : UserControl
{
    /// <summary>
    /// This flag separates the first Loaded event from later ones, such as when the user returns to
    /// the tab.
    /// </summary>
    private bool _loaded;

    public SunatPleView(SunatPleViewModel viewModel)
    {
        InitializeComponent();
        KpiVisibility.AttachToggle(KpiToggle, "ple", KpiPanel);
        DataContext = viewModel;
        viewModel.RequestConstanciaFile = AskConstanciaFile;
        viewModel.RequestPleProgramFile = AskPleProgram;
    }

    private SunatPleViewModel ViewModel => (SunatPleViewModel)DataContext;

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Primera vez: carga todo. Después (al volver a la pestaña): solo relee las preferencias.
        if (_loaded)
        {
            ViewModel.ReloadPreferences();
            return;
        }
        _loaded = true;
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Works in two steps. Declining the question returns (false, null). Confirming and then
    /// cancelling the file picker returns (true, null), so the period is still marked without a
    /// file.
    /// </summary>
    private (bool Confirmed, string? File) AskConstanciaFile()
    {
        if (!AppDialog.Confirm(this,
            "¿Ya enviaste los libros con el PLE de SUNAT y tienes la constancia de recepción?\n\nPulsa «Sí» para marcar el periodo como presentado (luego podrás elegir el PDF de la constancia).",
            "Solvedex ERP"))
            return (false, null);

        var dialog = new OpenFileDialog
        {
            Title = "Constancia de recepción del PLE (opcional — Cancelar para marcar sin archivo)",
            Filter = "Constancia (*.pdf;*.png;*.jpg)|*.pdf;*.png;*.jpg|Todos los archivos (*.*)|*.*",
        };
        return (true, dialog.ShowDialog() == true ? dialog.FileName : null);
    }

    /// <summary>
    /// Returns null if the user declines the question or cancels the picker, and the chosen path
    /// otherwise.
    /// </summary>
    private string? AskPleProgram()
    {
        if (!AppDialog.Confirm(this,
            "No se encontró el programa PLE de SUNAT en esta PC.\n\n¿Quieres indicar dónde está? Solvedex lo recordará para las próximas veces.\n(Suele estar en el escritorio o en el menú Inicio como «PLE» o «Programa de Libros Electrónicos»).",
            "Solvedex ERP"))
            return null;

        var dialog = new OpenFileDialog
        {
            Title = "Programa PLE de SUNAT",
            Filter = "Programa o acceso directo (*.exe;*.jar;*.bat;*.lnk)|*.exe;*.jar;*.bat;*.lnk|Todos los archivos (*.*)|*.*",
            DereferenceLinks = false, // devuelve el acceso directo mismo, para abrirlo igual que hace el escritorio
        };
        // Passing the owner window makes this picker modal to the view's window.
        return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
    }
}
