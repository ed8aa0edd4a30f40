namespace Solvedex.Application.Backups;

/// <summary>Motor de la base que se respalda.</summary>
public enum BackupEngineKind
{
    /// <summary>Archivo de Access: se copia comprimido.</summary>
    Access,
    MySql,
    SqlServer,

    File = Access,
    FirebirdFile = Access,
}

/// <summary>Adónde va el respaldo.</summary>
public enum BackupDestinationKind
{
    Folder,
    /// <summary>La carpeta de Google Drive de esta PC.</summary>
    GoogleDrive,

    Link = GoogleDrive,
}

/// <summary>Cada cuánto corre el respaldo programado.</summary>
public enum BackupFrequency
{
    Daily,
    Weekly,
    Biweekly,
    Monthly,

    Semanal = Weekly,
    Quincenal = Biweekly,
    Mensual = Monthly,
}
