using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Solvedex.Persistence.Integrations;
using Microsoft.Win32;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Panel modular de alta de empresa. Entrega el resultado al ViewModel que lo aloja
/// (<see cref="CompanySelectionViewModel"/>) para que sea él quien le pregunte al usuario que
/// quiere hacer una vez creada la empresa (entrar ahora o volver a la lista).
/// </summary>
public partial class NewCompanyForm : UserControl
{
    private const string DefaultFenriNoPath = "C:\\fenrino";

    public NewCompanyForm()
    {
        InitializeComponent();
    }

    private CompanySelectionViewModel ViewModel => (CompanySelectionViewModel)DataContext;

    /// Ventana que contiene el formulario, para anclar los cuadros de diálogo de abrir y
    /// guardar archivo.
    private Window? OwnerWindow => Window.GetWindow(this);

    private void CreateCompanyButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CreateCompanyCommand.Execute(NewCompanyPasswordBox.Password);
    }

    /// Deja al usuario elegir otro archivo para cargar el catálogo. Si el archivo trae
    /// empresas, recuerda la ruta para futuras búsquedas del catálogo.
    private void BrowseCatalogButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Catálogo de empresas de FENRINO (EMPRESA.mdh)|EMPRESA.mdh;*.mdh|Todos los archivos (*.*)|*.*",
            Title = "Selecciona el archivo EMPRESA.mdh de FENRINO"
        };
        // The fixed folder is used only if it exists. Otherwise the dialog picks its own starting
        // folder.
        if (Directory.Exists(DefaultFenriNoPath))
        {
            dialog.InitialDirectory = DefaultFenriNoPath;
        }

        if (dialog.ShowDialog(OwnerWindow) != true)
        {
            return;
        }

        ViewModel.LoadCatalog(dialog.FileName);
        // The path is remembered only when loading produced companies. A file that yields no
        // companies is not kept.
        if (ViewModel.CatalogCompanies.Count > 0)
        {
            FenrinoCompanyCatalog.RememberPath(dialog.FileName);
        }
    }

    /// Deja dar a mano el archivo donde queda la base de datos de la empresa: el operador
    /// puede escoger un archivo existente o simplemente escribir un nombre nuevo en la carpeta que
    /// quiera.
    private void ChooseCompanyAccessFileButton_Click(object sender, RoutedEventArgs e)
    {
        // The folder of a path already chosen is reused. With an empty path there is none, and the
        // common application data folder is used instead.
        var currentDirectory = string.IsNullOrWhiteSpace(ViewModel.NewFilePath) ? null : Path.GetDirectoryName(ViewModel.NewFilePath);
        // Every run of characters outside A–Z, a–z, 0–9 and "_" becomes a single "_". Example:
        // "Comercial Sur S.A." gives "Comercial_Sur_S_A_.accdb", and "Peña" gives "Pe_a".
        var suggestedName = string.IsNullOrWhiteSpace(ViewModel.NewRazonSocial)
            ? "empresa.accdb"
            : Regex.Replace(ViewModel.NewRazonSocial, "[^A-Za-z0-9_]+", "_") + ".accdb";

        // OverwritePrompt is off because choosing an existing .accdb is a valid answer, not an
        // accident.
        var dialog = new SaveFileDialog
        {
            Title = "Elegí (o creá) el archivo de base de datos de la empresa",
            Filter = "Base de datos de Access (*.accdb)|*.accdb",
            FileName = suggestedName,
            InitialDirectory = currentDirectory is not null && Directory.Exists(currentDirectory)
                ? currentDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            OverwritePrompt = false
        };

        if (dialog.ShowDialog(OwnerWindow) == true)
        {
            ViewModel.SetFilePathManually(dialog.FileName);
        }
    }
}
