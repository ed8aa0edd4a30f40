/*
 * Builds the balanced journal lines for one bank transaction. A bank-account line is paired with
 * counterpart lines taken from the transaction's reconciliation links, meaning saved rows plus any
 * unsaved preview links. When there are no links, the counterparts come from its direct-expense
 * lines instead. Every failure returns Built false, a Spanish message and an empty list, so
 * callers never receive a partial entry. Currency and exchange rate are stamped only after the
 * debit/credit check passes, and ApplyBankDocumentConventions runs last on the finished list.
 */
using Solvedex.Application.Abstractions;
using Solvedex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Solvedex.Persistence.CompanyDb;

public partial class JournalPreparationService : IJournalPreparationService
{
    /// <summary>
    /// Arma las líneas del asiento de un movimiento: la del banco y, como contrapartida, los documentos
    /// vinculados (con sus deducciones) o, sin vínculos, el gasto directo del movimiento. El asiento debe
    /// cuadrar; si no, o si falta una cuenta, devuelve el motivo y ninguna línea.
    /// <paramref name="extraLinks"/> son vínculos propuestos que aún no se guardaron (vista previa).
    /// </summary>
    private async Task<(bool Built, string? Error, List<IntegrationOutboxLine> Lines)> BuildJournalLinesAsync(
        CompanyDbContext db, BankTransaction transaction, BankAccount bankAccount, string effectiveGlosa,
        CancellationToken cancellationToken, List<BankReconciliationLink>? extraLinks = null)
    {
        // A null or whitespace-only origin code fails before any query runs. The trimmed value is
        // kept and handed to ApplyBankDocumentConventions at the end.
        var origin = bankAccount.FenrinoOrigenCode?.Trim();
        if (string.IsNullOrEmpty(origin))
            return (false, "La cuenta bancaria de este movimiento no tiene el origen de FENRINO (Bancos → Configuración de Cuentas).", []);

        // Take Credit 500 and Debit 0: the bank line is a 500 debit and every counterpart goes on
        // the credit side. When both are zero, amount is 0 and the outgoing layout is used.
        var isIngreso = transaction.Credit > 0;
        var amount = isIngreso ? transaction.Credit : transaction.Debit;
        var counterLines = new List<IntegrationOutboxLine>();

        var links = await db.BankReconciliationLinks
            .Include(l => l.Deductions)
            .Where(l => l.BankTransactionId == transaction.Id)
            .ToListAsync(cancellationToken);
        // Preview links are appended after the saved ones and count even when nothing is saved
        // yet.
        if (extraLinks is not null) links.AddRange(extraLinks);

        // Once any link exists, the direct-expense rows and the transaction's expense account are
        // ignored.
        if (links.Count > 0)
        {
            foreach (var link in links)
            {
                string? account, party, number, type;
                DateTime? issue, due;
                // Any target type other than Receivable is read as a payable. A missing document
                // aborts the whole build instead of skipping that link.
                if (link.TargetType == ReconciliationTargetType.Receivable)
                {
                    var ar = await db.AccountsReceivable.FindAsync([link.DocumentId], cancellationToken);
                    if (ar is null) return (false, "Uno de los documentos vinculados ya no existe en Cuentas por Cobrar.", []);
                    (account, party, number, type, issue, due) = (ar.ChartAccountCode, ar.CustomerCode, ar.DocumentNumber, ar.DocumentTypeCode, ar.IssueDate, ar.DueDate);
                }
                else
                {
                    var ap = await db.AccountsPayable.FindAsync([link.DocumentId], cancellationToken);
                    if (ap is null) return (false, "Uno de los documentos vinculados ya no existe en Cuentas por Pagar.", []);
                    (account, party, number, type, issue, due) = (ap.ChartAccountCode, ap.SupplierCode, ap.DocumentNumber, ap.DocumentTypeCode, ap.IssueDate, ap.DueDate);
                }

                if (string.IsNullOrWhiteSpace(account))
                    return (false, $"El documento {number} no tiene cuenta contable: impórtalo de nuevo desde FENRINO.", []);

                // The document is settled on the side opposite to the bank line, by its coverage:
                // the bank amount plus or minus the deductions, which balance the difference.
                var coverage = LinkDeductionMath.DocumentCoverage(link);
                counterLines.Add(new IntegrationOutboxLine
                {
                    AccountCode = account.Trim(),
                    Debit = isIngreso ? 0m : coverage,
                    Credit = isIngreso ? coverage : 0m,
                    Glosa = string.IsNullOrWhiteSpace(link.Notes) ? effectiveGlosa : link.Notes!,
                    PartyCode = party,
                    DocumentNumber = number,
                    DocumentTypeCode = type,
                    DocumentDate = issue,
                    DocumentDueDate = due,
                });
                // Null party, number or type reach the deduction lines as empty strings.
                AddDeductionLines(counterLines, link, party ?? string.Empty, number ?? string.Empty, type ?? string.Empty, effectiveGlosa);
            }
        }
        else
        {
            var directLines = await db.BankTransactionDirectExpenseLines
                .Where(l => l.BankTransactionId == transaction.Id)
                .ToListAsync(cancellationToken);
            // The transaction-level account is used only when no direct-expense rows are saved. It
            // becomes one in-memory line for the full amount, so an outgoing 250.00 gives a single
            // 250.00 debit. That line is never added to the context.
            if (directLines.Count == 0 && !string.IsNullOrWhiteSpace(transaction.DirectExpenseAccountCode))
                directLines.Add(new BankTransactionDirectExpenseLine { AccountCode = transaction.DirectExpenseAccountCode, Amount = amount });
            if (directLines.Count == 0)
                return (false, "El movimiento no está vinculado a documentos ni tiene una cuenta de gasto directo: vincúlalo o asígnale una cuenta antes de preparar el asiento.", []);

            foreach (var line in directLines)
            {
                // All direct lines share the transaction's party and document fields; only
                // account, amount and description differ.
                counterLines.Add(new IntegrationOutboxLine
                {
                    AccountCode = line.AccountCode.Trim(),
                    Debit = isIngreso ? 0m : line.Amount,
                    Credit = isIngreso ? line.Amount : 0m,
                    Glosa = string.IsNullOrWhiteSpace(line.Description) ? effectiveGlosa : line.Description!,
                    PartyCode = transaction.DirectExpensePartyCode,
                    DocumentNumber = transaction.DirectExpenseDocumentNumber,
                    DocumentTypeCode = transaction.DirectExpenseDocumentTypeCode,
                });
            }
        }

        // The bank line always comes first, on the side opposite its counterparts.
        var lines = new List<IntegrationOutboxLine>
        {
            new()
            {
                AccountCode = bankAccount.ChartAccountCode!.Trim(),
                Debit = isIngreso ? amount : 0m,
                Credit = isIngreso ? 0m : amount,
                Glosa = effectiveGlosa,
            }
        };
        lines.AddRange(counterLines);

        // A difference of up to 0.01 is tolerated. Example: an incoming 1,000.00 whose links cover
        // 990.00 gives a difference of 10.00. The message then reports 1,000.00 + (-10.00) =
        // 990.00.
        var difference = lines.Sum(l => l.Debit) - lines.Sum(l => l.Credit);
        if (Math.Abs(difference) > 0.01m)
            return (false, $"El asiento no cuadra: el movimiento es de {amount:N2} y sus vínculos y deducciones suman " +
                           $"{amount + (isIngreso ? -difference : difference):N2}. Ajusta los vínculos antes de preparar.", []);

        // Dollar movements go in dollars at the manual rate when the user gave one.
        var currency = string.Equals(transaction.Currency, "USD", StringComparison.OrdinalIgnoreCase) ? "D" : "S";
        // The currency code is set even without a manual rate. ExchangeRate is left untouched when
        // the rate is null, zero or negative.
        foreach (var line in lines)
        {
            line.Currency = currency;
            if (transaction.ManualExchangeRate is > 0m) line.ExchangeRate = transaction.ManualExchangeRate.Value;
        }

        ApplyBankDocumentConventions(lines, transaction, origin, bankAccount.ChartAccountCode);
        return (true, null, lines);
    }
}
