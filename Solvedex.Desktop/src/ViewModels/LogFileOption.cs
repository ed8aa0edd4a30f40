/*
 * Describes one log file by its path, date and size in bytes, with a display label.
 */
using System;

namespace Solvedex.Desktop.ViewModels;

public sealed record LogFileOption(string Path, DateTime Date, long Size)
{
    /// <summary>
    /// Dividing by 1024.0 keeps the fraction before N0 rounds it, so 2048 bytes shows as "2 KB".
    /// </summary>
    public string Label => $"{Date:dd/MM/yyyy}  ·  {Size / 1024.0:N0} KB";
}
