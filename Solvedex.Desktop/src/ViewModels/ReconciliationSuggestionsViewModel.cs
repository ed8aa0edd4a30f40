/*
 * Shows the reconciliation suggestions for one bank account. LoadAsync fetches them through a
 * scoped IReconciliationService and replaces the contents of Suggestions. SuggestionsView filters
 * that collection: it hides low-confidence items, applies the optional direction filter, then runs
 * a case-insensitive search over description, party name and document number. Changing the search
 * text or the direction refreshes the view. A failed load is logged and shows a fixed message, and
 * IsBusy is true while a load runs.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using Solvedex.Application.Reconciliation;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Desktop.Views;
using Solvedex.Application.Abstractions;
using Serilog;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public partial class ReconciliationSuggestionsViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _bankAccountId;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool? directionFilter; // null=Todos, true=Dinero que Entró, false=Dinero que Salió

    public ReconciliationSuggestionsViewModel(IServiceScopeFactory scopeFactory, Guid bankAccountId)
    {
        _scopeFactory = scopeFactory;
        _bankAccountId = bankAccountId;

        // The filter is set on the collection's default view, so bindings that go through that
        // view see the filtered list.
        SuggestionsView = CollectionViewSource.GetDefaultView(Suggestions);
        SuggestionsView.Filter = FilterSuggestion;
    }

    public ObservableCollection<ReconciliationSuggestionDto> Suggestions { get; } = new();
    public ICollectionView SuggestionsView { get; }

    private bool FilterSuggestion(object obj)
    {
        if (obj is not ReconciliationSuggestionDto sug) return false;

        // Las sugerencias de confianza baja no se muestran.
        if (sug.Confidence == SuggestionConfidence.Low) return false;

        // Filtro de dirección opcional
        if (DirectionFilter.HasValue)
        {
            // A true filter keeps only PaymentInbound targets, and a false filter keeps every
            // other target type.
            var isPaymentInbound = sug.TargetType == ReconciliationTargetType.PaymentInbound;
            if (isPaymentInbound != DirectionFilter.Value) return false;
        }

        // With an empty or whitespace search, every item that passed the earlier checks is shown.
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        
        return sug.Description.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
               sug.PartyName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
               sug.DocumentNumber.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnSearchTextChanged(string value) => SuggestionsView.Refresh();
    partial void OnDirectionFilterChanged(bool? value) => SuggestionsView.Refresh();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // Each load uses a new scope, so the service and its dependencies are disposed when
            // the load ends.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
            var result = await service.GetSuggestionsAsync(_bankAccountId);

            // The list is cleared only after the fetch has succeeded, so a failed load keeps the
            // previous suggestions.
            Suggestions.Clear();
            foreach (var row in result)
            {
                Suggestions.Add(row);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al calcular sugerencias de vinculación para la cuenta {BankAccountId}", _bankAccountId);
            ErrorMessage = "No se pudieron calcular las sugerencias.";
        }
        finally
        {
            // Reset in finally, so the busy flag clears on both success and failure.
            IsBusy = false;
        }
    }
}
