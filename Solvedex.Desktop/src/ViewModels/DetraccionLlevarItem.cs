using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una detracción detectada en un comprobante lista para llevar al asiento contable: el
/// usuario marca la fila, elige la cuenta de la parte y lee la nota de esa cuenta.
/// </summary>
public sealed partial class DetraccionLlevarItem : ObservableObject
{
    /// <summary>
    /// Stays null until MarkInitial runs, so earlier account changes leave the note as it is.
    /// </summary>
    private string? _cuentaInicial;

    public DetraccionLlevarItem(DetraccionAsientoInput input)
    {
        Input = input;
    }

    public DetraccionAsientoInput Input { get; }

    public string Documento => Input.Documento;
    public string Nombre => Input.Nombre;
    public string Ruc => Input.Ruc;
    /// <summary>
    /// With the invariant culture, 1234.5 shows as "S/ 1,234.50" whatever the user's locale.
    /// </summary>
    public string MontoTexto => "S/ " + Input.Monto.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing date shows a dash instead of an empty cell.
    /// </summary>
    public string FechaTexto => Input.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
    public string Constancia => Input.Constancia;

    /// <summary>Avisa cuando cambia la marca o la cuenta de la fila.</summary>
    public Action<DetraccionLlevarItem>? Changed { get; set; }

    /// <summary>Nombre de una cuenta por código, para anotar la cuenta elegida.</summary>
    public Func<string, string>? NameOf { get; set; }

    /// <summary>Marca el estado con el que se abrió el asiento, para lo que el usuario cambie.</summary>
    public void MarkInitial()
    {
        // Trimmed here because the comparison trims the new value and ignores case, so " 4011" and
        // "4011" count as returning to the initial account.
        _cuentaInicial = CuentaParte.Trim();
        _notaInicial = CuentaNota;
    }

    /// <summary>
    /// Rows start ticked; the toolkit raises OnLlevarChanged only when the value actually changes.
    /// </summary>
    [ObservableProperty] private bool llevar = true;
    [ObservableProperty] private bool listo;

    [ObservableProperty] private string cuentaParte = string.Empty;
    [ObservableProperty] private string cuentaNota = string.Empty;
    [ObservableProperty] private string estado = string.Empty;

    private string _notaInicial = string.Empty;

    partial void OnLlevarChanged(bool value) => Changed?.Invoke(this);

    /// <summary>
    /// NameOf receives the untrimmed value; without NameOf the note becomes only " · elegida aquí".
    /// </summary>
    partial void OnCuentaParteChanged(string value)
    {
        // Si la cuenta vuelve a la inicial se recupera su nota; si no, se anota la elegida.
        if (_cuentaInicial is not null)
            CuentaNota = string.Equals(value.Trim(), _cuentaInicial, StringComparison.OrdinalIgnoreCase)
                ? _notaInicial
                : value.Trim().Length == 0
                    ? "Elige la cuenta"
                    : (NameOf?.Invoke(value) ?? string.Empty) + " · elegida aquí";

        // Raised even before MarkInitial and when the note is unchanged.
        Changed?.Invoke(this);
    }
}
