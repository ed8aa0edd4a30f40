using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>One row of the llevado: a SUNAT matching comparison line plus the account the
/// seat will use.</summary>
public sealed partial class SireLlevarItem : ObservableObject
{
    private readonly SireLlevarViewModel _owner;
    private SireAccountSuggestion _suggestion;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PorItemsText))]
    private bool _porItems;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PresupuestoNombre))]
    private string _presupuesto;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CuentaNombre), nameof(CuentaMotivo),
        nameof(CanSaveAsDefault), nameof(NeedsAccountReview), nameof(RowBackground), nameof(StatusText))]
    private string _cuenta;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSaveAsDefault))]
    private string _centroCosto;

    [ObservableProperty]
    private string _glosa;
    [ObservableProperty]
    private bool _glosaIsAi;
    private bool _settingGlosa;

    [ObservableProperty]
    private bool _include = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(RowBackground),
        nameof(StatusText), nameof(NeedsAccountReview))]
    private string _problem = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(RowBackground),
        nameof(StatusText), nameof(IsWritten), nameof(CanSaveAsDefault),
        nameof(CanViewInFenrino), nameof(CanPreview))]
    private string _writtenAs = string.Empty;

    public string WrittenOrigen { get; set; } = string.Empty;
    public string WrittenMes { get; set; } = string.Empty;
    public string WrittenVou { get; set; } = string.Empty;

    /// <summary>Los movimientos de Bancos que pueden ser el pago de esta línea; el primero es
    /// ninguno.</summary>
    public ObservableCollection<SireLlevarPagoOption> PagoOptions { get; } =
        new() { SireLlevarPagoOption.None };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagoNota))]
    private SireLlevarPagoOption _pago = SireLlevarPagoOption.None;

    /// <summary>Lo que pasó al cruzar esta línea contra Bancos; cuando hay algo, es lo que
    /// muestra la alerta de cobro.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PagoNota))]
    private string _pagoResultado = string.Empty;

    public SireLlevarItem(
        SireLlevarViewModel owner,
        SireComparisonRow row,
        SireAccountSuggestion suggestion)
    {
        _owner = owner;
        _suggestion = suggestion;
        Row = row;
        // A choice already saved on the comparison row wins over the suggestion. The fields are
        // set directly so that the change handlers, and Dirty, do not fire during construction.
        _cuenta = row.CuentaElegida ?? suggestion.Cuenta;
        _centroCosto = row.CentroCostoElegido ?? suggestion.CentroCosto;
        _presupuesto = row.PresupuestoElegido ?? suggestion.Presupuesto;
        _glosa = row.Glosa;
        _glosaIsAi = row.GlosaIsAi;
        _porItems = row.PorItems;
        // Copied so that later edits to the row's list do not reach this item. A null list becomes
        // an empty one.
        ItemChoices = row.ItemsElegidos?.ToList() ?? [];
    }

    /// <summary>The choices made for the document's items, set from the ítems window.</summary>
    public List<SireItemChoice> ItemChoices { get; private set; }

    /// <summary>The CPE's own items, when its XML has been read.</summary>
    public IReadOnlyList<CpeItem>? XmlItems { get; set; }

    /// <summary>Whether the CPE's XML has been downloaded and is on disk.</summary>
    public bool HasXml
    {
        get
        {
            var path = Row.XmlPath;
            // Checks the disk each time it is read, so a file deleted after download shows as
            // missing.
            return path is { Length: > 0 } && File.Exists(path);
        }
    }

    public string PorItemsText
    {
        get
        {
            if (PorItems)
            {
                var split = _owner.PartesDe(this);
                return split is { Count: > 0 } ? $"Por ítems: {split.Count} línea(s)" : "Por ítems";
            }

            return HasXml ? "Una línea · ver ítems" : "Una línea";
        }
    }

    /// <summary>Called by the ítems window — replaces the detail and says whether the line is
    /// split by items.</summary>
    public void SetItemChoices(List<SireItemChoice> choices, bool porItems)
    {
        // Replaces the whole list, with no merge. A PorItems value equal to the current one fires
        // no change handler, so Dirty, the text and the revalidation are set here directly.
        ItemChoices = choices;
        PorItems = porItems;
        Dirty = true;
        OnPropertyChanged(nameof(PorItemsText));
        _owner.Revalidate(this);
    }

    public string PresupuestoNombre
    {
        get
        {
            var name = _owner.PresupuestoNombre(Presupuesto);
            return name is { Length: > 0 } ? name : "Partida de presupuesto (PRE)";
        }
    }

    public bool IsSuggestedPresupuesto =>
        string.Equals(Presupuesto.Trim(), _suggestion.Presupuesto, StringComparison.OrdinalIgnoreCase);

    public SireComparisonRow Row { get; }
    public string Documento => $"{Row.TipoCp} {Row.Serie}-{Row.Numero}";
    public string FechaText => Row.FechaEmision?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>The document's total with its own currency ("S/ 118.00"); a USD row shows
    /// as US$.</summary>
    public string TotalText
    {
        get
        {
            // A missing total shows as 0.00, not as blank.
            var total = Row.TotalSunat ?? 0;
            var symbol = SireComparer.NormalizeCurrency(Row.Moneda) == "USD" ? "US$" : "S/";
            return $"{symbol} {total.ToString("N2", CultureInfo.InvariantCulture)}";
        }
    }

    /// <summary>Already in the Fenrino: there is a document to go and look at.</summary>
    public bool CanViewInFenrino => WrittenVou.Length > 0;

    /// <summary>Not written yet: the seat can be previewed before committing.</summary>
    public bool CanPreview => !IsWritten;

    public bool Dirty { get; set; }
    public bool IsWritten => WrittenAs.Length > 0;

    /// <summary>La alerta de cobro: o lo que pasó al cruzar, o el movimiento elegido, o las
    /// opciones posibles.</summary>
    public string PagoNota
    {
        get
        {
            if (PagoResultado.Length > 0)
            {
                return PagoResultado;
            }

            // Ordered by priority: a cross result first, then the chosen movement's reason, then a
            // count of the options. The None option has no Candidate, so it falls through to the
            // count.
            var candidate = Pago?.Candidate;
            if (candidate is not null)
            {
                return candidate.Reason;
            }

            // The first option is always None, so the real movements number Count − 1. For
            // example, 3 options means "2 movimiento(s) posibles".
            return PagoOptions.Count > 1
                ? $"{PagoOptions.Count - 1} movimiento(s) posibles"
                : "Sin movimiento en Bancos";
        }
    }

    public void NotifyPagoOptions() => OnPropertyChanged(nameof(PagoNota));

    public bool IsSuggestedAccount =>
        string.Equals(Cuenta.Trim(), _suggestion.Cuenta, StringComparison.OrdinalIgnoreCase);

    public bool IsSuggestedCostCenter =>
        string.Equals(CentroCosto.Trim(), _suggestion.CentroCosto, StringComparison.OrdinalIgnoreCase);

    public bool IsReady => Problem.Length == 0 && !IsWritten;
    public string CuentaNombre => _owner.AccountName(Cuenta);
    /// <summary>
    /// A blank account shows the suggestion's reason, the same as an unchanged one. Only a
    /// different, non-blank account reads as the user's own choice.
    /// </summary>
    public string CuentaMotivo =>
        string.Equals(Cuenta.Trim(), _suggestion.Cuenta, StringComparison.OrdinalIgnoreCase)
            ? _suggestion.Motivo
            : Cuenta.Trim().Length == 0
                ? _suggestion.Motivo
                : "Elegida por ti";

    /// <summary>The party's code and name for the column, or empty when there is no party.</summary>
    public string ContraparteText => _owner.ContraparteText(this);

    /// <summary>Whether picking this account should offer to become the party's default — only
    /// makes sense for someone who does not have one yet.</summary>
    public bool CanSaveAsDefault =>
        !IsWritten
        && Cuenta.Trim().Length > 0
        && SireLlevarViewModel.HasPartyCode(this)
        && !_owner.IsPartyDefault(this);

    /// <summary>
    /// Moves the row onto a new suggestion without overwriting the user's own choices. Cuenta and
    /// CentroCosto follow only when they are blank or still equal (trimmed, case-insensitive) to
    /// the old suggestion, so the check must run before _suggestion is replaced. A written row
    /// never changes.
    /// </summary>
    public void SetSuggestion(SireAccountSuggestion suggestion)
    {
        // Fields that are empty or still hold the old suggestion follow the new one.
        var cuentaFollows = Cuenta.Trim().Length == 0
            || string.Equals(Cuenta.Trim(), _suggestion.Cuenta, StringComparison.OrdinalIgnoreCase);
        var ccFollows = CentroCosto.Trim().Length == 0
            || string.Equals(CentroCosto.Trim(), _suggestion.CentroCosto, StringComparison.OrdinalIgnoreCase);

        // Replaced only after both follow checks. Setting it first would compare against the new
        // suggestion and leave a stale account behind.
        _suggestion = suggestion;

        if (cuentaFollows && !IsWritten)
        {
            Cuenta = suggestion.Cuenta;
        }

        if (ccFollows && !IsWritten)
        {
            CentroCosto = suggestion.CentroCosto;
        }

        // These depend on _suggestion, which the generated setters do not know about. When Cuenta
        // is unchanged, no other change notice fires, so they are raised by hand.
        OnPropertyChanged(nameof(CuentaMotivo));
        OnPropertyChanged(nameof(IsSuggestedAccount));
        OnPropertyChanged(nameof(CanSaveAsDefault));
        OnPropertyChanged(nameof(ContraparteText));
        OnPropertyChanged(nameof(NeedsAccountReview));
        OnPropertyChanged(nameof(RowBackground));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>The account is the general purchases one because the party has none of its own,
    /// so the row asks to be reviewed.</summary>
    public bool NeedsAccountReview => !IsWritten && Problem.Length == 0 && _owner.IsGenericAccount(this, _suggestion);

    /// <summary>
    /// The colour follows the same priority as StatusText: written, then problem, then account
    /// review, then ready.
    /// </summary>
    public string RowBackground => IsWritten ? "#EEF7F0" : Problem.Length > 0 ? "#FFFBEA" : NeedsAccountReview ? "#FFF4E0" : "#FFFFFF";
    public string StatusText => IsWritten
        ? $"Grabado: {WrittenAs}"
        : Problem.Length > 0 ? Problem : NeedsAccountReview ? "Revisar cuenta: es la general de compras (el proveedor no tiene cuenta propia)" : "Listo";

    /// <summary>Sets a proposed glosa without it counting as the user's own edit.</summary>
    public void SetProposedGlosa(string glosa, bool fromAi)
    {
        // The flag tells OnGlosaChanged that this change is a proposal. Because of that, the
        // GlosaIsAi passed in is kept. The finally block makes sure a throw during the set cannot
        // leave every later user edit marked as proposed.
        _settingGlosa = true;
        try
        {
            // Glosa is set before GlosaIsAi. OnGlosaChanged would otherwise clear the AI mark just
            // after it was set.
            Glosa = glosa;
            GlosaIsAi = fromAi;
        }
        finally
        {
            _settingGlosa = false;
        }
    }

    partial void OnPorItemsChanged(bool value) => Changed();

    partial void OnPresupuestoChanged(string value) => Changed();

    /// <summary>
    /// Include and Pago only change the screen's totals, so they update the counts and do not mark
    /// the row Dirty.
    /// </summary>
    partial void OnIncludeChanged(bool value) => _owner.RefreshCounts();

    partial void OnCuentaChanged(string value) => Changed();

    partial void OnCentroCostoChanged(string value) => Changed();

    /// <summary>
    /// A glosa the user types always clears the AI mark. A proposed one keeps whatever
    /// SetProposedGlosa gave it. Either way the row is flagged as changed.
    /// </summary>
    partial void OnGlosaChanged(string value)
    {
        if (!_settingGlosa)
        {
            GlosaIsAi = false;
        }

        Changed();
    }

    partial void OnPagoChanged(SireLlevarPagoOption value) => _owner.RefreshCounts();

    /// <summary>
    /// Any edit to the seat's fields marks the row Dirty and makes the owner check it again,
    /// including the balance. When split by items, the line count in PorItemsText can change, so
    /// that text is refreshed too.
    /// </summary>
    private void Changed()
    {
        Dirty = true;
        _owner.Revalidate(this);
        if (PorItems)
        {
            OnPropertyChanged(nameof(PorItemsText));
        }
    }
}
