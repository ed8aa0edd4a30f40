namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>Campo lógico de una venta a importar (ver <see cref="SalesFieldCatalog"/>).</summary>
public enum SalesField
{
    Fecha,
    TipoDoc,
    Serie,
    Numero,
    Ruc,
    RazonSocial,
    Moneda,
    TipoCambio,
    Gravada,
    Exportacion,
    Inafecta,
    Exonerada,
    Isc,
    Igv,
    OtrosTributos,
    ImpuestoBolsa,
    Total,
    Glosa,
    FechaVencimiento,
    RefTipoDoc,
    RefNumero,
    RefFecha,
    Estado,
    CentroCosto,
}
