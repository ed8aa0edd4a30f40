/*
 * Holds the private data shapes that the partial ReportService uses to carry documents, ledger
 * lines and income-statement rows between its report queries. Every type here except VouRow is a
 * record, and VouRow is a mutable class.
 */
using System;
using Solvedex.Application.Reports;

namespace Solvedex.Persistence.Reports;

public sealed partial class ReportService : IReportService
{
    private sealed partial record OpenDoc;

    private sealed record IgvDoc(int Mes, decimal Neto, decimal Igv);

    private sealed record IgvLine(int Mes, string Cuenta, decimal Debe, decimal Haber, DateTime? Fecha);

    private sealed class VouRow
    {
        public DateTime Fecha;
        public decimal Debe;
        public decimal Haber;
        public decimal Igv;
        public decimal Neto;
        /// <summary>
        /// The string fields start empty rather than null, so code that reads them needs no null
        /// checks.
        /// </summary>
        public string Mesv = string.Empty;
        public string T = string.Empty;
        public string Vou = string.Empty;
        public string Cuenta = string.Empty;
        public string Doc = string.Empty;
        public string Numero = string.Empty;
        public string Rut = string.Empty;
        public string Tl = string.Empty;
    }

    private sealed record IncomeLine(string Label, string[] Prefixes, bool Credit);

    private sealed record RegisterDoc(DateTime Fecha, string Rut, decimal Neto, decimal Igv)
    {
        /// <summary>
        /// Total is worked out from Neto and Igv each time it is read, so it always matches them.
        /// For example, Neto 100 and Igv 18 give a Total of 118.
        /// </summary>
        public decimal Total => Neto + Igv;
    }
}
