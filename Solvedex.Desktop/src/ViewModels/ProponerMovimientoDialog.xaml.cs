/*
 * Supplies the pieces of the linking panel. PanelDocumentRow wraps one open document with
 * ready-made display text and a checkbox that reports each change back to its owner through a
 * callback. PanelPreviewLine is an immutable preview line with an optional Debe or Haber amount.
 * QuickAdjustmentOption pairs a name, a percentage and an account with an editable value, a
 * checked flag and a DeductionInputRow link that other code assigns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using Solvedex.Application.Reconciliation;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila del panel de vinculación: envuelve un documento abierto y permite
/// seleccionarlo con un checkbox.
/// </summary>
public partial class PanelDocumentRow : ObservableObject
{
    private readonly Action _onCheckedChanged;

    public PanelDocumentRow(OpenDocumentSearchResultDto document, int recommendedRank, Action onCheckedChanged)
    {
        Document = document;
        RecommendedRank = recommendedRank;
        _onCheckedChanged = onCheckedChanged;
        // Remaining is the absolute balance minus what is already linked, never below zero: a
        // balance of -500 with 200 linked gives 300, and 200 linked against 150 gives 0. It is
        // computed once here.
        Remaining = Math.Max(0m, Math.Abs(document.Balance) - document.AlreadyLinkedAmount);
    }

    public OpenDocumentSearchResultDto Document { get; }

    public int RecommendedRank { get; }

    public decimal Remaining { get; }

    public string Title => string.IsNullOrWhiteSpace(Document.DocumentTypeCode)
        ? Document.DocumentNumber
        : $"{Document.DocumentTypeCode} {Document.DocumentNumber}";

    public string PartyText => string.IsNullOrWhiteSpace(Document.PartyCode)
        ? Document.PartyName
        : $"{Document.PartyName} · {Document.PartyCode}";

    public string DueText => Document.DueDate is { } due ? $"vence {due:dd/MM/yyyy}" : string.Empty;

    /// <summary>
    /// Any confidence value outside the three listed ones shows no text.
    /// </summary>
    public string ConfidenceText => Document.Confidence switch
    {
        SuggestionConfidence.High => "Confianza alta",
        SuggestionConfidence.Medium => "Confianza media",
        SuggestionConfidence.Low => "Confianza baja",
        _ => string.Empty
    };

    public bool IsHighConfidence => Document.Confidence == SuggestionConfidence.High;

    public string ReasonText => Document.MatchReason ?? string.Empty;

    [ObservableProperty]
    private bool isChecked;

    /// <summary>
    /// Runs the owner's callback after each real change of IsChecked, whether the user or code set
    /// it; setting the same value again does not call it.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _onCheckedChanged();
}

public sealed record PanelPreviewLine(string Account, string Detail, decimal? Debe, decimal? Haber);

/// <summary>
/// Opción de ajuste rápido que aparece como chip en la cabecera de la propuesta:
/// un nombre, un porcentaje y la cuenta con la que se agrega como ajuste.
/// </summary>
public partial class QuickAdjustmentOption : ObservableObject
{
    public QuickAdjustmentOption(string name, decimal percent, string accountCode)
    {
        Name = name;
        Percent = percent;
        AccountCode = accountCode;
    }

    public string Name { get; }
    public decimal Percent { get; }
    public string AccountCode { get; }
    /// <summary>
    /// The percent shows up to two decimals without trailing zeros: 8 shows as "8%" and 1.5 shows
    /// as "1.5%".
    /// </summary>
    public string Label => $"{Name} {Percent:0.##}%";
    public string AccountHint => "Se agrega como ajuste con la cuenta " + AccountCode;

    [ObservableProperty]
    private decimal value;

    [ObservableProperty]
    private bool isChecked;

    /// <summary>
    /// Null until code in the same assembly assigns it.
    /// </summary>
    internal DeductionInputRow? Row { get; set; }
}
