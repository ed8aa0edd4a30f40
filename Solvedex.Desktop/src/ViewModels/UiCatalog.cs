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
/// Una cuenta/subcuenta del catálogo contable del tenant (UiCatalogItemDto), para los combos de cuenta del
/// gasto directo; <see cref="Label"/> es «código - descripción» (solo descripción si no tiene código).
/// </summary>
public record CatalogOption(string Code, string Description)
{
    /// <summary>
    /// Both an empty code and "-" count as having no code, so these entries show only their
    /// description.
    /// </summary>
    public bool IsEmpty => Code.Length == 0 || Code == "-";

    public string Label => IsEmpty ? Description : $"{Code} - {Description}";
}

/// <summary>
/// Una línea de entrada editable del desglose de detracción en «Vincular comprobante»: la cuenta, el monto
/// (soles), si ese monto incluye IGV, la tasa de IGV cuando incluye, y el signo (cargo = resta al saldo a
/// vincular, crédito = le suma; e.g. detracción -8, retención a garantía o penalidad +5). Por default la
/// fila va vacía; un combo de destino no editable puede prellenarla al elegirlo (sugerencia, no mandato).
/// </summary>
public partial class DeductionInputRow : ObservableObject
{
    /// <summary>
    /// The parameterless constructor gives an empty catalog, so the picker lists nothing.
    /// </summary>
    public DeductionInputRow() : this([]) { }

    public DeductionInputRow(IReadOnlyList<CatalogOption> allAccounts)
    {
        _allAccounts = allAccounts;
        // The cast needs the catalog to also implement IList, as arrays and List<T> do; the view
        // filters over that same instance.
        var view = new System.Windows.Data.ListCollectionView((System.Collections.IList)allAccounts);
        view.Filter = FilterAccount;
        _filteredView = view;
    }

    private readonly System.Windows.Data.ListCollectionView _filteredView;
    private readonly IReadOnlyList<CatalogOption> _allAccounts;
    private string _searchText = string.Empty;
    private int _matchCount;
    /// <summary>
    /// Caps how many search matches the picker shows, so short terms do not fill the dropdown with
    /// the whole catalog.
    /// </summary>
    private const int MaxVisibleMatches = 50;

    [ObservableProperty]
    private string accountCode = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private bool includesIgv;

    [ObservableProperty]
    private decimal igvRate = 0.18m;

    [ObservableProperty]
    private bool isCredit;

    /// <summary>
    /// Null when the code is empty or not in the catalog.
    /// </summary>
    public string SelectedAccountLabel =>
        _allAccounts.FirstOrDefault(a => a.Code == AccountCode)?.Label;

    public ICollectionView FilteredAccountOptions => _filteredView;

    /// <summary>La fila como la pide el servicio al vincular; la tasa de IGV va solo si el monto la incluye.</summary>
    public Solvedex.Application.Reconciliation.DeductionRequestDto ToRequest() => new()
    {
        AccountCode = AccountCode.Trim(),
        Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
        Amount = Amount,
        IncludesIgv = IncludesIgv,
        IgvRate = IncludesIgv ? IgvRate : null,
        IsCredit = IsCredit,
    };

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
        // Past 50 matches the rest are hidden, so which ones appear depends on catalog order.
        if (_matchCount >= MaxVisibleMatches)
            return false;
        var matches = opt.Code.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
               opt.Description.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
        if (matches) _matchCount++;
        return matches;
    }

    partial void OnAccountCodeChanged(string value)
    {
        // Queued at Background priority so the view refreshes after the binding that set the code
        // has finished; with no running Application nothing refreshes.
        OnPropertyChanged(nameof(SelectedAccountLabel));
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            () => { _matchCount = 0; _filteredView.Refresh(); });
    }
}
