/*
 * Loads the latest saved SIRE proposal for a book and tax period from the period's "propuesta"
 * folder and merges manually added rows into it. Without a saved proposal, it returns only the
 * manual rows and a message saying so.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    public async Task<SireDownloadResult> LoadSavedProposalAsync(
        SireBook book,
        string perTributario,
        CancellationToken cancellationToken = default)
    {
        // An invalid period returns a default result without touching the disk.
        if (!IsValidPeriod(perTributario))
            return new SireDownloadResult();

        var periodFolder = await GetPeriodFolderAsync(book, perTributario, cancellationToken);
        var proposalRoot = Path.Combine(periodFolder, "propuesta");
        // Picks the subfolder whose name sorts last ordinally, so names compare character by
        // character and "9" outranks "10". A missing root counts as no proposal.
        var latest = !Directory.Exists(proposalRoot)
            ? null
            : Directory.EnumerateDirectories(proposalRoot)
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .FirstOrDefault();

        if (latest is null)
        {
            // Aún sin propuesta descargada, pero los ajustes manuales deben verse igual.
            var manual = await GetManualRowsAsync(book, perTributario, cancellationToken);
            return new SireDownloadResult
            {
                Message = manual.Count > 0
                    ? $"Todavía no se descargó la propuesta de este periodo. {manual.Count} agregado(s) a mano."
                    : "Todavía no se descargó la propuesta de este periodo.",
                Rows = manual
            };
        }

        var parsed = ReadProposalFolder(latest, book);
        // The shown timestamp is the folder's creation time, not anything read from its files.
        var legacyWrittenAt = Directory.GetCreationTime(latest);
        var (combined, addedCount) = await WithManualRowsAsync(book, perTributario, parsed.Rows, cancellationToken);

        // The message count covers parsed proposal rows only, and manual additions are reported
        // apart, while Rows holds both; Files lists only the chosen folder's top-level files.
        var summary = new SireDownloadResult
        {
            Succeeded = true,
            Message = $"Propuesta guardada el {legacyWrittenAt:dd/MM/yyyy HH:mm}: {parsed.Rows.Count} comprobantes"
                      + (addedCount > 0 ? $" y {addedCount} agregado(s) a mano." : "."),
            Files = Directory.EnumerateFiles(latest).ToList(),
            Rows = combined
        };
        return summary;
    }
}
