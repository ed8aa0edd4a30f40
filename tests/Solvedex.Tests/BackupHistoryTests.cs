/*
 * Checks that a backup file deleted by retention is flagged in the company's backup history with
 * the reason given: two dated zip files are written to a temp folder, the older one is logged,
 * retention keeps only the newest, and refreshing the history then shows that record as deleted.
 */
using Solvedex.Application.Backups;
using Solvedex.Persistence.Backups;
using Xunit;

namespace Solvedex.Tests;

/// <summary>The backup history, kept per company in the machine's application-data folder.</summary>
public sealed class BackupHistoryTests
{
    [Fact]
    public void A_backup_removed_by_retention_is_marked_as_deleted_by_retention()
    {
        var companyId = Guid.NewGuid();
        var folder = Directory.CreateTempSubdirectory("solvedex-backups-").FullName;
        try
        {
            var old = Path.Combine(folder, "fenrino_20260101_020000.zip");
            File.WriteAllText(old, "viejo");
            File.WriteAllText(Path.Combine(folder, "fenrino_20260301_020000.zip"), "nuevo");
            BackupStore.AppendHistory(companyId, new BackupRecord { StartedAt = new DateTime(2026, 1, 1, 2, 0, 0), Succeeded = true, FilePath = old });

            // What BackupService.RunAllAsync does after each backup: retention, then the history.
            var retention = BackupEngine.ApplyRetention(folder, "fenrino_", keepLast: 1);
            BackupStore.MarkDeleted(companyId, retention.Deleted, "lo borró la retención de Solvedex (backup antiguo).");

            var record = Assert.Single(BackupStore.RefreshDeleted(companyId));
            Assert.Equal((true, "lo borró la retención de Solvedex (backup antiguo)."), (record.FileDeleted, record.DeletedReason));
        }
        finally
        {
            Directory.Delete(folder, true);
            // The history is stored under the company id in application data, outside the temp
            // folder, so it needs its own removal.
            FenrinoWorld.RemoveAppData(companyId, "Backups");
        }
    }
}
