/*
 * Shows pending reconciliation suggestions for all bank movements and lets the user link one. The
 * view model comes in through the constructor and becomes the DataContext. Loading the window runs
 * its load command, and the filter buttons set a three-state direction filter. Each suggestion's
 * link button rebuilds a bank transaction from the suggestion, opens the link dialog modally with
 * the suggested document, then reloads the list.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Reconciliation;
using Solvedex.Desktop.ViewModels;
using Solvedex.Desktop.Services;
using Solvedex.Application.Banking;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.Views;

/// <summary>Propuestas de vinculación pendientes — todos los movimientos.</summary>
public partial class ReconciliationSuggestionsWindow : Window
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ReconciliationSuggestionsWindow(ReconciliationSuggestionsViewModel viewModel, IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        DataContext = viewModel;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// The cast assumes DataContext still holds the view model set in the constructor.
    /// </summary>
    private ReconciliationSuggestionsViewModel ViewModel => (ReconciliationSuggestionsViewModel)DataContext;

    private async void ReconciliationSuggestionsWindow_Loaded(object sender, RoutedEventArgs e)
        => await ViewModel.LoadCommand.ExecuteAsync(null);

    /// <summary>
    /// Null shows both directions; true selects abono and false selects cargo.
    /// </summary>
    private void TodosFilter_Click(object sender, RoutedEventArgs e) => ViewModel.DirectionFilter = null;
    private void AbonoFilter_Click(object sender, RoutedEventArgs e) => ViewModel.DirectionFilter = true;
    private void CargoFilter_Click(object sender, RoutedEventArgs e) => ViewModel.DirectionFilter = false;

    private void VincularSuggestionButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row's suggestion; any other value makes this cast throw.
        var suggestion = (ReconciliationSuggestionDto)((Button)sender).Tag;
        // A Debit target puts the amount on Credit, and any other target puts it on Debit. For
        // example, target Debit with Amount 150 gives Credit 150 and Debit 0.
        var isDebit = suggestion.TargetType == ReconciliationTargetType.Debit;
        var transaction = new BankTransactionDto
        {
            Id = suggestion.BankTransactionId,
            TransactionDate = suggestion.TransactionDate,
            Description = suggestion.Description,
            Credit = isDebit ? suggestion.Amount : 0m,
            Debit = isDebit ? 0m : suggestion.Amount,
        };
        var window = new ReconciliationLinkWindow(
            new ReconciliationLinkViewModel(_scopeFactory, transaction, suggestion.DocumentId),
            _scopeFactory)
        {
            Owner = this,
        };
        // ShowDialog blocks until the link window closes, so the reload below runs after the user
        // saves or cancels.
        window.ShowDialog();
        // La vinculación recalcula el marcador: la propuesta debe salir de esta bandeja.
        ViewModel.LoadCommand.ExecuteAsync(null);
    }
}
