using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Recuerda la última cuenta activa durante la sesión.
/// </summary>
public static class BankAccountSelectionMemory
{
    /// <summary>
    /// Static, so it lasts the whole process and is shared; null means no account remembered.
    /// </summary>
    public static Guid? LastAccountId { get; set; }
}

public partial class BankAccountsViewModel : ObservableObject
{
}
