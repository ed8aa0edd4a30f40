/*
 * Backs a per-line allocation editor for one document. Each row wraps one XML line and its
 * account, cost center and budget fields, and reports every edit back through a callback. The
 * editor builds one row per line, taking each line's starting values from the item's saved choices
 * or, failing that, from what the owner remembered for it. Every edit recomputes a preview with
 * SireItemAllocator. One command stores the choices as a per-item split and remembers them;
 * another stores them as a single line. Both then raise CloseRequested.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Sunat;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una fila del editor de ítems: la línea del XML junto con su reparto
/// elegido.
/// </summary>
public sealed partial class SireItemRow : ObservableObject
{
    /// <summary>
    /// Invoked after any change to the account, cost center or budget; the editor passes its
    /// UpdatePreview here.
    /// </summary>
    private readonly Action _changed;

    public SireItemRow(int linea, CpeItem item, SireItemChoice? choice, string nota, Action changed)
    {
        Linea = linea;
        Item = item;
        // Sets the backing fields directly, so the change handlers do not run during construction,
        // when _changed is still unassigned.
        _cuenta = choice?.Cuenta ?? string.Empty;
        _centroCosto = choice?.CentroCosto ?? string.Empty;
        _presupuesto = choice?.Presupuesto ?? string.Empty;
        Glosa = choice?.Glosa ?? string.Empty;
        Nota = nota;
        _changed = changed;
    }

    public int Linea { get; }
    public CpeItem Item { get; }

    public string Glosa { get; }

    public string Descripcion => Item.Descripcion;
    /// <summary>
    /// For example, quantity 2.5 with an empty unit gives "2.5", and 3 with unit "NIU" gives "3
    /// NIU".
    /// </summary>
    public string CantidadText => $"{Item.Cantidad.ToString("0.##", CultureInfo.InvariantCulture)} {Item.Unidad}".Trim();
    public string ValorText => Item.ValorVenta.ToString("N2", CultureInfo.InvariantCulture);

    [ObservableProperty] private string _nota;

    /// <summary>Hay reparto elegido si algún campo de la fila tiene texto.</summary>
    public bool HasChoice =>
        Cuenta.Trim().Length + CentroCosto.Trim().Length + Presupuesto.Trim().Length + Glosa.Trim().Length > 0;

    [ObservableProperty] private string _cuenta;
    [ObservableProperty] private string _centroCosto;
    [ObservableProperty] private string _presupuesto;

    // Cambiar la cuenta borra la nota de la línea; cualquier cambio
    // recalcula la vista previa del reparto.
    partial void OnCuentaChanged(string value)
    {
        // The note is cleared only when the account changes, so a note like "Como la vez anterior"
        // disappears once the account is edited but stays through cost center or budget edits.
        Nota = string.Empty;
        _changed();
    }

    partial void OnCentroCostoChanged(string value) => _changed();
    partial void OnPresupuestoChanged(string value) => _changed();
}

/// <summary>Editor "Repartir por ítems" de un comprobante regular.</summary>
public sealed partial class SireItemsViewModel : ObservableObject
{
    private readonly SireLlevarViewModel _owner;

    public SireItemsViewModel(SireLlevarViewModel owner, SireLlevarItem item)
    {
        _owner = owner;
        Item = item;

        var items = owner.ItemsDe(item);
        // If a line has several saved choices, only the last one is kept.
        var raw = item.ItemChoices.GroupBy(c => c.Linea).ToDictionary(g => g.Key, g => g.Last());
        for (var i = 0; i < items.Count; i++)
        {
            // Line numbers are 1-based, matching SireItemChoice.Linea.
            var linea = i + 1;
            // lo ya elegido para esta línea manda; si no, lo recordado de la vez pasada
            SireItemChoice? choice = raw.TryGetValue(linea, out var actual) ? actual : null;
            var nota = string.Empty;
            if (choice is null)
            {
                var recordado = owner.Recordado(item, items[i]);
                if (recordado is not null)
                {
                    // Copies the remembered choice but gives it this line's number.
                    choice = recordado with { Linea = linea };
                    nota = "Como la vez anterior";
                }
            }
            Rows.Add(new SireItemRow(linea, items[i], choice, nota, UpdatePreview));
        }

        // Builds the first preview once all rows exist, because nothing calls it while the rows
        // are being created.
        UpdatePreview();
    }

    public SireLlevarItem Item { get; }
    public ObservableCollection<SireItemRow> Rows { get; } = new();

    [ObservableProperty] private string _preview = string.Empty;
    [ObservableProperty] private string _bulkCuenta = string.Empty;
    [ObservableProperty] private string _bulkCentroCosto = string.Empty;
    [ObservableProperty] private string _bulkPresupuesto = string.Empty;

    public string Title => $"Ítems de {Item.Documento} · {Item.Row.RazonSocial}";

    /// <summary>Los campos en blanco se quedan con los de la fila.</summary>
    public string DefaultsText =>
        $"Los ítems sin cuenta van a la de la fila: {Item.Cuenta.Trim()}" +
        (Item.CentroCosto.Trim().Length > 0 ? $" · C. costo {Item.CentroCosto.Trim()}" : string.Empty) +
        (Item.Presupuesto.Trim().Length > 0 ? $" · PRE {Item.Presupuesto.Trim()}" : string.Empty) + ".";

    public object AccountOptions => _owner.AccountOptions;
    public object CostCenterOptions => _owner.CostCenterOptions;
    public object PresupuestoOptions => _owner.PresupuestoOptions;

    public event Action? CloseRequested;

    /// <summary>
    /// Rows with all fields blank are left out. The allocator receives the document's own account,
    /// cost center and budget next to these choices.
    /// </summary>
    private List<SireItemChoice> Choices() =>
        Rows.Where(r => r.HasChoice)
            .Select(r => new SireItemChoice(r.Linea, r.Cuenta.Trim(), r.CentroCosto.Trim(), r.Presupuesto.Trim(), r.Glosa.Trim()))
            .ToList();

    // Se llama cuando cambia la cuenta, el centro de costo o el PRE de una fila.
    private void UpdatePreview()
    {
        var parts = SireItemAllocator.Allocate(
                        SireLlevarViewModel.GastoDe(Item), _owner.ItemsDe(Item), Choices(),
                        Item.Cuenta, Item.CentroCosto, Item.Presupuesto);
        // A null result from the allocator is shown as the single-line fallback message.
        Preview = parts is null
            ? "Los ítems del XML no tienen importe: se usará una sola línea."
            : $"{(_owner.IsVentas ? "El ingreso" : "El gasto")} quedará en {parts.Count} línea(s): " +
              string.Join(" · ", parts.Select(p =>
                  $"{(p.Cuenta.Length > 0 ? p.Cuenta : "(sin cuenta)")}" +
                  $"{(p.CentroCosto.Length > 0 ? "/" + p.CentroCosto : string.Empty)}" +
                  $"{(p.Presupuesto.Length > 0 ? "/" + p.Presupuesto : string.Empty)} {p.Importe.ToString("N2", CultureInfo.InvariantCulture)}"));
    }

    [RelayCommand]
    private void ApplyBulk()
    {
        foreach (var row in Rows)
        {
            // Only non-blank bulk fields overwrite a row. Each assignment fires that row's change
            // handler, so a bulk account also clears the row's notes and rebuilds the preview.
            if (BulkCuenta.Trim().Length > 0) row.Cuenta = BulkCuenta.Trim();
            if (BulkCentroCosto.Trim().Length > 0) row.CentroCosto = BulkCentroCosto.Trim();
            if (BulkPresupuesto.Trim().Length > 0) row.Presupuesto = BulkPresupuesto.Trim();
        }
        // Empties the bulk inputs after they are applied.
        BulkCuenta = BulkCentroCosto = BulkPresupuesto = string.Empty;
    }

    [RelayCommand]
    private async Task UsePorItemsAsync()
    {
        // Saves the choices as a per-item split and waits for the owner to remember them before
        // closing.
        Item.SetItemChoices(Choices(), porItems: true);
        await _owner.RememberItemsAsync(Item);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void UseOneLine()
    {
        // Keeps the current choices but marks the document as a single line, and does not remember
        // them.
        Item.SetItemChoices(Choices(), porItems: false);
        CloseRequested?.Invoke();
    }
}
