using System;
using System.Globalization;
using Solvedex.Application.Reconciliation;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Factura a la que se le aplica una retención o percepción del agente. Su cuenta por cobrar o por pagar va en el
/// HABER del voucher.
/// </summary>
public sealed record IgvAgentTargetDoc(
    string Ruc,
    string DocumentTypeCode,
    string DocumentNumber,
    DateTime? IssueDate,
    decimal? Amount,
    decimal Balance,
    string CurrencyCode,
    string ChartAccountCode,
    DateTime? DueDate = null)
{
    /// <summary>Comprobante en dólares: el voucher del agente solo trabaja soles, así que estos se regularizan en
    /// FENRINO.</summary>
    public bool IsDollar => DocumentCurrency.IsDollar(CurrencyCode);

    /// <summary>Etiqueta para la grilla: "Tipo Número · moneda importe · fecha".</summary>
    public string Label =>
        $"{DocumentTypeCode} {DocumentNumber} · {(IsDollar ? "US$" : "S/")} {(Amount ?? Balance).ToString("N2", CultureInfo.InvariantCulture)}"
        + (IssueDate is { } d ? $" · {d:dd/MM/yyyy}" : string.Empty);
}
