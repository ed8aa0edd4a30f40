using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Utilities.VouImport;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Opción de FENRINO (origen o registro) para el combo: código + descripción.</summary>
public sealed record CodeOption(string Code, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Línea de subdiarios del VOU para elegir el origen de FENRINO (<c>01</c>…) y, si el subdiario son
/// compras o ventas, el libro de <c>CON_MOVI</c> (<c>RC/RCMES</c> o <c>RV/RVMES</c>) — sin este último
/// los asientos no llevan base ni IGV. El código es el mismo número del subdiario por defecto
/// (<c>suggestion</c>), pero cada cliente configura su propio plan: confirmar o corregir depende del sistema.
/// </summary>
public partial class VouSubdiarioRow : ObservableObject
{
    private bool _settingSuggestion;

    public VouSubdiarioRow(VouSubdiarioInfo info)
    {
        Info = info;
    }

    /// <summary>
    /// Origen propuesto: solo se muestra como valor inicial,
    /// con la marca <see cref="IsSuggested"/> para que sea evidente que hay que confirmarlo.
    /// </summary>
    public void Suggest(CodeOption option)
    {
        // Raised so the generated OnSelectedOrigenChanged does not clear IsSuggested while the
        // proposal itself is being set; reset in finally so a throwing handler cannot leave every
        // later user choice treated as a suggestion.
        _settingSuggestion = true;
        try
        {
            SelectedOrigen = option;
            // Set after SelectedOrigen: assigning the origin first would otherwise leave the flag
            // true only because of this line, never cleared by the change hook.
            IsSuggested = true;
        }
        finally
        {
            _settingSuggestion = false;
        }
    }

    public VouSubdiarioInfo Info { get; }

    /// <summary>Código de FENRINO por defecto: el mismo número del subdiario del VOU.</summary>
    public string Subdiario => Info.Subdiario;

    public string Detail => $"{Info.Vouchers} asientos · {Info.Lines} líneas · cuentas {Info.Accounts}";

    public string SampleGlosa => Info.SampleGlosa;

    /// <summary>
    /// An option whose Code is empty counts as unassigned, so a blank combo entry still yields
    /// "Error".
    /// </summary>
    public bool IsAssigned => SelectedOrigen is { Code.Length: > 0 };

    private bool HasLibro => SelectedLibro is { Code.Length: > 0 };

    [RelayCommand]
    private void ConfirmSuggestion() => IsSuggested = false;

    /// <summary>Ok · Warning (sin registro pese a tener IGV, o propuesta sin confirmar) · Error (sin origen).</summary>
    public string State
    {
        get
        {
            if (!IsAssigned) return "Error";
            // Order matters: a missing origin outranks everything, and StateMessage checks
            // IsSuggested before !HasLibro, so a suggested row without a register shows the
            // suggestion text.
            if (IsSuggested || (!HasLibro && Info.IgvLines > 0)) return "Warning";
            // A register chosen for a group with no IGV lines also warns; StateMessage reaches its
            // last "Warning" arm only in this case.
            if (HasLibro && Info.IgvLines == 0) return "Warning";
            return "Ok";
        }
    }

    public string StateMessage => State switch
    {
        "Error" => Info.Vouchers == 1
            ? "Falta elegir el origen de FENRINO: este asiento no se exportará ni se enviará."
            : $"Falta elegir el origen de FENRINO: estos {Info.Vouchers} asientos no se exportarán ni se enviarán.",
        "Warning" when IsSuggested
            => $"Propuesto: origen {SelectedOrigen?.Code} de FENRINO (mismo número que el subdiario). Confírmalo o cámbialo: en el sistema del cliente el mismo número puede ser otro libro.",
        "Warning" when !HasLibro
            => $"Tiene {Info.IgvLines} líneas de IGV: si son compras o ventas, elige el registro para que lleven la base y el IGV.",
        "Warning"=> "Elegiste un registro, pero estos asientos no tienen líneas de IGV: no irán al registro de compras/ventas.",
        _ => string.Empty
    };

    [ObservableProperty]
    private CodeOption? selectedOrigen;

    [ObservableProperty]
    private CodeOption? selectedLibro;

    [ObservableProperty]
    private bool isSuggested;

    /// <summary>La propuesta es editable: en cuanto el usuario elige otra cosa deja de ser una sugerencia.</summary>
    partial void OnSelectedOrigenChanged(CodeOption? value)
    {
        // Any user change, even reselecting the same code after a suggestion, ends the suggested
        // state.
        if (!_settingSuggestion)
            IsSuggested = false;

        // State and StateMessage are computed, so every input they read must raise their change
        // notifications by hand.
        OnPropertyChanged(nameof(IsAssigned));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StateMessage));
    }

    /// <summary>El registro influye en el estado; se rechequea.</summary>
    partial void OnSelectedLibroChanged(CodeOption? value)
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StateMessage));
    }

    partial void OnIsSuggestedChanged(bool value)
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StateMessage));
    }
}
