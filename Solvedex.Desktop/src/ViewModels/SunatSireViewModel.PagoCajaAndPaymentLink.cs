using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Sunat;
using Solvedex.Desktop.Services;
using Solvedex.Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Validaci&#243;n del SIRE (Registro de Ventas e Ingresos / de Compras) contra SUNAT.</summary>
public sealed partial class SunatSireViewModel : ObservableObject
{
    /// <summary>Aplica (o quita, si <paramref name="pago"/> es null) un pago con caja a los
    /// comprobantes seleccionados: los graba como glosas «mi propia data» y por eso se jalan a
    /// FENRINO por el cauce normal (API directa o cola).</summary>
    /// <returns>El mensaje que muestra el grid (cuenta y totales).</returns>
    public async Task<string> ApplyPagoCajaAsync(
        IReadOnlyList<SireComparisonRow> rows, SirePagoCaja? pago)
    {
        var targets = DocDataTargets(rows);
        if (targets.Count == 0) return string.Empty;

        SirePagoCaja? aGuardar = null;
        if (pago != null)
        {
            // Control en caja = lo de SUNAT de cada comprobante (sin la detracci&#243;n del
            // comprobante: esa no se paga por caja).
            (var total, var moneda) = TotalPago(targets);
            // An empty currency from TotalPago means the vouchers are in mixed currencies.
            if (moneda.Length == 0)
                throw new InvalidOperationException(
                    "Para pagar con caja, los comprobantes deben ser de la misma moneda.");
            if (!string.Equals(moneda, pago.Moneda, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Los comprobantes están en {(moneda == "USD" ? "dólares" : "soles")}: " +
                    "elige esa moneda para el pago.");
            // A tolerance of 0.05 absorbs cent rounding across several vouchers. Example: a SUNAT
            // total of 1,000.00 accepts a breakdown from 999.95 to 1,000.05.
            if (Math.Abs(pago.Total - total) > 0.05m)
                throw new InvalidOperationException(
                    $"El desglose suma {pago.Total:N2} y el total SUNAT es {total:N2}: " +
                    "deben ser iguales.");
            // El grupo se asigna aqu&#237;: toda la operaci&#243;n (varios comprobantes) va
            // junta en una jalada por ventanilla.
            aGuardar = pago with { Grupo = Guid.NewGuid().ToString("N") };
        }
        // Quitar el pago = llevarlo a sus valores por defecto.
        var quitar = new SirePagoCaja(string.Empty, string.Empty, string.Empty, Array.Empty<SirePagoCajaLinea>());
        // Removing a payment saves all-empty values rather than deleting the entry. The existing
        // gloss and its origin are kept unchanged. Keys are compared ordinally and must be unique,
        // or ToDictionary throws.
        var glosas = targets.ToDictionary(r => r.Key, r => new SireGlosaEntry(r.Glosa, r.GlosaOrigen, PagoCaja: aGuardar ?? quitar), StringComparer.Ordinal);

        using (var scope = _scopeFactory.CreateScope())
        {
            var sire = scope.ServiceProvider.GetRequiredService<ISunatSireService>();
            await sire.SaveGlosasAsync(Book, PerTributario, glosas);
        }
        // In-memory rows are updated only after the save has succeeded. If the save throws, the
        // grid keeps its previous state.
        foreach (var r in targets) r.PagoCaja = aGuardar;

        string mensaje;
        if (aGuardar != null)
        {
            mensaje = $"Pago con caja de {targets.Count} comprobante(s) por {aGuardar.Total:N2} " +
                      $"en el origen {aGuardar.Origen} " +
                      $"({string.Join(", ", aGuardar.Lineas.Select(l => $"{l.Cuenta} {l.Importe:N2}"))}). " +
                      "Se graba al llevarlos a FENRINO.";
        }
        else
        {
            mensaje = $"Pago con caja quitado de {targets.Count} comprobante(s).";
        }
        SetGridMessage(mensaje, false);
        return mensaje;
    }

    public string SendJournalButtonText =>
        DirectFenrinoDispatch.IsEnabled ? "Enviar asiento a FENRINO" : "Preparar asiento (Cola)";

    public string PaymentLinkTitle => IsVentas ? "Vincular cobranza (Bancos)" : "Vincular pago (Bancos)";

    public bool HasPaymentLinkOptions => PaymentLinkOptions.Count > 0;

    private ReconciliationTargetType PaymentTargetType
        => IsVentas ? ReconciliationTargetType.IngresoCxc : ReconciliationTargetType.EgresoCxp;

    private void InvalidatePendingMovements() => _pendingMovements = null;

    /// <summary>Movimientos del banco pendientes de vincular — compartidos por todos los
    /// comprobantes del grid, as&#237; que solo se leen de la base una vez y se reusan (se
    /// tiran al vincular, cuando la pendencia cambia).</summary>
    private async Task<IReadOnlyList<Solvedex.Application.Reconciliation.TransactionCandidateDto>> PendingMovementsAsync()
    {
        var current = _pendingMovements;
        // Reuse only while all three hold: a list was loaded, the book side (sales or purchases)
        // hasn't changed since, and it is under two minutes old. Switching between sales and
        // purchases must reload, because income and expense movements are different sets.
        if (current != null && _pendingMovementsVentas == IsVentas
            && DateTime.Now - _pendingMovementsAt < TimeSpan.FromMinutes(2))
        {
            return current;
        }
        using var scope = _scopeFactory.CreateScope();
        var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();
        // At most 2000 pending movements are read, and that limit caps what matching can see.
        var loaded = await reconciliation.GetPendingMovementsAsync(PaymentTargetType, null, 2000);
        _pendingMovements = loaded;
        _pendingMovementsAt = DateTime.Now;
        _pendingMovementsVentas = IsVentas;
        return loaded;
    }

    private async Task LoadPaymentLinkAsync(SireComparisonRow? row)
    {
        // Every load bumps the version, so a slower earlier load that finishes after the user
        // picked another voucher sees a mismatch and stops without filling the panel with stale
        // options.
        var version = ++_paymentLinkVersion;
        // The linked journal is cleared only when the voucher key changes. Reloading the same
        // voucher, as after a successful link, keeps the journal that is ready to send.
        if (row?.Key != _paymentLinkRowKey)
        {
            // Otro comprobante: el asiento que estaba listo en pantalla ya no corresponde.
            _paymentLinkRowKey = row?.Key;
            ClearLinkedJournal();
        }
        OnPropertyChanged(nameof(SendJournalButtonText));
        PaymentLinkOptions.Clear();
        PaymentLinkNote = string.Empty;
        PaymentLinkResult = string.Empty;
        PaymentLinkResultIsError = false;
        CanLinkPayment = false;
        ShowPaymentLink = row?.Sunat != null;
        OnPropertyChanged(nameof(PaymentLinkTitle));
        OnPropertyChanged(nameof(HasPaymentLinkOptions));

        if (row?.Sunat == null) return;

        try
        {
            var candidatos = await PendingMovementsAsync();
            // Checked right after the await, because the selection may have changed while the
            // movements were loading.
            if (version != _paymentLinkVersion) return; // el usuario ya cambi&#243; de comprobante

            // At most five candidates are kept. The XML detraction is passed in so the match can
            // take the amount net of it.
            var found = SirePagoMatcher.Find(row.Sunat, DetraccionDelXmlDoc(row), candidatos, 5);
            var mejor = SirePagoMatcher.AutoPick(found);
            foreach (var c in found)
                PaymentLinkOptions.Add(new SirePaymentLinkOption(c) { IsBest = c == mejor });
            OnPropertyChanged(nameof(HasPaymentLinkOptions));
            // Options are still listed for a voucher that is only in SUNAT, but linking stays off
            // until it exists in FENRINO as an open receivable or payable.
            CanLinkPayment = row.Status != SireMatchStatus.OnlyInSunat;

            var verbo = IsVentas ? "cobranza" : "pago";
            if (found.Count == 0)
            {
                PaymentLinkNote = candidatos.Count == 0
                    ? "No hay movimientos del banco pendientes de vincular (" +
                      (IsVentas ? "ingresos" : "egresos") + "). Importa el extracto en Bancos."
                    : "Ningún movimiento del banco pendiente calza con este comprobante " +
                      "(importe, moneda, fecha y RUC). Si el " + verbo + " es parcial o agrupado, vincúlalo " +
                      "desde Bancos.";
            }
            else if (!CanLinkPayment)
            {
                PaymentLinkNote = "Este comprobante aún no está en FENRINO: llévalo primero " +
                                  "(«Llevar a FENRINO», donde también puedes elegir el " + verbo + ") y luego " +
                                  "vincúlalo aquí.";
            }
            else
            {
                PaymentLinkNote = mejor is not null
                    ? "El marcado como «sugerido» es el que mejor calza. " +
                      "Al vincularlo, el asiento del " + verbo + " se envía luego desde Bancos (Procesar)."
                    : "Elige el movimiento que corresponde. " +
                      "Al vincularlo, el asiento del " + verbo + " se envía luego desde Bancos (Procesar).";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudieron leer los movimientos del banco para {Key}", row.Key);
            // Same version check for the error path, so a failure from an abandoned load doesn't
            // overwrite the note for the voucher now shown.
            if (version == _paymentLinkVersion)
                PaymentLinkNote = "No se pudieron leer los movimientos del banco: " + ex.Message;
        }
    }

    /// <summary>Confirmaci&#243;n del usuario antes de actuar sobre el comprobante. Si es null
    /// act&#250;a sin preguntar.</summary>
    public Func<string, bool>? Confirm { get; set; }

    [RelayCommand]
    private async Task LinkPaymentAsync(SirePaymentLinkOption? option)
    {
        var row = SelectedRow;
        // A second click is ignored while a link is in progress, and there is nothing to do
        // without an option or a SUNAT voucher.
        if (option == null || row?.Sunat == null || IsLinkingPayment) return;
        IsLinkingPayment = true;
        PaymentLinkResult = string.Empty;
        PaymentLinkResultIsError = false;

        try
        {
            var item = row.Sunat;
            var candidate = option.Candidate;
            using var scope = _scopeFactory.CreateScope();
            var reconciliation = scope.ServiceProvider.GetRequiredService<IReconciliationService>();

            var document = await FindOpenDocumentAsync(reconciliation, item);
            if (document == null)
            {
                // Puede ser reci&#233;n llevado a FENRINO: se traen los pendientes de nuevo y
                // se reintenta (as&#237; no hace falta ir y volver a «Pendientes»).
                PaymentLinkResult = "Trayendo los pendientes de FENRINO…";
                // After a failed lookup, pending documents are imported from FENRINO once and the
                // search is repeated a single time; there is no further retry.
                var importado = IsVentas
                    ? await scope.ServiceProvider.GetRequiredService<IAccountReceivableService>().ImportFromFenrinoAsync()
                    : await scope.ServiceProvider.GetRequiredService<IAccountPayableService>().ImportFromFenrinoAsync();
                if (!importado.Succeeded)
                {
                    SetPaymentLinkError("No se pudieron traer los pendientes de FENRINO: " + importado.ErrorMessage);
                    return;
                }
                document = await FindOpenDocumentAsync(reconciliation, item);
            }
            if (document == null)
            {
                SetPaymentLinkError(IsVentas
                    ? "El comprobante no aparece entre los pendientes de Cuentas por Cobrar: puede estar ya cobrado en FENRINO."
                    : "El comprobante no aparece entre los pendientes de Cuentas por Pagar: puede estar ya pagado en FENRINO.");
                return;
            }

            // The link amount is the smaller of what is left on the bank movement and the document
            // balance, so a partial or grouped payment never over-applies. Example: remaining
            // 500.00 and balance −320.00 give 320.00. The balance is taken as an absolute value
            // because its sign can vary by side.
            var amount = Math.Min(candidate.Movement.Remaining, Math.Abs(document.Balance));
            // Zero or negative means either the movement or the document is already fully applied.
            if (amount <= 0)
            {
                SetPaymentLinkError("El comprobante no tiene saldo pendiente.");
                return;
            }

            // Se confirma ANTES de crear nada: el v&#237;nculo queda guardado.
            if (Confirm != null && !Confirm(
                    $"Se vinculará este {(IsVentas ? "cobro" : "pago")} con el comprobante en " +
                    $"{(IsVentas ? "Cuentas por Cobrar" : "Cuentas por Pagar")}:\n\n" +
                    $"• Comprobante: {row.TipoCp} {row.Serie}-{row.Numero} · {row.RazonSocial.Trim()}\n" +
                    $"• Movimiento: {candidate.Movement.TransactionDate:dd/MM/yyyy} · {candidate.Movement.BankAccountLabel} · " +
                    $"{candidate.Movement.CurrencyLabel} {amount:N2}\n\n" +
                    "¿Vincular?"))
            {
                PaymentLinkResult = string.Empty;
                return;
            }

            await reconciliation.CreateLinkAsync(new CreateReconciliationLinkRequest
            {
                BankTransactionId = candidate.Movement.TransactionId,
                TargetType = PaymentTargetType,
                DocumentId = document.DocumentId,
                Amount = amount,
                Notes = row.Glosa.Trim().Length > 0 ? row.Glosa.Trim() : null,
            });

            // The link changes what is still pending, so the cache has to be dropped before the
            // reload below or the linked movement would still appear.
            InvalidatePendingMovements();

            // El comprobante sigue a la vista y el v&#237;nculo qued&#243; hecho: se rearma la
            // lista (quedan los otros movimientos, por si el pago fue parcial o agrupado).
            await LoadPaymentLinkAsync(row);
            PaymentLinkResult =
                $"Vinculado: {candidate.Movement.TransactionDate:dd/MM/yyyy} · {candidate.Movement.BankAccountLabel} · " +
                $"{candidate.Movement.CurrencyLabel} {amount:N2}. " +
                $"Procésalo en Bancos para que el asiento del {(IsVentas ? "cobro" : "pago")} llegue a FENRINO.";

            LoadSupplierSectionAsync(row);

            // Asiento del cobro/pago listo para enviar AQU&#205;: ya no hace falta ir a Bancos.
            LinkedTransactionId = candidate.Movement.TransactionId;
            LinkedJournalText =
                $"Asiento del {(IsVentas ? "cobro" : "pago")}: {candidate.Movement.TransactionDate:dd/MM/yyyy} · " +
                $"{candidate.Movement.BankAccountLabel} · {candidate.Movement.CurrencyLabel} {amount:N2}";
            LinkedJournalResult = string.Empty;
            LinkedJournalResultIsError = false;
            LinkedJournalDone = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SIRE: no se pudo vincular el pago de {Key}", row.Key);
            SetPaymentLinkError("No se vinculó: " + ex.Message);
        }
        finally
        {
            IsLinkingPayment = false;
        }
    }

    [RelayCommand]
    private async Task RefreshPaymentLinkAsync()
    {
        InvalidatePendingMovements();
        await LoadPaymentLinkAsync(SelectedRow);
    }

    /// <summary>Pide que se muestre la Cola de Integraci&#243;n (donde se env&#237;an o
    /// reintentan los asientos).</summary>
    public event Action? OpenIntegrationOutboxRequested;

    public void RequestOpenIntegrationOutbox() => OpenIntegrationOutboxRequested?.Invoke();

    /// <summary>Limpia el asiento del cobro/pago (al volver a detectar, cerrar o cambiar de comprobante).</summary>
    private void ClearLinkedJournal()
    {
        LinkedTransactionId = null;
        LinkedJournalText = string.Empty;
        LinkedJournalResult = string.Empty;
        LinkedJournalResultIsError = false;
        LinkedJournalDone = false;
    }

    /// <summary>Vista previa del asiento del movimiento reci&#233;n vinculado (sirve elegir de qu&#233;
    /// caja va y en qu&#233; moneda antes de enviar). Null si no hay movimiento vinculado.</summary>
    public JournalPreviewViewModel? CreateLinkedJournalPreview()
        => LinkedTransactionId is { } id ? JournalPreviewViewModel.ForTransaction(_scopeFactory, id) : null;

    /// <summary>Prepara el asiento del cobro/pago reci&#233;n vinculado y lo deja en la cola.
    /// Con la conexi&#243;n directa activada va directo a FENRINO.</summary>
    [RelayCommand]
    private async Task SendLinkedJournalAsync()
    {
        // LinkedJournalDone blocks a second send of the same movement, including the case where it
        // was prepared but left in the queue.
        if (LinkedTransactionId is not { } transactionId || IsSendingJournal || LinkedJournalDone) return;
        if (Confirm != null && !Confirm(DirectFenrinoDispatch.IsEnabled
                ? $"Se enviará a FENRINO el asiento del {(IsVentas ? "cobro" : "pago")}:\n\n" +
                  $"{LinkedJournalText}\n\n¿Enviar?"
                : $"Se preparará el asiento del {(IsVentas ? "cobro" : "pago")} y quedará en " +
                  "Contabilidad → Cola de Integración para enviarlo a FENRINO:\n\n" +
                  $"{LinkedJournalText}\n\n¿Continuar?"))
        {
            return;
        }

        IsSendingJournal = true;
        LinkedJournalResult = string.Empty;
        LinkedJournalResultIsError = false;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            if (DirectFenrinoDispatch.IsEnabled)
            {
                var envio = await DirectFenrinoDispatch.PrepareAndSendAsync(
                    scope.ServiceProvider, transactionId, default, true);
                if (envio.Sent)
                {
                    LinkedJournalResult = $"Enviado a FENRINO — comprobante {envio.Voucher}.";
                    LinkedJournalDone = true;
                }
                else
                {
                    // Si se prepar&#243; pero no se envi&#243;, queda en la Cola de Integraci&#243;n
                    // para reintentarlo.
                    LinkedJournalResult = envio.Prepared
                        ? "El asiento se preparó, pero no se pudo enviar a FENRINO: " +
                          $"{envio.Error} Quedó en la Cola de Integración para reintentarlo."
                        : (envio.Error ?? "No se pudo preparar el asiento.");
                    LinkedJournalResultIsError = true;
                    // If preparation worked but sending failed, the journal is already in the
                    // queue and marked done, so this screen won't prepare it again. Retrying
                    // happens from the queue.
                    LinkedJournalDone = envio.Prepared;
                }
            }
            else
            {
                var result = await scope.ServiceProvider.GetRequiredService<IJournalPreparationService>()
                    .PrepareAsync(transactionId);
                if (result.Succeeded)
                {
                    LinkedJournalResult =
                        "Asiento preparado: revísalo y envíalo en Contabilidad → Cola de Integración.";
                    LinkedJournalDone = true;
                }
                else
                {
                    LinkedJournalResult = result.ErrorMessage ?? "No se pudo preparar el asiento.";
                    LinkedJournalResultIsError = true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SIRE: no se pudo preparar el asiento del movimiento {TransactionId}", transactionId);
            LinkedJournalResult = "No se pudo preparar el asiento: " + ex.Message;
            LinkedJournalResultIsError = true;
        }
        finally
        {
            IsSendingJournal = false;
        }

        // Se refrescan los datos del comprobante seleccionado.
        if (SelectedRow is { } row)
        {
            // Runs fire-and-forget, so it refreshes the selection that is current now, which may
            // not be the one that was sent.
            LoadSupplierSectionAsync(row);
        }
    }

    private void SetPaymentLinkError(string message)
    {
        PaymentLinkResult = message;
        PaymentLinkResultIsError = true;
    }

    /// <summary>El mismo comprobante en los pendientes de CxC/CxP, por serie+n&#250;mero y RUC de
    /// la empresa. La b&#250;squeda de dominio matchea substrings (un comprobante puede colarse
    /// por serie), as&#237; que se verifica serie+n&#250;mero exactos.</summary>
    private async Task<Solvedex.Application.Reconciliation.OpenDocumentSearchResultDto?> FindOpenDocumentAsync(
        IReconciliationService reconciliation, SireProposalRow item)
    {
        var buscado = FenrinoAppExport.DocumentNumber(item.Serie, item.Numero);
        var resultados = await reconciliation.SearchOpenDocumentsAsync(buscado, PaymentTargetType);
        var ruc = item.NroDocIdentidad.Trim();
        // The domain search matches substrings, so the result must also have the company's RUC,
        // compared after trimming and ignoring case, and the exact series and number.
        return resultados.FirstOrDefault(d =>
            string.Equals(d.PartyCode.Trim(), ruc, StringComparison.OrdinalIgnoreCase)
            && SameDocNumber(d.DocumentNumber, item.Serie, item.Numero));
    }

    /// <summary>Detracci&#243;n del XML del comprobante, redondeada a c&#233;ntimos. Null si no hay
    /// XML, no se puede leer o no trae detracci&#243;n.</summary>
    private static decimal? DetraccionDelXmlDoc(SireComparisonRow row)
    {
        var path = row.XmlPath;
        if (path is null || !File.Exists(path)) return null;
        try
        {
            var monto = CpeDocumentReader.ParseDocumentFile(path).DetraccionMonto;
            // Zero, negative or missing amounts count as no detraction. Any failure to parse the
            // XML also gives null, so matching goes on without it.
            return monto is > 0 ? DetraccionCompraBuilder.Redondear(monto.Value) : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool SameDocNumber(string documentNumber, string serie, string numero)
    {
        // Only the first dash or space splits the text, so the number part may itself contain
        // separators. Without a separator, the whole normalized string is compared against series
        // plus number joined together.
        var parts = documentNumber.Trim().ToUpperInvariant().Split(new[] { '-', ' ' }, 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return SireProposalParser.NormalizeNumero(documentNumber) == SireProposalParser.NormalizeNumero(serie + numero);
        return parts[0] == serie.Trim().ToUpperInvariant()
               && SireProposalParser.NormalizeNumero(parts[1]) == SireProposalParser.NormalizeNumero(numero);
    }
}
