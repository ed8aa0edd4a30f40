using Solvedex.Application.Integrations;
using Solvedex.Application.Reports;

namespace Solvedex.Persistence.Reports;

/// <summary>Lectura de mdh_vou de FENRINO y cifras de IGV que comparten los reportes.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>Líneas de mdh_vou con fecha entre <paramref name="from"/> y <paramref name="to"/>, ambos días incluidos.</summary>
    private static async Task<List<VouRow>> ReadVouAsync(FenrinoConnection connection, DateTime from, DateTime to, CancellationToken ct)
    {
        await using var command = connection.CreateCommand("SELECT * FROM mdh_vou");
        return await ReadRowsAsync(command, from.Date, to.Date.AddDays(1), ct);
    }

    /// <summary>Registro de ventas/compras y líneas de IGV (4011x) del ejercicio hasta el mes <paramref name="mesv"/>.</summary>
    private static async Task<(List<VouRow> Register, List<IgvLine> Igv)> ReadIgvDataAsync(FenrinoConnection connection, string mesv, CancellationToken ct)
    {
        await using var command = connection.CreateCommand("SELECT * FROM mdh_vou");
        return await ReadIgvRowsAsync(command, mesv, ct);
    }

    /// <summary>
    /// Un comprobante por mes, subdiario, voucher, tipo, número y RUC del libro indicado (TL V o C); las
    /// notas de crédito (tipo 07) restan. Las líneas de IGV no forman comprobantes.
    /// </summary>
    private static List<IgvDoc> IgvDocuments(List<VouRow> register, List<IgvLine> igvLines, string tl) =>
        RegisterDocs(register, tl)
            .Zip(register.Where(x => x.Tl == tl && x.Numero.Length > 0)
                .GroupBy(x => (x.Mesv, x.T, x.Vou, x.Doc, x.Numero, x.Rut))
                .Select(g => int.Parse(g.Key.Mesv)))
            .Select(p => new IgvDoc(p.Second, p.First.Neto, p.First.Igv))
            .ToList();

    private static decimal IgvFor(IEnumerable<IgvDoc> docs, int month) => docs.Where(x => x.Mes == month).Sum(x => x.Igv);

    /// <summary>Saldo deudor (debe − haber) de la cuenta hasta el mes indicado, apertura incluida.</summary>
    private static decimal AccountBalance(IEnumerable<IgvLine> lines, string account, int month) =>
        lines.Where(l => l.Mes <= month && IsAccount(l, account)).Sum(l => l.Debe - l.Haber);

    private static bool IsAccount(IgvLine line, string account) => TaxLine(line, account);
}
