/*
 * Lists raw voucher rows for one party and document, filters them as the user types, and opens a
 * modal detail window for a chosen row. The filter predicate is attached to the default collection
 * view of Lines, and each text change refreshes that view, which runs the predicate again against
 * every row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Solvedex.Application.Banking;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Filtering;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

public partial class FenrinoVoucherLinesWindow : Window
{
    /// <summary>
    /// Handed to each detail view model this window opens.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public FenrinoVoucherLinesWindow(IReadOnlyList<FenrinoVoucherRawRow> lines, string partyName, string documentNumber, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        _scopeFactory = scopeFactory;
        Lines = new ObservableCollection<FenrinoVoucherRawRow>(lines);
        HeaderText = $"{partyName} — Documento {documentNumber} — {lines.Count} línea(s)";
        // The window is its own binding source for Lines and HeaderText.
        DataContext = this;

        System.Windows.Data.CollectionViewSource.GetDefaultView(Lines).Filter = FilterLine;
    }

    public ObservableCollection<FenrinoVoucherRawRow> Lines { get; }
    public string HeaderText { get; }

    private bool FilterLine(object obj)
    {
        // A row must pass every non-blank filter; an item of any other type is always shown.
        if (obj is not FenrinoVoucherRawRow row)
            return true;

        // A text box that does not exist yet yields a null filter, which Matches accepts.
        if (!Matches(row.Mesv, FilterMesTextBox?.Text)) return false;
        if (!Matches(row.T, FilterOrigenTextBox?.Text)) return false;
        if (!Matches(row.Vou, FilterVouTextBox?.Text)) return false;
        if (!AmountFilter.Matches(row.Debe, FilterDebeTextBox?.Text)) return false;
        if (!AmountFilter.Matches(row.Haber, FilterHaberTextBox?.Text)) return false;
        if (!DateFilter.Matches(row.Fecha, FilterFechaTextBox?.Text)) return false;
        if (!Matches(row.Glosa, FilterGlosaTextBox?.Text)) return false;

        return true;
    }

    private static bool Matches(string? value, string? filter)
    {
        // A blank filter passes everything. Otherwise this is a case-insensitive substring test,
        // so "ene" matches "ENERO", and a null value fails.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        return (value ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
        System.Windows.Data.CollectionViewSource.GetDefaultView(Lines).Refresh();
    }

    private void ViewDetailButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row, or the cast throws.
        var row = (FenrinoVoucherRawRow)((FrameworkElement)sender).Tag;
        var viewModel = new FenrinoVoucherDetailViewModel(
            _scopeFactory,
            row.T,
            row.Vou,
            null);

        var detailWindow = new FenrinoVoucherDetailWindow(viewModel)
        {
            Owner = this
        };
        detailWindow.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
}
