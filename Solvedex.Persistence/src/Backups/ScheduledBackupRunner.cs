using Solvedex.Application.Abstractions;
using Solvedex.Application.Backups;

namespace Solvedex.Persistence.Backups;

public static class ScheduledBackupRunner
{
    /// <returns>0 si todo salió bien; 1 si algún backup falló; 2 si no hay Id de empresa; 3 si no hay configuración.</returns>
    public static async Task<int> RunAsync(string companyIdText, ICredentialStore credentialStore)
    {
        if (!Guid.TryParse(companyIdText, out var companyId))
            return 2;

        var job = BackupStore.LoadJob(companyId);
        if (job is null)
            return 3;

        // A configuration with no databases is treated like a missing one.
        if (job.Targets.Count == 0)
            return 3;

        var records = await BackupService.RunAllAsync(job, credentialStore, "Programado", CancellationToken.None);
        return records.All(r => r.Succeeded) ? 0 : 1;
    }
}
