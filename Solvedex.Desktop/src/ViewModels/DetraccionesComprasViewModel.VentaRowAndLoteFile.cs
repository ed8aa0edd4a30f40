/*
 * Holds the view model for one sale voucher in the detracción tray, a filter chip that counts
 * matching rows, a JSON reader that never throws, and the command that builds the bulk-payment
 * batch file. A DetraccionVentaRow wraps an item and reports user code changes through a callback
 * it gets at construction; Update suppresses that callback while it reloads. GenerarLoteAsync
 * checks the lote number and RUC, builds the file content, asks for confirmation and picks a
 * destination. It refuses to replace a batch that is already linked, then writes the file, records
 * the lote and saves a JSON record of it. Any exception ends as an error in LoteMessage.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Sunat;
using Solvedex.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Desktop.Services;
using Solvedex.Application.Abstractions;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Una fila de la bandeja de detracciones (un comprobante de venta).</summary>
public sealed partial class DetraccionVentaRow : ObservableObject
{
    /// <summary>
    /// Called with this row only when the user picks a code that differs from the item's own code.
    /// </summary>
    private readonly Action<DetraccionVentaRow> _codigoChanged;
    /// <summary>
    /// True only inside Update, so that setting CodigoElegido from the item is not mistaken for a
    /// user choice.
    /// </summary>
    private bool _loading;

    public DetraccionVentaRow(DetraccionVentaItem item, Action<DetraccionVentaRow> codigoChanged)
    {
        _codigoChanged = codigoChanged;
        Update(item);
    }

    public DetraccionVentaItem Item { get; private set; } = new();
    public IReadOnlyList<DetraccionTasa> Tasas => DetraccionTasas.Default;

    [ObservableProperty] private bool isSelected = true;

    public void Update(DetraccionVentaItem item)
    {
        _loading = true;
        Item = item;
        CodigoElegido = DetraccionTasas.Find(item.Codigo);
        _loading = false;
        // An empty property name tells WPF bindings that every property changed, so all derived
        // texts refresh after the item is swapped.
        OnPropertyChanged(string.Empty);
    }

    public string Documento => Item.Documento;
    /// <summary>
    /// A missing date gives an empty string, not a placeholder.
    /// </summary>
    public string FechaTexto => Item.Fecha?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
    public string Cliente => Item.Cliente;
    public string Ruc => Item.Ruc;
    public string CodigoTexto => Item.CodigoTexto;

    /// <summary>Se puede corregir el código si falta, o si el usuario lo eligió él mismo y aún no está listo.</summary>
    public bool PuedeElegirCodigo =>
        Item.Estado == DetraccionVentaEstado.SinCodigo
        || (CodigoElegidoPorUsuario && Item.Estado != DetraccionVentaEstado.Listo);
    public string TotalTexto => Item.TotalTexto;
    /// <summary>
    /// N0 drops the decimals and uses invariant grouping, e.g. 1234.4 gives "S/ 1,234"; a null
    /// amount shows a dash.
    /// </summary>
    public string MontoTexto => Item.Monto is { } v ? "S/ " + v.ToString("N0", CultureInfo.InvariantCulture) : "—";
    public string EstadoTexto => Item.EstadoTexto;
    public string ConstanciaTexto => Item.Constancia.Length == 0 ? string.Empty : "Constancia " + Item.Constancia;

    /// <summary>«Listo» solo si el depósito ya está vinculado; si no, sigue la indicación del comprobante.</summary>
    public string QueHacer => Vinculado && Item.QueHacer == "Listo" ? "Listo (depósito vinculado)" : Item.QueHacer;

    private bool _codigoElegidoPorUsuario;

    public bool CodigoElegidoPorUsuario
    {
        get => _codigoElegidoPorUsuario;
        set
        {
            // SetProperty returns true only when the value really changed, so PuedeElegirCodigo is
            // re-notified only then.
            if (SetProperty(ref _codigoElegidoPorUsuario, value))
            {
                OnPropertyChanged(nameof(PuedeElegirCodigo));
            }
        }
    }

    /// <summary>
    /// Maps the state to a tone key for styling; states not listed here fall back to "quiet".
    /// </summary>
    public string Tono => Item.Estado switch
    {
        DetraccionVentaEstado.SinCuenta => "late",
        DetraccionVentaEstado.SinCodigo => "soon",
        DetraccionVentaEstado.Pendiente => "soon",
        DetraccionVentaEstado.Listo => "ok",
        _ => "quiet",
    };

    /// <summary>Código de detracción seleccionado.</summary>
    [ObservableProperty] private DetraccionTasa? codigoElegido;

    [ObservableProperty] private string cuentaAsiento = string.Empty;

    partial void OnCodigoElegidoChanged(DetraccionTasa? value)
    {
        // Nothing is reported while loading, when the selection is cleared, or when the chosen
        // code equals the item's current code.
        if (!_loading && value != null && value.Codigo != Item.Codigo)
        {
            _codigoChanged(this);
        }
    }

    /// <summary>Depósito del banco ya vinculado: pasa a Listo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QueHacer))]
    private bool vinculado;
}

public sealed partial class DetraccionVentaChip : ObservableObject
{
    /// <summary>
    /// Matches is the predicate that decides which rows this chip covers; Count and IsSelected are
    /// observable so that the UI can bind to them.
    /// </summary>
    public DetraccionVentaChip(string label, Func<DetraccionVentaRow, bool> matches, string tone = "")
    {
        Label = label;
        Matches = matches;
        Tone = tone;
    }

    public string Label { get; }
    public Func<DetraccionVentaRow, bool> Matches { get; }
    public string Tone { get; }
    [ObservableProperty] private int count;
    [ObservableProperty] private bool isSelected;
}

public partial class DetraccionesComprasViewModel
{
    /// <summary>
    /// Deserializa un archivo JSON y nunca lanza: si el archivo no existe, está
    /// ilegible o truncado (p. ej. PC apagada a medio guardar), registra el aviso
    /// y devuelve <c>null</c>. Como este helper corre en «fire and forget» desde el
    /// constructor, propagar la excepción mataba toda la ventana de Detracciones.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(string path) where T : class
    {
        try
        {
            // A missing file is a normal case: it returns null without logging.
            if (!File.Exists(path))
            {
                return null;
            }

            await using var stream = File.OpenRead(path);
            // A file that contains the JSON literal null also deserializes to null.
            return await JsonSerializer.DeserializeAsync<T>(stream);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only these three exception kinds are turned into null; any other exception still
            // propagates to the caller.
            Log.Warning(ex, "Detracciones: no se pudo leer {Path}", path);
            return null;
        }
    }
}

public partial class DetraccionesComprasViewModel
{
    /// <summary>Cierra el flujo: valida y valoriza los depósitos, guarda el lote, genera el archivo y abre su carpeta.</summary>
    [RelayCommand]
    private async Task GenerarLoteAsync()
    {
        LoteMessage = string.Empty;
        LoteMessageIsError = false;

        try
        {
            // The number is trimmed before validation, so " 260014 " is accepted as 260014.
            var lote = LoteNumero.Trim();
            if (!DetraccionPagoMasivo.IsValidLote(lote))
            {
                throw new InvalidOperationException("El número de lote son 6 dígitos: los 2 últimos del año y un correlativo (por ejemplo 260014).");
            }

            using var scope = _scopeFactory.CreateScope();
            var prefill = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetSolLoginPrefillAsync();
            var ruc = prefill.Ruc;
            // The RUC must be exactly 11 characters; an unconfigured, empty prefill stops here.
            if (ruc.Length != 11)
            {
                throw new InvalidOperationException("Falta el RUC de la empresa: configúralo en Utilitarios → Integraciones, tarjeta SUNAT.");
            }

            // When the context is not a SessionCompanyContext, the issuer name goes into the file
            // empty.
            var emisor = (_companyContext as SessionCompanyContext)?.CompanyRazonSocial ?? string.Empty;

            // A null amount becomes 0 in the deposit line; every line gets the same period and the
            // constant "01".
            List<DetraccionPagoLinea> depositos = [.. LoteRows.Select(r => new DetraccionPagoLinea(
                r.Item.Ruc,
                r.Item.Codigo,
                r.Item.CuentaBn,
                r.Item.Monto ?? 0m,
                PerTributario,
                r.Item.Row.TipoCp,
                r.Item.Row.Serie,
                r.Item.Row.Numero,
                "01"))];

            var contenido = DetraccionPagoMasivo.Build(ruc, emisor, lote, depositos);
            var nombre = DetraccionPagoMasivo.FileName(ruc, lote);

            // The preview lists only the first 8 rows; with more rows, an ellipsis line follows
            // them in the prompt.
            var detalle = string.Join("\n", LoteRows.Take(8).Select(r => $"• {r.Item.Documento} {r.Item.Proveedor}: S/ {(r.Item.Monto ?? 0m).ToString("N0", CultureInfo.InvariantCulture)}"));
            // With no Confirm delegate, no prompt is shown; declining returns and leaves the
            // message empty.
            if (Confirm is not null && !Confirm($"Se generará el archivo de pago masivo para subir en SUNAT (SOL):\n\n• Lote {lote} · periodo {PerTributario}\n" +
                                $"• {LoteRows.Count} detracción(es) · total {LoteTotalText}\n\n{detalle}{(LoteRows.Count > 8 ? "\n…" : string.Empty)}\n\n" +
                                $"El número de lote queda usado. ¿Generar el archivo?"))
            {
                return;
            }

            // Each period gets its own subfolder under the base folder, created before any save
            // dialog opens.
            var carpeta = Path.Combine(_baseFolder, PerTributario);
            Directory.CreateDirectory(carpeta);
            var destino = RequestSavePath is null
                ? Path.Combine(carpeta, nombre)
                : RequestSavePath(nombre, carpeta);
            // A null or empty path means the save was cancelled, so nothing is written.
            if (string.IsNullOrEmpty(destino))
            {
                return;
            }

            // A different file name only warns; the file is still written, and the error flag set
            // here suppresses the later success message.
            if (!Path.GetFileName(destino).Equals(nombre, StringComparison.OrdinalIgnoreCase))
            {
                LoteMessage = $"Ojo: SOL solo acepta el archivo con el nombre {nombre}.";
                LoteMessageIsError = true;
            }

            // Un lote ya generado no se reemplaza por accidente: sus depósitos ya están vinculados al cargo del banco.
            var existente = await ReadJsonAsync<DetraccionLoteGuardado>(LotePath(PerTributario, lote));
            // Only a saved lote with at least one linked item blocks the write; an unlinked or
            // unreadable record is overwritten.
            if (existente?.Items.Any(i => i.Vinculado) == true)
            {
                throw new InvalidOperationException($"El lote {lote} ya se generó y está vinculado a su cargo del banco. Usa otro número de lote.");
            }
            // ASCII encoding replaces any non-ASCII character, such as an accented name, with '?'.
            await File.WriteAllTextAsync(destino, contenido, System.Text.Encoding.ASCII);

            // The lote is marked as used only after the file write succeeds.
            await SaveLoteUsedAsync(lote);

            // Total sums the deposit amounts, with null amounts already counted as 0.
            _loteActual = new DetraccionLoteGuardado
            {
                Lote = lote,
                Periodo = PerTributario,
                Generado = DateTime.Now,
                Total = depositos.Sum(l => l.Monto),
                Archivo = destino,
                Items = [.. LoteRows.Select(r => new DetraccionLoteItem
                {
                    Clave = r.Item.Clave,
                    Ruc = r.Item.Ruc,
                    TipoCp = r.Item.Row.TipoCp,
                    Serie = r.Item.Row.Serie,
                    Numero = r.Item.Row.Numero,
                    Documento = r.Item.Documento,
                    Proveedor = r.Item.Proveedor,
                    Monto = r.Item.Monto ?? 0m,
                    Dolares = SireComparer.NormalizeCurrency(r.Item.Row.Moneda) == "USD",
                    TipoCambio = r.Item.Row.TipoCambio,
                })],
            };
            // Any in-memory entry with the same lote number is removed before the new one is
            // added, so the list holds one record per lote.
            await WriteJsonAsync(LotePath(PerTributario, lote), _loteActual);
            _lotes.RemoveAll(x => x.Lote == lote);
            _lotes.Add(_loteActual);
            LoteEsNuevo = false;

            LoteArchivo = destino;
            LoteArchivoListo = true;
            CargoNota = "Cuando el banco cargue el pago, importa el estado de cuenta y pulsa «Buscar el cargo».";
            Rebuild();
            // A name-mismatch warning is kept instead of being replaced by the success text.
            if (!LoteMessageIsError)
            {
                LoteMessage = $"Listo: {nombre} ({LoteRows.Count} depósito(s), {LoteTotalText}). Ahora súbelo en SOL.";
            }

            Log.Information("Detracciones: lote {Lote} generado con {Count} depósitos en {Path}", lote, LoteRows.Count, destino);
            // Opens the folder of the chosen destination, which may differ from the period folder.
            OpenPath(Path.GetDirectoryName(destino));
        }
        catch (Exception ex)
        {
            // Every failure, including the validation messages thrown above, is logged and shown
            // to the user as an error.
            Log.Warning(ex, "Detracciones: no se pudo generar el archivo de pago masivo");
            LoteMessage = ex.Message;
            LoteMessageIsError = true;
        }
    }
}
