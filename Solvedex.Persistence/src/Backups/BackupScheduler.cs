using System.Diagnostics;
using System.Globalization;
using Solvedex.Application.Backups;

namespace Solvedex.Persistence.Backups;

/// <summary>
/// Tarea del Programador de tareas de Windows que corre el backup automático de una empresa: el mismo
/// programa con los argumentos <c>--backup {empresa}</c> (ver <see cref="ScheduledBackupRunner"/>).
/// </summary>
public static class BackupScheduler
{
    public const string RunArgument = "--backup";

    private static string TaskName(BackupJob job) => $"Solvedex Backup {job.CompanyId:N}";

    /// <summary>Hora "HH:mm" (también "H:mm"); null si no es una hora válida.</summary>
    public static TimeSpan? ParseTime(string? time) =>
        TimeSpan.TryParseExact((time ?? string.Empty).Trim(), [@"hh\:mm", @"h\:mm"], CultureInfo.InvariantCulture, out var value)
        && value < TimeSpan.FromDays(1)
            ? value
            : null;

    /// <summary>Próxima corrida a partir de <paramref name="now"/>; null sin hora válida.</summary>
    public static DateTime? NextRun(BackupJob job, DateTime now)
    {
        if (ParseTime(job.Time) is not { } time) return null;

        for (var day = now.Date; day <= now.Date.AddDays(62); day = day.AddDays(1))
        {
            var run = day + time;
            if (run <= now) continue;
            var due = job.Frequency switch
            {
                BackupFrequency.Weekly => day.DayOfWeek == job.WeekDay,
                BackupFrequency.Biweekly => day >= job.ScheduleStart.Date && (day - job.ScheduleStart.Date).Days % 14 == 0,
                BackupFrequency.Monthly => day.Day == job.MonthDay,
                _ => true
            };
            if (due) return run;
        }

        return null;
    }

    /// <summary>Crea o reemplaza la tarea; null si quedó registrada, o el motivo si no.</summary>
    public static string? Register(BackupJob job)
    {
        if (ParseTime(job.Time) is not { } time) return "No se pudo programar: la hora no es válida.";
        var program = Environment.ProcessPath ?? "Solvedex.Desktop.exe";
        var schedule = job.Frequency switch
        {
            BackupFrequency.Weekly => $"/SC WEEKLY /D {job.WeekDay.ToString()[..3].ToUpperInvariant()}",
            BackupFrequency.Biweekly => $"/SC WEEKLY /MO 2 /D {job.ScheduleStart.DayOfWeek.ToString()[..3].ToUpperInvariant()} /SD {job.ScheduleStart:dd/MM/yyyy}",
            BackupFrequency.Monthly => $"/SC MONTHLY /D {job.MonthDay}",
            _ => "/SC DAILY"
        };
        return SchTasks($"/Create /F /TN \"{TaskName(job)}\" /TR \"\\\"{program}\\\" {RunArgument} {job.CompanyId}\" {schedule} /ST {time:hh\\:mm}",
            "No se pudo registrar la tarea en el Programador de tareas de Windows");
    }

    /// <summary>Quita la tarea; si no existía, no es un error.</summary>
    public static string? Unregister(BackupJob job) =>
        Exists(job) ? SchTasks($"/Delete /F /TN \"{TaskName(job)}\"", "No se pudo quitar la tarea del Programador de tareas de Windows") : null;

    public static bool Exists(BackupJob job) => OperatingSystem.IsWindows() && SchTasks($"/Query /TN \"{TaskName(job)}\"", string.Empty) is null;

    private static string? SchTasks(string arguments, string failure)
    {
        if (!OperatingSystem.IsWindows())
            return "El backup automático usa el Programador de tareas de Windows: solo funciona en Windows.";

        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true
            })!;
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? null : $"{failure}: {error.Trim()}";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return $"{failure}: {ex.Message}";
        }
    }
}
