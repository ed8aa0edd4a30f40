using System.ComponentModel;
using System.Windows;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Ventana modal del alta de una empresa nueva: su <see cref="DataContext"/> es el mismo
/// <see cref="CompanySelectionViewModel"/> de la ventana de login, así que el formulario
/// encuentra las mismas propiedades — <c>CatalogCompanies</c> (la lista
/// que alimenta el buscador del catálogo) y <c>CreateCompanyCommand</c> (el comando que lee
/// la contraseña de la caja del formulario). Al crearse la empresa, la ventana se cierra
/// con el mensaje de éxito en <see cref="ResultMessage"/>.
/// </summary>
public partial class NewCompanyWindow : Window
{
    private readonly CompanySelectionViewModel _viewModel;

    public NewCompanyWindow(CompanySelectionViewModel viewModel)
    {
        InitializeComponent();
        // Kept in a field because OnClosing and OnClosed need it after construction.
        _viewModel = viewModel;
        DataContext = viewModel;

        // El ViewModel avisa cuando el alta terminó bien; la ventana se cierra con el mensaje.
        viewModel.CompanyCreated += OnCompanyCreated;

        // Al abrirse, si la lista del catálogo está vacía, se intenta cargar.
        Loaded += (_, _) =>
        {
            // A catalogue already loaded by the host view model is reused, not reloaded.
            if (viewModel.CatalogCompanies.Count == 0)
            {
                viewModel.LoadCatalog();
            }
        };
    }

    /// <summary>
    /// Mensaje de éxito del alta; queda nulo si la ventana se cerró sin crear la empresa.
    /// </summary>
    public string? ResultMessage { get; private set; }

    private void OnCompanyCreated(object? sender, string message)
    {
        ResultMessage = message;
        // Setting DialogResult closes the modal window. ResultMessage is set first, so OnClosing
        // sees it and does not block the close.
        DialogResult = true;
    }

    /// No deja cerrar la ventana a media alta: mientras una creación siga en curso,
    /// <c>IsBusy</c> bloquea Escape o la X.
    protected override void OnClosing(CancelEventArgs e)
    {
        // A close is cancelled only while work is running and no result has arrived. Once the
        // success message exists, the window may close even if IsBusy is still true.
        if (_viewModel.IsBusy && ResultMessage is null)
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The view model outlives this window, so the handler is removed here. Otherwise a later
        // creation would call into a closed window and keep it alive.
        _viewModel.CompanyCreated -= OnCompanyCreated;
        base.OnClosed(e);
    }
}
