/*
 * Reads two kinds of report input from the company database: open documents that still have a
 * balance, and bank transactions within a date range. Each query projects only the needed columns
 * and is run asynchronously with the caller's cancellation token. The rows are then mapped in
 * memory into the OpenDoc and TxRow records, where text cleanup happens.
 */
using Solvedex.Application.Reports;
using Solvedex.Domain.Entities;
using Solvedex.Persistence.CompanyDb;

using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    private sealed record OutboxRow(DateTime OccurredAt, IntegrationOutboxStatus Status, string EventType, int? RetryCount, string LastError, DateTime? SentAt);

    /// <summary>
    /// Receivables draw on customer columns and payables on supplier columns, but both fill the
    /// same OpenDoc shape. Only rows with a balance above zero are loaded, so settled documents and
    /// those with a zero or negative balance are left out.
    /// </summary>
    private static async Task<List<OpenDoc>> LoadOpenDocsAsync(CompanyDbContext db, bool receivable, CancellationToken ct)
    {
        if (receivable)
        {
            var rows = await db.AccountsReceivable
                .Where(x => x.Balance > 0)
                .Select(x => new
                {
                    CustomerCode = x.CustomerCode,
                    CustomerName = x.CustomerName,
                    DocumentNumber = x.DocumentNumber,
                    IssueDate = x.IssueDate,
                    DueDate = x.DueDate,
                    Balance = x.Balance,
                    CurrencyCode = x.CurrencyCode
                })
                .ToListAsync(ct);

            // This runs after ToListAsync, in memory. A null code or name becomes an empty string,
            // surrounding spaces are trimmed, and the currency code passes through
            // NormalizeCurrency.
            return rows
                .Select(x => new OpenDoc((x.CustomerCode ?? "").Trim(), (x.CustomerName ?? "").Trim(), x.DocumentNumber, x.IssueDate, x.DueDate, x.Balance, NormalizeCurrency(x.CurrencyCode)))
                .ToList();
        }
        else
        {
            var rows = await db.AccountsPayable
                .Where(x => x.Balance > 0)
                .Select(x => new
                {
                    SupplierCode = x.SupplierCode,
                    SupplierName = x.SupplierName,
                    DocumentNumber = x.DocumentNumber,
                    IssueDate = x.IssueDate,
                    DueDate = x.DueDate,
                    Balance = x.Balance,
                    CurrencyCode = x.CurrencyCode
                })
                .ToListAsync(ct);

            return rows
                .Select(x => new OpenDoc((x.SupplierCode ?? "").Trim(), (x.SupplierName ?? "").Trim(), x.DocumentNumber, x.IssueDate, x.DueDate, x.Balance, NormalizeCurrency(x.CurrencyCode)))
                .ToList();
        }
    }

    private static async Task<List<TxRow>> LoadTransactionsAsync(CompanyDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // The range covers whole days: time of day on from and to is dropped, and end is midnight
        // after the to day, used as an exclusive bound. For example, a range from day 3 to day 5
        // matches times from day 3 at 00:00 up to but not including day 6 at 00:00.
        var start = from.Date;
        var end = to.Date.AddDays(1);

        var rows = await db.BankTransactions
            .Where(t => t.TransactionDate >= start && t.TransactionDate < end)
            .Select(t => new
            {
                BankAccountId = t.BankAccountId,
                TransactionDate = t.TransactionDate,
                Debit = t.Debit,
                Credit = t.Credit,
                Status = t.Status
            })
            .ToListAsync(ct);

        return rows
            .Select(t => new TxRow(t.BankAccountId, t.TransactionDate, t.Debit, t.Credit, t.Status))
            .ToList();
    }

}
