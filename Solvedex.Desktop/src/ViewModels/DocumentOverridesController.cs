using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// La capa de TC/centro de costo por documento de una conciliación: el estado guardado
/// y el de FENRINO, las listas cargadas de cada maestro y el guardado.
/// </summary>
public sealed partial class DocumentOverridesController : ObservableObject
{
    /// <summary>
    /// Static, so shared by every controller: once a type has been refreshed from FENRINO in this
    /// process, later controllers of that type skip the refresh.
    /// </summary>
    private static readonly HashSet<ReconciliationTargetType> RefreshedThisSession = [];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ReconciliationTargetType _type;
    /// <summary>
    /// Receives a message and whether it is an error; an empty message with false is sent after a
    /// successful save.
    /// </summary>
    private readonly Action<string, bool> _report;

    /// <summary>Centros de costo de Movimientos2 para el combo de cada documento. Lo
    /// carga el panel al abrirlo.</summary>
    [ObservableProperty]
    private IReadOnlyList<CatalogOption>? _costCenterOptions;

    /// <summary>Presupuestos de Movimientos2 (las partidas que los alimentan) para el combo
    /// de la línea del documento. Lo carga el panel al abrirlo.</summary>
    [ObservableProperty]
    private IReadOnlyList<CatalogOption>? _presupuestoOptions;

    /// <summary>true si hay al menos una partida de presupuesto en FENRINO.
    /// Decide si el diálogo ofrece el campo: donde todos los registros están sin partida,
    /// la columna sería una hilera de rayas.</summary>
    [ObservableProperty]
    private bool _hasPresupuesto;

    /// <summary>
    /// El TC/CC guardado de cada documento, por llave. Al abrir, cada estado recibe
    /// el suyo y la conciliación queda acotada al documento, no al movimiento.
    /// </summary>
    private Dictionary<string, DocumentOverride> _saved =
        new(StringComparer.Ordinal);

    /// <summary>TC/CC que FENRINO registró por documento, en vivo de Movimientos2.
    /// Sugerencia, no dato propio: lo que aquí no se tiene se lee de allá
    /// y simplemente aparece en la conciliación.</summary>
    private IReadOnlyDictionary<string, DocumentOverride> _fenrino =
        new Dictionary<string, DocumentOverride>(StringComparer.Ordinal);

    /// <summary>Los documentos del último AttachAsync, para refrescar el TC de FENRINO sin
    /// recorrer el árbol de paneles desde afuera.</summary>
    private List<(DocumentOverrideState Doc, string Folio, string Nc, string Total)> _lastDocs = [];

    public DocumentOverridesController(IServiceScopeFactory scopeFactory, ReconciliationTargetType type,
        Action<string, bool> report)
    {
        _scopeFactory = scopeFactory;
        _type = type;
        _report = report;
    }

    /// <summary>
    /// Loads saved and FENRINO values, then keys and loads each document. If reading the saved
    /// values fails, none are applied and each document loads only what FENRINO already gave.
    /// </summary>
    public async Task AttachAsync(IEnumerable<(DocumentOverrideState Doc, string Folio, string Nc, string Total)> documents)
    {
        // Materialized once, because the sequence is walked here and kept in _lastDocs for the
        // later refresh.
        List<(DocumentOverrideState Doc, string Folio, string Nc, string Total)> docs = documents.ToList();
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IDocumentOverrideService service = scope.ServiceProvider.GetRequiredService<IDocumentOverrideService>();
            _saved = new Dictionary<string, DocumentOverride>(
                await service.LoadAsync(),
                StringComparer.Ordinal);
            // If this throws, _fenrino keeps its previous contents, which start as an empty
            // dictionary.
            try
            {
                _fenrino = await service.LoadFenrinoAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "TC/CC de documentos: no se pudieron leer de FENRINO");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "TC/CC de documentos: no se pudo leer lo guardado");
            _saved = new Dictionary<string, DocumentOverride>(StringComparer.Ordinal);
        }

        // Se guardan antes de aplicarse: RefreshFromFenrinoAsync recorre estos mismos documentos.
        _lastDocs = docs;
        foreach (var (doc, folio, nc, total) in docs)
        {
            // The key must be set before Load and before the handler is attached: OnEdited ignores
            // states with an empty key.
            doc.Key = DocumentOverrideKeys.Of(_type, folio, nc, total);
            // Detached first so that attaching the same state again leaves a single handler, and
            // so that Load does not run OnEdited and save what was just read.
            doc.Edited -= OnEdited;
            doc.Load(
                _saved.TryGetValue(doc.Key, out DocumentOverride? ov) ? ov : null,
                _fenrino.TryGetValue(doc.Key, out DocumentOverride? m) ? m : null);
            doc.Edited += OnEdited;
        }

        // Catálogos de FENRINO: se leen una sola vez por controlador.
        if (CostCenterOptions == null)
        {
            await LoadCostCentersAsync();
        }

        if (PresupuestoOptions == null)
        {
            await LoadPresupuestosAsync();
        }

        // Hay partida si el catálogo trae alguna o si FENRINO la registró en algún documento.
        HasPresupuesto = PresupuestoOptions is { Count: > 0 }
            || _fenrino.Values.Any(v => !string.IsNullOrWhiteSpace(v.Presupuesto));

        // Lectura de FENRINO sin esperarla: una vez por tipo en la sesión y solo si hay documentos.
        if (docs.Count > 0 && RefreshedThisSession.Add(_type))
        {
            // Not awaited on purpose; the method catches its own exceptions, so a failure only
            // logs a warning.
            RefreshFromFenrinoAsync();
        }
    }

    /// <summary>
    /// Relee de FENRINO el TC/CC de los documentos ya adjuntos y vuelve a cargarlo en
    /// cada estado; <see cref="DocumentOverrideState.Load"/> decide qué prevalece.
    /// </summary>
    private async Task RefreshFromFenrinoAsync()
    {
        try
        {
            IDocumentOverrideService service;
            ReconciliationTargetType type;
            using (IServiceScope scope = _scopeFactory.CreateScope())
            {
                service = scope.ServiceProvider.GetRequiredService<IDocumentOverrideService>();
                type = _type;
                // A result of 0 means nothing new was read, so the documents are not loaded again.
                if (await Task.Run(() => service.RefreshFenrinoAsync(type)) == 0)
                {
                    return;
                }

                // _lastDocs may have been replaced by a later AttachAsync; in that case the newest
                // documents are the ones loaded.
                _fenrino = await service.LoadFenrinoAsync();
                foreach (var (doc, _, _, _) in _lastDocs)
                {
                    doc.Load(
                        _saved.TryGetValue(doc.Key, out DocumentOverride? ov) ? ov : null,
                        _fenrino.TryGetValue(doc.Key, out DocumentOverride? m) ? m : null);
                }

                // Same rule as in AttachAsync, recomputed because the refreshed FENRINO data may
                // now hold a budget line.
                HasPresupuesto = PresupuestoOptions is { Count: > 0 }
                    || _fenrino.Values.Any(v => !string.IsNullOrWhiteSpace(v.Presupuesto));
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "TC/CC de documentos: no se pudieron leer de FENRINO");
        }
    }

    private async Task LoadCostCentersAsync()
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            // Codes are grouped case-insensitively and the first name wins: "a1" and "A1" give one
            // option.
            IReadOnlyList<(string Codigo, string Nombre)> all = await scope.ServiceProvider
                .GetRequiredService<IDocumentOverrideService>().LoadCostCentersAsync();

            // Un código, un nombre: si el código se repite, SelectedValuePath no sabría
            // qué fila elegir.
            CostCenterOptions = all
                .GroupBy(c => c.Codigo, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CatalogOption(g.Key, g.First().Nombre))
                .OrderBy(o => o.Code, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "TC/CC de documentos: no se pudieron leer los centros de costo de FENRINO");
            CostCenterOptions = [];
        }
    }

    /// <summary>
    /// Las partidas de presupuesto de FENRINO. El catálogo se lee en 'Task.Run',
    /// fuera del hilo de la interfaz.
    /// </summary>
    private async Task LoadPresupuestosAsync()
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IFenrinoPresupuestoService service = scope.ServiceProvider.GetRequiredService<IFenrinoPresupuestoService>();
            IReadOnlyDictionary<string, string> all = await Task.Run(() => service.GetCatalogAsync());

            // Codes and names are trimmed; a null name becomes empty, and blank codes are dropped.
            PresupuestoOptions = all
                .Where(p => !string.IsNullOrWhiteSpace(p.Key))
                .Select(p => new CatalogOption(p.Key.Trim(), (p.Value ?? string.Empty).Trim()))
                .OrderBy(o => o.Code, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Presupuesto de documentos: no se pudieron leer las partidas de FENRINO");
            PresupuestoOptions = [];
        }
    }

    /// <summary>
    /// Guarda o borra el TC/CC de un documento. Un valor vacío se guarda como borrado:
    /// el documento vuelve a seguir al movimiento.
    /// </summary>
    private async void OnEdited(DocumentOverrideState state)
    {
        if (state.Key.Length == 0)
        {
            return; // Sin llave todavía: no hay dónde guardar.
        }

        DocumentOverride value = state.ToOverride();

        // El centro de costo y la partida deben existir en FENRINO: si no, no se guarda
        // y el documento vuelve a mostrar lo que tenía.
        string? cc = value.CentroCosto;
        // Checked only when the catalog has entries. With an empty catalog, such as after a failed
        // read, any code is accepted. The match is case-sensitive here, unlike the budget check.
        if (cc is { Length: > 0 }
            && CostCenterOptions is { Count: > 0 } list
            && !list.Any(c => c.Code == cc))
        {
            _report($"El centro de costo {cc} no está en FENRINO. No se guardó.", true);
            // Reloading puts back the last saved value, or FENRINO's, so the field does not show
            // the rejected value.
            state.Load(
                _saved.TryGetValue(state.Key, out DocumentOverride? savedCc) ? savedCc : null,
                _fenrino.TryGetValue(state.Key, out DocumentOverride? fenrinoCc) ? fenrinoCc : null);
            return;
        }

        string? pre = value.Presupuesto;
        if (pre is { Length: > 0 }
            && PresupuestoOptions is { Count: > 0 } pres
            && !pres.Any(p => string.Equals(p.Code, pre, StringComparison.OrdinalIgnoreCase)))
        {
            _report($"La partida de presupuesto {pre} no está en FENRINO. No se guardó.", true);
            state.Load(
                _saved.TryGetValue(state.Key, out DocumentOverride? savedPre) ? savedPre : null,
                _fenrino.TryGetValue(state.Key, out DocumentOverride? fenrinoPre) ? fenrinoPre : null);
            return;
        }

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDocumentOverrideService>()
                .SaveAsync(state.Key, value);

            // The in-memory copy is updated only after a successful save, so a failed save leaves
            // _saved as it was.
            if (value.IsEmpty)
            {
                _saved.Remove(state.Key);
            }
            else
            {
                _saved[state.Key] = value;
            }

            _report(string.Empty, false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "TC/CC de documentos: no se pudo guardar {Key}", state.Key);
            _report("No se pudo guardar el TC/CC del documento: " + ex.Message, true);
        }
    }
}
