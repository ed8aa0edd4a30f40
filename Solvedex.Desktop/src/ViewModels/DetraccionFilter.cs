using ClosedXML.Excel;
using Solvedex.Application.Reports;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Microsoft.Win32;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Filtro predefinido para el grid de detracciones. Cada instancia es un
/// preset con label visible y el predicado que recibe el doc. Tenerlos
/// como tipo separado permite que el ComboBox del XAML los consuma tal
/// cual.
/// </summary>
public sealed record DetraccionFilter(string Label, Func<FenrinoDetraccionDoc, bool> Predicate)
{
    /// <summary>
    /// Without this override, the record's generated ToString would list both members, delegate
    /// included; the ComboBox calls ToString, so only the label is shown.
    /// </summary>
    public override string ToString() => Label;
}
