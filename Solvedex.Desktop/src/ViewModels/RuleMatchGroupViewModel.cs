using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Accounting;
using Solvedex.Application.Banking;
using Solvedex.Application.Filtering;

namespace Solvedex.Desktop.ViewModels;

public partial class RuleMatchGroupViewModel : ObservableObject
{
    private readonly ListCollectionView _filteredView;
    private string _globalDateFilter = string.Empty;

    public RuleMatchGroupViewModel(RuleMatchGroupDto dto, IReadOnlyList<CatalogOption> allAccounts)
    {
        Rule = dto.Rule;
        foreach (var candidate in dto.Candidates)
        {
            Candidates.Add(new RuleMatchCandidateRow(candidate, allAccounts)
            {
                // Pre-cargados con los valores de la regla y editables
                // por candidato antes de procesar: Flujo de efectivo y
                // Medio de pago van por línea contable, a elección del contador.
                FlujoEfectivoCode = CatalogDefaults.FlujoEfectivoOr(dto.Rule.FlujoEfectivoCode, candidate.Debit == 0 && candidate.Credit != 0),
                MedioPagoCode = CatalogDefaults.MedioPagoOr(dto.Rule.MedioPagoCode)
            });
        }

        // Rows are all added before the view is built, so the view sees the full list from the
        // start.
        _filteredView = new ListCollectionView(Candidates) { Filter = FilterCandidate };

        // Sigue la selección/estado de cada candidato para actualizar el contador
        // del botón "Procesar seleccionados" y el checkbox maestro.
        foreach (var c in Candidates)
        {
            // Subscribed only for rows created here; rows added to Candidates later would not
            // update the counts or button text.
            c.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RuleMatchCandidateRow.IsSelected)
                    || e.PropertyName == nameof(RuleMatchCandidateRow.IsProcessed))
                    RaiseSelectionChanged();
            };
        }
    }

    public AccountingRuleDto Rule { get; }
    public ObservableCollection<RuleMatchCandidateRow> Candidates { get; } = [];

    // Los candidatos a procesar son los que están tildados, no procesados Y pasan
    // el filtro de la grilla: si el usuario tildó para procesar pero el filtro los
    // oculta (p. ej. filtró fecha distinta), se ignoran.
    public IReadOnlyList<RuleMatchCandidateRow> CandidatesToProcess() =>
        Candidates.Where(c => c.IsSelected && !c.IsProcessed && FilterCandidate(c)).ToList();

    /// <summary>
    /// Recomputed on every read, and ProcessButtonText reads it twice, so each refresh scans all
    /// candidates more than once.
    /// </summary>
    public int SelectedCount => CandidatesToProcess().Count;

    public string ProcessButtonText => SelectedCount > 0 ? $"Procesar seleccionados ({SelectedCount})" : "Procesar seleccionados";

    // true si hay candidatos pendientes visibles por filtro y están todos tildados;
    // al asignarlo se tildan o destildan sólo los pendientes visibles.
    public bool AllVisibleSelected
    {
        get
        {
            // Processed rows are left out, so a group whose visible rows are all processed reports
            // false even though nothing is unticked.
            var visible = Candidates.Where(c => !c.IsProcessed && FilterCandidate(c)).ToList();
            return visible.Count > 0 && visible.All(c => c.IsSelected);
        }
        set
        {
            // ToList snapshots the set first, because each IsSelected change fires
            // RaiseSelectionChanged while the loop is still running.
            foreach (var c in Candidates.Where(c => !c.IsProcessed && FilterCandidate(c)).ToList())
                c.IsSelected = value;
            RaiseSelectionChanged();
        }
    }

    // El filtro de cabecera de la pantalla (debajo del toolbar) se copia al
    // filtro de fecha de cada grupo.
    public void ApplyGlobalDateFilter(string? text)
    {
        // Setting DateFilterText also refreshes the view through its change hook, so only
        // ShowGroup needs raising here.
        _globalDateFilter = text ?? string.Empty;
        DateFilterText = _globalDateFilter;
        OnPropertyChanged(nameof(ShowGroup));
    }

    // El grupo deja de mostrarse cuando queda sin candidatos que pasen el
    // filtro global.
    public bool ShowGroup => string.IsNullOrWhiteSpace(_globalDateFilter)
        || Candidates.Any(c => !c.IsProcessed && DateFilter.Matches(c.TransactionDate, _globalDateFilter));

    private void RaiseSelectionChanged()
    {
        // ShowGroup is raised here as well because ticking or processing a row can leave no
        // pending row inside the global date filter.
        OnPropertyChanged(nameof(ShowGroup));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ProcessButtonText));
        OnPropertyChanged(nameof(AllVisibleSelected));
        OnPropertyChanged(nameof(PendingCount));
    }

    public ICollectionView FilteredCandidates => _filteredView;

    [ObservableProperty] private string dateFilterText = string.Empty;
    [ObservableProperty] private string descriptionFilterText = string.Empty;
    [ObservableProperty] private string debitFilterText = string.Empty;
    [ObservableProperty] private string creditFilterText = string.Empty;

    partial void OnDateFilterTextChanged(string value) => RefreshFilter();
    partial void OnDescriptionFilterTextChanged(string value) => RefreshFilter();
    partial void OnDebitFilterTextChanged(string value) => RefreshFilter();
    partial void OnCreditFilterTextChanged(string value) => RefreshFilter();

    private void RefreshFilter()
    {
        _filteredView.Refresh();
        // A filter change alters which ticked rows count, so the counter, button text and master
        // checkbox must refresh with the view.
        RaiseSelectionChanged();
    }

    private bool FilterCandidate(object obj)
    {
        // The view passes plain objects; anything that is not a candidate row is hidden.
        if (obj is not RuleMatchCandidateRow row)
            return false;
        // Blank or whitespace-only filters are ignored; all four filters must pass for a row to
        // show.
        if (!string.IsNullOrWhiteSpace(DescriptionFilterText)
            && !row.Description.Contains(DescriptionFilterText, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(DateFilterText) && !DateFilter.Matches(row.TransactionDate, DateFilterText))
            return false;
        if (!string.IsNullOrWhiteSpace(DebitFilterText) && !AmountFilter.Matches(row.Debit, DebitFilterText))
            return false;
        if (!string.IsNullOrWhiteSpace(CreditFilterText) && !AmountFilter.Matches(row.Credit, CreditFilterText))
            return false;
        return true;
    }

    public int PendingCount => Candidates.Count(c => !c.IsProcessed);
}
