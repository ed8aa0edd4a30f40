using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Gestión multiempresa: lista las empresas dadas de alta y permite entrar a una.
/// El cambio de empresa se delega en <see cref="App"/>.
/// </summary>
public partial class CompaniesAdminView : System.Windows.Controls.UserControl
{
    public CompaniesAdminView(CompaniesAdminViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        KpiVisibility.AttachToggle(KpiToggle, "empresas", KpiPanel);
    }

    private CompaniesAdminViewModel ViewModel => (CompaniesAdminViewModel)DataContext;

    private async void CompaniesAdminView_Loaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void CreateCompanyButton_Click(object sender, RoutedEventArgs e)
    {
        string? createdMessage = null;
        try
        {
            // El ViewModel entrega el scope temporal junto con el ViewModel del diálogo;
            // el using lo mantiene vivo mientras el diálogo esté abierto.
            var (createVm, scope) = ViewModel.CreateNewCompanyViewModel();
            // Disposing the scope after ShowDialog returns releases the services the dialog used,
            // on accept or cancel alike.
            using (scope)
            {
                var window = new NewCompanyWindow(createVm) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true)
                {
                    createdMessage = window.ResultMessage;
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "No se pudo abrir «Crear nueva empresa»");
            ViewModel.ErrorMessage =
                $"No se pudo abrir el formulario de nueva empresa: {ex.GetBaseException().Message}";
            return;
        }

        // Reloading runs outside the try, so a failure there is not reported as the form failing
        // to open.
        if (createdMessage is not null)
        {
            await ViewModel.OnCompanyCreatedAsync(createdMessage);
        }
    }

    // El doble clic en una fila abre la sesión de esa empresa.
    private async void CompanyRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks open a session, and never from the inactive list.
        if (e.ClickCount != 2 || ViewModel.ShowInactive)
        {
            return;
        }

        if ((sender as FrameworkElement)?.DataContext is not CompanyAdminRow row)
        {
            return;
        }

        // Marked handled so the double click does not also reach the row's parent.
        e.Handled = true;
        await OpenSessionAsync(row);
    }

    private async void OpenSessionButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not CompanyAdminRow row)
        {
            return;
        }

        await OpenSessionAsync(row);
    }

    /// <summary>
    /// Abre la sesión de una empresa, con los mismos avisos y bloqueos para el doble
    /// clic y para el botón.
    /// </summary>
    private async Task OpenSessionAsync(CompanyAdminRow row)
    {
        var owner = Window.GetWindow(this);
        // Without an owning window or the App instance there is no shell to switch, so nothing is
        // done.
        if (owner is null || System.Windows.Application.Current is not App app)
        {
            return;
        }

        // Bloqueo duro: si hay un motivo, no se abre la sesión.
        var blocker = ViewModel.GetOpenSessionBlocker(row);
        if (blocker is not null)
        {
            AppDialog.Info(this, blocker, "Solvedex ERP");
            return;
        }

        var mainVm = owner.DataContext as MainViewModel;
        // Falls back to the view model's name when the owner has no MainViewModel.
        var currentName = mainVm?.Session.CompanyRazonSocial ?? ViewModel.CurrentCompanyName;

        // Algún módulo cargando, importando o enviando: no cambiar de empresa a media operación.
        var busyModule = mainVm?.FindBusyModuleTitle(this);
        if (busyModule is not null)
        {
            AppDialog.Warning(this,
                $"«{busyModule}» todavía está trabajando (cargando, importando o enviando). Espera a que termine antes de " +
                $"abrir la sesión de {row.RazonSocial}.", "Solvedex ERP");
            return;
        }

        // Otras ventanas propias de la aplicación que siguen abiertas.
        var modalHost = System.Windows.Application.Current.Windows
            .OfType<Window>()
            .Where(w =>
                w != owner
                && w.IsVisible
                && w is not GuiaWindow
                && w.GetType().Assembly == typeof(CompaniesAdminView).Assembly
                && !string.IsNullOrWhiteSpace(w.Title))
            .Select(w => w.Title)
            .ToList();
        if (modalHost.Count > 0)
        {
            AppDialog.Warning(this,
                "Cierra primero estas ventanas, que todavía trabajan con " + currentName + ":\n• " + string.Join("\n• ", modalHost),
                "Solvedex ERP");
            return;
        }

        var confirm = AppDialog.Confirm(this,
            $"¿Abrir la sesión de {row.RazonSocial}? Se cerrarán las pantallas abiertas de {currentName}.",
            "Abrir sesión de otra empresa");
        if (!confirm)
        {
            return;
        }

        // IsSwitching is cleared in finally so the view never stays stuck busy after an exception.
        ViewModel.IsSwitching = true;
        ViewModel.ErrorMessage = string.Empty;
        var switched = false;
        try
        {
            switched = await app.SwitchCompanyAsync(owner, row.Company);
        }
        catch (Exception ex)
        {
            // The exception is only logged; switched stays false and the message below reports the
            // failure.
            Serilog.Log.Error(ex, "No se pudo abrir la sesión de la empresa {CompanyId}", row.CompanyId);
        }
        finally
        {
            ViewModel.IsSwitching = false;
        }

        if (!switched)
        {
            // El shell se queda en la empresa actual.
            ViewModel.ErrorMessage =
                $"No se abrió la sesión de {row.RazonSocial}: sigues trabajando en {currentName}.";
        }
    }
}
