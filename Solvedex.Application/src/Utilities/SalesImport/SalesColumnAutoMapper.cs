/*
 * Proposes a field-to-column mapping by reducing each source header to upper-case letters and
 * digits without accents, then comparing it for exact equality with fixed synonym lists. Suggest
 * walks the fields in table order and, within each field, its synonyms in order. It takes the
 * first header that matches and is still unclaimed, so each header goes to at most one field and
 * earlier fields win contested names. Fields with no matching header are simply absent from the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Solvedex.Application.Utilities.SalesImport;

/// <summary>Propone automáticamente el mapeo de columnas por nombre de cabecera.</summary>
public static class SalesColumnAutoMapper
{
    /// <summary>
    /// Order matters twice: fields earlier in the array claim headers first, and within a field
    /// earlier synonyms are tried first. Entries are already in normalized form, so a header such
    /// as "Nro. Documento" becomes NRODOCUMENTO and lands on Ruc, not Numero.
    /// </summary>
    private static readonly (SalesField Field, string[] Synonyms)[] Synonyms =
    {
        (SalesField.Fecha, new[] { "FECHA", "FECHAEMISION", "FECHADEEMISION", "FEMISION", "FECEMISION", "FECHADOC", "FECHADOCUMENTO", "FECHACOMPROBANTE" }),
        (SalesField.FechaVencimiento, new[] { "FECHAVENCIMIENTO", "FECHADEVENCIMIENTO", "FECHAVENC", "FVENC", "FECVENC", "VENCIMIENTO", "FECHAVCTO", "FVCTO" }),
        (SalesField.TipoDoc, new[] { "TIPODOC", "TIPODOCUMENTO", "TIPODEDOCUMENTO", "TIPOCOMPROBANTE", "TIPODECOMPROBANTE", "TIPOCPE", "CODTIPODOC", "TD", "TIPO" }),
        (SalesField.Serie, new[] { "SERIE", "SERIECOMPROBANTE", "SERIEDOC" }),
        (SalesField.Numero, new[] { "NUMERO", "NRO", "NUMERODOC", "NUMERODOCUMENTO", "NUMEROCOMPROBANTE", "COMPROBANTE", "CORRELATIVO", "NUMDOC", "NRODOC", "SERIENUMERO", "DOCUMENTO" }),
        (SalesField.Ruc, new[] { "RUC", "RUCDNI", "RUCCLIENTE", "NRODOCCLIENTE", "NUMERODOCCLIENTE", "NUMERODOCUMENTOCLIENTE", "DOCCLIENTE", "DOCUMENTOCLIENTE", "DOCIDENTIDAD", "NUMDOCIDENTIDAD", "NRODOCIDENTIDAD", "NRODOCUMENTO", "CODIGOCLIENTE", "CODCLIENTE" }),
        (SalesField.RazonSocial, new[] { "RAZONSOCIAL", "RAZONSOCIALCLIENTE", "CLIENTE", "NOMBRECLIENTE", "NOMBRERAZONSOCIAL", "DENOMINACION", "NOMBRE", "RSOCIAL" }),
        (SalesField.Moneda, new[] { "MONEDA", "MON", "CODMONEDA", "TIPOMONEDA" }),
        (SalesField.TipoCambio, new[] { "TC", "TIPOCAMBIO", "TIPODECAMBIO", "TCAMBIO" }),
        (SalesField.Gravada, new[] { "GRAVADA", "GRAVADO", "BASEIMPONIBLE", "BIMPONIBLE", "BASE", "OPGRAVADA", "OPERACIONGRAVADA", "TOTALGRAVADO", "TOTALGRAVADA", "VALORVENTA", "SUBTOTAL" }),
        (SalesField.Exportacion, new[] { "EXPORTACION", "VALOREXPORTACION", "VALOREXP", "OPEXPORTACION" }),
        (SalesField.Inafecta, new[] { "INAFECTA", "INAFECTO", "OPINAFECTA", "TOTALINAFECTO" }),
        (SalesField.Exonerada, new[] { "EXONERADA", "EXONERADO", "OPEXONERADA", "TOTALEXONERADO" }),
        (SalesField.Isc, new[] { "ISC" }),
        (SalesField.Igv, new[] { "IGV", "IGV18", "IGVIPM", "TOTALIGV", "IMPUESTO" }),
        (SalesField.OtrosTributos, new[] { "OTROSTRIBUTOS", "OTROSCARGOS", "OTROSTRIB", "OTROS" }),
        (SalesField.ImpuestoBolsa, new[] { "ICBPER", "IMPBOLSA", "IMPUESTOBOLSA", "BOLSA", "BOLSAS" }),
        (SalesField.Total, new[] { "TOTAL", "IMPORTETOTAL", "TOTALCOMPROBANTE", "MONTOTOTAL", "IMPORTE", "TOTALVENTA" }),
        (SalesField.Glosa, new[] { "GLOSA", "DESCRIPCION", "CONCEPTO", "DETALLE", "OBSERVACION", "OBSERVACIONES" }),
        (SalesField.RefTipoDoc, new[] { "TIPODOCAPLICA", "TIPODOCREF", "TIPODOCREFERENCIA", "TDOCREF", "REFTIPO", "RTDOC", "TIPODOCMODIFICA" }),
        (SalesField.RefNumero, new[] { "NUMEROAPLICA", "NUMEROREF", "NUMEROREFERENCIA", "DOCREFERENCIA", "DOCUMENTOREFERENCIA", "NUMREF", "REFNUMERO", "RNUMERO", "DOCMODIFICA", "NUMERODOCMODIFICA" }),
        (SalesField.RefFecha, new[] { "FECHAAPLICA", "FECHAREF", "FECHAREFERENCIA", "REFFECHA", "RFECHA", "FECHADOCMODIFICA" }),
        (SalesField.Estado, new[] { "ESTADO", "SITUACION", "ANULADO", "ESTADOCPE" }),
        (SalesField.CentroCosto, new[] { "CENTRODECOSTO", "CENTROCOSTO", "CCOSTO", "CC" })
    };

    /// <summary>
    /// Sugiere una columna del origen para cada campo. Devuelve campo → columna.
    /// </summary>
    public static Dictionary<SalesField, string> Suggest(IEnumerable<string> headers)
    {
        // Blank headers are dropped before normalizing, which also keeps null out of
        // NormalizeHeader. The original text is kept because the result maps fields to it.
        var normalized = headers
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => (Original: h, Norm: NormalizeHeader(h)))
            .ToList();

        var result = new Dictionary<SalesField, string>();
        // Keyed on the original header text, so two identical header strings count as one: once
        // one is claimed, neither can go to another field.
        var used = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (field, synonyms) in Synonyms)
        {
            foreach (var synonym in synonyms)
            {
                // Only an exact match counts, so "Tipo Moneda" normalizes to TIPOMONEDA and
                // matches Moneda, not the shorter TIPO listed under TipoDoc.
                var hit = normalized.FirstOrDefault(h => h.Norm == synonym && !used.Contains(h.Original));
                // With no match, FirstOrDefault returns a default tuple whose Original is null; a
                // real hit can't be null because blank headers were filtered out.
                if (hit.Original is not null)
                {
                    result[field] = hit.Original;
                    used.Add(hit.Original);
                    break;
                }
            }
        }

        return result;
    }

    public static string NormalizeHeader(string header)
    {
        // Upper-casing first and then decomposing with FormD turns a letter such as Ó into O plus
        // a combining mark, which the loop then drops.
        var s = header.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Spaces, dots, slashes and other punctuation are discarded, so "Fecha de Emisión"
            // becomes FECHADEEMISION and "R.U.C." becomes RUC. A header made only of symbols
            // yields an empty string that matches no synonym.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }

        return sb.ToString();
    }
}
