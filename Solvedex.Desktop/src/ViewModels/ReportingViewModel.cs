using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Reports;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Tab in the reports view.</summary>
public sealed partial class ReportTab : ObservableObject
{
    public ReportTab(string label, string key)
    {
        Label = label;
        Key = key;
    }

    public string Label { get; }
    public string Key { get; }
    /// <summary>
    /// The generated IsSelected property raises change notification, so the view can restyle the
    /// tab when selection moves.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

/// <summary>Report item in the selectable catalog.</summary>
public sealed partial class ReportItem : ObservableObject
{
    public ReportItem(ReportDefinition definition)
    {
        Definition = definition;
    }

    /// <summary>
    /// Display properties read through to this definition on each access rather than copying its
    /// values.
    /// </summary>
    public ReportDefinition Definition { get; }
    public string Title => Definition.Title;
    public string Description => Definition.Description;
    public string Icon => Definition.Icon;
    /// <summary>
    /// The catalog's "Sistema" module is displayed as "Solvedex"; any other module name passes
    /// through unchanged.
    /// </summary>
    public string Module => Definition.Module == "Sistema" ? "Solvedex" : Definition.Module;
    /// <summary>
    /// Only the UsesFenrino flag decides the source label, so every report without it is shown as
    /// internal "Solvedex".
    /// </summary>
    public string Source => Definition.UsesFenrino ? "FENRINO" : "Solvedex";
    [ObservableProperty]
    private bool isSelected;
}

/// <summary>Grouped report list.</summary>
public sealed record ReportListGroup(
    string Title,
    IReadOnlyList<ReportItem> Items);

/// <summary>Currency option used in reports.</summary>
public sealed record ReportCurrencyOption(
    string Code,
    string Label);

/// <summary>Selectable month option.</summary>
public sealed record ReportMonthOption(
    DateTime Start,
    string Label);

/// <summary>Selectable exchange rate option.</summary>
public sealed record ReportRateOption(
    decimal Rate,
    string Label);

/// <summary>KPI summary card.</summary>
public sealed record KpiCard(
    string Label,
    string Value,
    string Hint,
    string Color);

/// <summary>Summary total item.</summary>
public sealed record TotalItem(string Label, string Value);
