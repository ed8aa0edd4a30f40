namespace Solvedex.Desktop.ViewModels;

/// <summary>Resultado de la verificación de una empresa.</summary>
public enum CompanyCheckState
{
    /// <summary>
    /// The three states are ordered from healthy to absent.
    /// </summary>
    Ok,
    Warning,
    Missing,
}

/// <summary>Avisos del arranque. Separado de WPF para que el ViewModel
/// (y sus pruebas) no dependan de la interfaz.</summary>
public interface IStartupDialogs
{
    /// <summary>
    /// Kept free of WPF types, so tests can supply a fake without any windows.
    /// </summary>
    void Info(string title, string message);
    void Warning(string title, string message);
    /// <summary>
    /// True means the user accepted.
    /// </summary>
    bool Confirm(string title, string message);
}

/// <summary>
/// Trabajo pesado con barra de progreso y mensaje de estado.
/// </summary>
public delegate Task RunWithProgressHandler(string title,
    Func<IProgress<string>, Task> work);

/// <summary>
/// Consulta varios periodos de un RUC con sus credenciales SOL; devuelve un
/// resultado por periodo.
/// </summary>
public delegate Task<IReadOnlyDictionary<string, (int, string)>> SolFetchManyHandler(string ruc,
    string user, string password, IReadOnlyList<string> periods);
