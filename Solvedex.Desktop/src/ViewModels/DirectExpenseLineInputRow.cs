using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

// Ayudantes del flujo «Vincular con comprobante» del detalle de transacción
// de Tesorería. Se reconstruyen pieza por pieza sobre lo que ya
// se cableó inline (búsqueda con debounce + detracción + destino de compra condominial); quedan el
// desglose ReconciliationLink (1+ partidas con glosa y monto), la sugerencia por correspondencia exacta,
// el preview del asiento y el combo de destino («Descripción parada»).
// Extraídos del antiguo TreasuryDesktopViewModel; el resto es el flujo inline
// (OpenLinkDocument/OpenDirectExpense/confirmar vínculo, en TreasuryDesktopViewModel.cs).

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una línea de entrada editable del gasto directo: cuenta + descripción + monto (soles). Por default la
/// fila va vacía; un combo de destino (no editable) puede prellenarla al elegirlo, sugerencia no mandato.
/// </summary>
public partial class DirectExpenseLineInputRow : ObservableObject
{
    /// <summary>
    /// The parameterless constructor gives an empty catalog, so the picker lists nothing.
    /// </summary>
    public DirectExpenseLineInputRow() : this([]) { }

    public DirectExpenseLineInputRow(IReadOnlyList<CatalogOption> allAccounts)
    {
        _allAccounts = allAccounts;
        // The cast needs the catalog to also implement IList; the view filters over that same
        // instance.
        var view = new System.Windows.Data.ListCollectionView((System.Collections.IList)allAccounts);
        view.Filter = FilterAccount;
        _filteredView = view;
    }

    private readonly System.Windows.Data.ListCollectionView _filteredView;
    private readonly IReadOnlyList<CatalogOption> _allAccounts;
    private string _searchText = string.Empty;
    private int _matchCount;
    private const int MaxVisibleMatches = 50;

    public bool ClearRequestedByUser { get; set; }

    [ObservableProperty]
    private string accountCode = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private decimal amount;

    public string SelectedAccountLabel =>
        _allAccounts.FirstOrDefault(a => a.Code == AccountCode)?.Label;

    public ICollectionView FilteredAccountOptions => _filteredView;

    public void UpdateAccountSearch(string text)
    {
        _searchText = text;
        // The counter must restart before Refresh because the filter counts matches as the view
        // walks the items.
        _matchCount = 0;
        _filteredView.Refresh();
    }

    private bool FilterAccount(object obj)
    {
        if (obj is not CatalogOption opt) return false;
        // The chosen account always passes the filter, so the selection stays visible whatever the
        // search text.
        if (!string.IsNullOrEmpty(AccountCode) && opt.Code == AccountCode)
            return true;
        // Fewer than two characters shows nothing but the chosen account.
        if (string.IsNullOrWhiteSpace(_searchText) || _searchText.Length < 2)
            return false;
        // Matches past the 50-match cap are hidden in catalog order.
        if (_matchCount >= MaxVisibleMatches)
            return false;
        var matches = opt.Code.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
               opt.Description.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
        if (matches) _matchCount++;
        return matches;
    }

    partial void OnAccountCodeChanged(string value)
    {
        // The refresh waits for the dispatcher's Background priority, after the binding that set
        // the code completes.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () => { _matchCount = 0; _filteredView.Refresh(); });
    }
}
