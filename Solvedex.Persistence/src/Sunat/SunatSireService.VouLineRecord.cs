/*
 * Adds to the partial SunatSireService a private record that holds one line's four text fields and
 * its Debe and Haber amounts.
 */
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ClosedXML.Excel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Integrations;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Serilog;
using UglyToad.PdfPig;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    /// <summary>
    /// As a private nested positional record, only SunatSireService code can use it, and two
    /// instances are equal when all six fields match.
    /// </summary>
    private sealed record VouLine(string Tl, string Numero, string Doc, string Cuenta, decimal Debe, decimal Haber);

}
