namespace Solvedex.Desktop.ViewModels;

/// <summary>Un código de las tablas de SUNAT (tipo de comprobante, tipo de documento) con su nombre.</summary>
public sealed record SireCodeOption(string Code, string Name)
{
    /// <summary>Los combos muestran «código - nombre».</summary>
    public override string ToString() => $"{Code} - {Name}";
}
