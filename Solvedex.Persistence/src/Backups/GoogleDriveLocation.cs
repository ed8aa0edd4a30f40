namespace Solvedex.Persistence.Backups;

/// <summary>Una carpeta de Google Drive encontrada en el equipo: el texto que se muestra y su ruta completa.</summary>
public sealed record GoogleDriveLocation(string Label, string Path);
