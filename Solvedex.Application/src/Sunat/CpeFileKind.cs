namespace Solvedex.Application.Sunat;

/// <summary>Tipo de archivo de un comprobante descargado.</summary>
public enum CpeFileKind
{
    Xml,
    Pdf,
    Cdr,
}
