/*
 * Declares the observable state of the SIRE view model: busy and progress display, credential
 * status text, proposal flags, reconciliation counts and amounts, and the list filter and search
 * text. The toolkit's source generator turns each field into a public property that raises a
 * change notification when set. Each NotifyPropertyChangedFor attribute also raises a notification
 * for a named dependent property whenever its field changes, so bound views refresh those values
 * too.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Solvedex.Desktop.ViewModels;

public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>
    /// Setting IsBusy also raises a change for IsIdle, so bindings on both stay in step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isBusy;

    [ObservableProperty]
    private string progressMessage = "Listo.";

    [ObservableProperty]
    private double progressValue;

    /// <summary>
    /// Starts at 1, not 0, so a bar bound to ProgressValue and ProgressMax has a nonzero range
    /// before any work sets it.
    /// </summary>
    [ObservableProperty]
    private double progressMax = 1;

    [ObservableProperty]
    private bool progressIndeterminate;

    [ObservableProperty]
    private string progressPercentText = string.Empty;

    [ObservableProperty]
    private bool isCredentialsExpanded;

    [ObservableProperty]
    private bool credentialsComplete;

    [ObservableProperty]
    private string credentialsStatus = "Pega tus credenciales. La clave se guarda cifrada en tu equipo; la contraseña SUNAT no se conserva.";

    [ObservableProperty]
    private string credentialsSummary = "Credenciales sin configurar — expande para cargar tu RUC, Client ID y Client Secret.";

    [ObservableProperty]
    private string clientSecretPlaceholder = "Pega la clave secreta de la aplicación API";

    /// <summary>
    /// Nullable: it stays null until a value is assigned, and otherwise holds true or false.
    /// </summary>
    [ObservableProperty]
    private bool? lastTestSucceeded;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool statusIsError;

    [ObservableProperty]
    private bool hasProposal;

    /// <summary>
    /// A change here also notifies EmptyTitle and EmptyHint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyTitle))]
    [NotifyPropertyChangedFor(nameof(EmptyHint))]
    private bool proposalDownloaded;

    [ObservableProperty]
    private bool fenrinoAvailable;

    /* ── Conciliación: totales ─────────────────────────────────────────────── */

    [ObservableProperty]
    private int countTotal;

    [ObservableProperty]
    private int countCoinciden;

    [ObservableProperty]
    private int countDiferencias;

    [ObservableProperty]
    private int countSoloSunat;

    [ObservableProperty]
    private int countSoloFenrino;

    /// <summary>
    /// Both SUNAT and Fenrino totals notify DifTotal, so it refreshes when either side changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifTotal))]
    private decimal totalSunat;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifTotal))]
    private decimal totalFenrino;

    [ObservableProperty]
    private int countWithXml;

    [ObservableProperty]
    private int countOtroMes;

    [ObservableProperty]
    private int countObservaciones;

    /// <summary>
    /// Each base field notifies DifBase, so it refreshes when either side changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifBase))]
    private decimal baseSunat;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifBase))]
    private decimal baseFenrino;

    /// <summary>
    /// Each IGV field notifies DifIgv, so it refreshes when either side changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifIgv))]
    private decimal igvSunat;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifIgv))]
    private decimal igvFenrino;

    [ObservableProperty]
    private SireStatusFilter selectedFilter = SireStatusFilter.All;

    [ObservableProperty]
    private string searchText = string.Empty;
}
