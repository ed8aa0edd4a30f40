namespace Solvedex.Application.Sunat;

/// <summary>
/// Cuando no se pudo leer la propuesta del SIRE, los comprobantes de FENRINO hacen de propuesta
/// para las detracciones del mes, si el usuario lo acepta.
/// </summary>
public static class DetraccionSinPropuesta
{
    public static string Pregunta(string libro, string periodo, string dondeBajarla) =>
        $"No se pudo leer la propuesta del SIRE de {libro} de {periodo}. ¿Seguir solo con los comprobantes de FENRINO y sus XML? " +
        $"La propuesta se baja en {dondeBajarla}.";

    public static string Advertencia(string libro, string periodo, string dondeBajarla) =>
        $"Sin la propuesta del SIRE de {libro} de {periodo}: la lista sale de FENRINO y de los XML, y puede faltar lo que no está registrado. " +
        $"Baja la propuesta en {dondeBajarla}.";

    /// <summary>
    /// Las filas que ya había (por ejemplo, las anotadas a mano) se quedan; cada comprobante de
    /// FENRINO que no está entre ellas se agrega como una fila de la propuesta.
    /// </summary>
    public static List<SireProposalRow> FromFenrino(
        string perTributario, IReadOnlyList<FenrinoDetraccionDoc> fenrino, IReadOnlyList<SireProposalRow> propuesta)
    {
        var rows = propuesta.ToList();
        var known = rows.Select(DetraccionCompraBuilder.Clave).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var doc in fenrino)
        {
            // A deposit that only SUNAT reports has no FENRINO document behind it.
            if (doc.OnlyInSunat)
                continue;
            var ruc = doc.Rut.Trim();
            var row = new SireProposalRow
            {
                Periodo = perTributario,
                TipoCp = doc.TipoDoc.Trim(),
                Serie = doc.Serie.Trim(),
                Numero = doc.Numero.Trim(),
                FechaEmision = doc.FechaDoc,
                TipoDocIdentidad = ruc.Length == 11 ? "6" : "1",
                NroDocIdentidad = ruc,
                RazonSocial = doc.RazonSocial.Trim(),
                Moneda = doc.Moneda.Trim(),
                BaseImponible = doc.Total - doc.Igv,
                Igv = doc.Igv,
                Total = doc.Total,
                TipoCambio = doc.TipoCambio > 0 ? doc.TipoCambio : null,
            };
            if (known.Add(DetraccionCompraBuilder.Clave(row)))
                rows.Add(row);
        }

        return rows;
    }
}
