using Solvedex.Application.Backups;

namespace Solvedex.Application.Abstractions;

/// <summary>
/// Respaldos de la empresa abierta: configuración, historial y corrida manual.
/// </summary>
public interface IBackupService
{
    Task<BackupOverview> GetOverviewAsync(LicenseApiAccess? license, CancellationToken cancellationToken = default);
    /// <summary>
    /// Guarda la configuración y registra la tarea programada; devuelve un aviso si la tarea no
    /// se pudo registrar, o null.
    /// </summary>
    Task<string?> SaveAsync(BackupJob job, LicenseApiAccess? license, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BackupRecord>> RunNowAsync(CancellationToken cancellationToken = default);
}
