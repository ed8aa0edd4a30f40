namespace Solvedex.Persistence.CompanyDb;

/// <summary>Carpeta de nube en la que puede estar la base Access de FENRINO.</summary>
public enum FenrinoCloudFolder
{
    None,
    OneDrive,
    /// <summary>Google Drive para escritorio en modo «Transmitir archivos» (unidad virtual).</summary>
    GoogleDriveStream,
    /// <summary>Google Drive para escritorio en modo «Reflejar archivos».</summary>
    GoogleDriveMirror
}
