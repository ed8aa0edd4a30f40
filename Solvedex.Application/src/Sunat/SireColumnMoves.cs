using System;
using System.Collections.Generic;
using System.Linq;

namespace Solvedex.Application.Sunat;

/// <summary>
/// One move inside a proposal: the amount that SUNAT reports in one column is
/// taken out of that column and added to another one. Moves are applied in
/// order: what is counted first goes out of that column first and only what
/// remains can be taken next.
/// </summary>
public sealed record SireColumnMove(string From, string To);

/// <summary>
/// The column vocabulary of a proposal, one list for the purchases and one for
/// the sales. The codes are ours. A purchase reports its gravado against the
/// DESTINO columns or as one base and tax, plus its non-taxed value; a sale
/// fills export value / BI gravada / IGV / exonerado / inafecto.
///  - Compra DG — gravada destinada a operaciones gravadas
///  - Compra DGNG — gravada destinada a operaciones gravadas y no gravadas
///  - Compra DNG — gravada destinada a operaciones no gravadas
///  - Compra NG — adquisición no gravada
///  - Venta — gravada / exonerada / inafecta / de exportación
/// </summary>
public static class SireColumnMoves
{
    public const string BaseGravada = "BG";
    public const string Igv = "IGV";
    public const string BaseDgng = "BGNG";
    public const string IgvDgng = "IGVGNG";
    public const string BaseDng = "BNG";
    public const string IgvDng = "IGVNG";
    public const string NoGravado = "NG";
    public const string Inafecto = "INA";
    public const string Exportacion = "EXP";
    public const string Exonerado = "EXO";

    private static readonly IReadOnlyList<Column> ComprasColumns =
    [
        new(BaseGravada, "BI gravado DG"),
        new(Igv, "IGV DG"),
        new(BaseDgng, "BI gravado DGNG"),
        new(IgvDgng, "IGV DGNG"),
        new(BaseDng, "BI gravado DNG"),
        new(IgvDng, "IGV DNG"),
        new(NoGravado, "Valor adq. no gravado"),
    ];

    private static readonly IReadOnlyList<Column> VentasColumns =
    [
        new(Exportacion, "Valor exportación"),
        new(BaseGravada, "BI gravada"),
        new(Igv, "IGV / IPM"),
        new(Exonerado, "Exonerado"),
        new(Inafecto, "Inafecto"),
    ];

    public sealed record Column(string Code, string Name);

    public static IReadOnlyList<Column> Columns(bool ventas) => ventas ? VentasColumns : ComprasColumns;

    /// <summary>
    /// An unknown code is shown as the code itself.
    /// </summary>
    public static string NameOf(string code, bool ventas) =>
        Columns(ventas).FirstOrDefault(c => c.Code == code)?.Name ?? code;

    /// <summary>
    /// The default moves: the gravado base and its tax go to the non-taxed
    /// column on a purchase and to the exempt column on a sale.
    /// </summary>
    public static IReadOnlyList<SireColumnMove> Default(bool ventas) => ventas
        ? [new(BaseGravada, Exonerado), new(Igv, Exonerado)]
        : [new(BaseGravada, NoGravado), new(Igv, NoGravado)];

    /// <summary>
    /// The user's answer spelled out: which column goes to which place, in the
    /// order it was made.
    /// </summary>
    public static string Describe(IReadOnlyList<SireColumnMove>? moves, bool ventas) =>
        moves is { Count: > 0 }
            ? string.Join(" · ", moves.Select(m => $"{NameOf(m.From, ventas)} → {NameOf(m.To, ventas)}"))
            : "Como lo manda SUNAT";

    /// <summary>
    /// The moves that really do something: both ends are columns of the list,
    /// a move into its own column leaves no mark and a move repeated right
    /// after itself is kept once.
    /// </summary>
    public static IReadOnlyList<SireColumnMove> Clean(IEnumerable<SireColumnMove>? moves, bool ventas)
    {
        // Codes are compared ordinally and case-sensitively, so "bg" is not accepted as a column.
        var codes = Columns(ventas).Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
        var clean = new List<SireColumnMove>();

        // A null list gives an empty result.
        foreach (var move in moves ?? [])
        {
            if (move.From == move.To) continue;
            if (!codes.Contains(move.From) || !codes.Contains(move.To)) continue;
            // Only a repeat of the move right before it is dropped; the same move further back is
            // kept, because by then an earlier move may have filled its column again.
            if (clean.Count > 0 && clean[^1] == move) continue;
            clean.Add(move);
        }

        return clean;
    }

    /// <summary>
    /// The moves after a pick, on top of what was already there. When the
    /// moves together leave every column as it was, there is nothing left to
    /// keep and no move is returned.
    /// </summary>
    public static IReadOnlyList<SireColumnMove> Compose(
        SireProposalRow original,
        IReadOnlyList<SireColumnMove>? previous,
        IReadOnlyList<SireColumnMove> added,
        bool ventas)
    {
        // The earlier moves come first, so a new pick acts on what they left behind.
        var moves = Clean((previous ?? []).Concat(added), ventas);
        var result = Apply(original, moves, ventas);

        // Only the columns of the chosen list are compared. If moves cancel out, for example BG→NG
        // then NG→BG with NG at 0, nothing is stored.
        return Columns(ventas).All(c => Get(result, c.Code, ventas) == Get(original, c.Code, ventas))
            ? []
            : moves;
    }


    private static bool HasDestinos(SireProposalRow s) =>
        s.BaseDg != 0m || s.IgvDg != 0m
        || s.BaseDgng != 0m || s.IgvDgng != 0m
        || s.BaseDng != 0m || s.IgvDng != 0m;

    public static decimal Get(SireProposalRow s, string code, bool ventas) =>
        Get(s, code, ventas, HasDestinos(s));

    private static decimal Get(SireProposalRow s, string code, bool ventas, bool destinos)
    {
        if (ventas)
        {
            // A code that is not in the list reads as 0 and Add ignores it, so any such move does
            // nothing.
            return code switch
            {
                BaseGravada => s.BaseImponible,
                Igv => s.Igv,
                Exonerado => s.Exonerado,
                Inafecto => s.Inafecto,
                Exportacion => s.Exportacion,
                _ => 0m,
            };
        }

        // Once any destination column is non-zero, the gravado codes read the DG columns instead
        // of BaseImponible and Igv. Apply decides this once on the row before its moves, so a move
        // that fills or clears a destination column does not change which columns later moves read.

        return code switch
        {
            // When the purchase carries destination columns, the gravado is the DG one.
            BaseGravada => destinos ? s.BaseDg : s.BaseImponible,
            Igv => destinos ? s.IgvDg : s.Igv,
            BaseDgng => s.BaseDgng,
            IgvDgng => s.IgvDgng,
            BaseDng => s.BaseDng,
            IgvDng => s.IgvDng,
            NoGravado => s.NoGravado,
            _ => 0m,
        };
    }

    private static void Add(SireProposalRow s, string code, bool ventas, decimal delta, bool destinos)
    {
        if (ventas)
        {
            switch (code)
            {
                // A sale keeps the base twice, as BaseImponible and as BiGravada, and the tax
                // twice, as Igv and as IgvIpm. Both of each pair move together so they stay equal.
                case BaseGravada: s.BaseImponible += delta; s.BiGravada += delta; break;
                case Igv: s.Igv += delta; s.IgvIpm += delta; break;
                case Exonerado: s.Exonerado += delta; break;
                case Inafecto: s.Inafecto += delta; break;
                case Exportacion: s.Exportacion += delta; break;
            }

            return;
        }

        // This is the same choice that Get was given, made once on the row before any move.

        switch (code)
        {
            case BaseGravada:
                // BaseImponible is updated whether or not the DG column is, so the base total
                // keeps following the gravado that moves in or out.
                if (destinos) s.BaseDg += delta;
                s.BaseImponible += delta;
                break;
            case Igv:
                if (destinos) s.IgvDg += delta;
                s.Igv += delta;
                break;
            case BaseDgng: s.BaseDgng += delta; break;
            case IgvDgng: s.IgvDgng += delta; break;
            case BaseDng: s.BaseDng += delta; break;
            case IgvDng: s.IgvDng += delta; break;
            case NoGravado: s.NoGravado += delta; break;
        }
    }

    /// <summary>
    /// The columns with the moves read on top of them, one at a time: whatever a
    /// move takes out of its column is added to the one it goes to before the
    /// next one is looked at.
    /// </summary>
    public static SireProposalRow Apply(
        SireProposalRow original,
        IReadOnlyList<SireColumnMove> moves,
        bool ventas)
    {
        // The moves are applied to a copy, so the row passed in stays as SUNAT reported it.
        var applied = original.Clone();
        var destinos = !ventas && HasDestinos(applied);

        // Apply cleans the moves itself, so uncleaned input gives the same result as cleaned
        // input.
        foreach (var move in Clean(moves, ventas))
        {
            // The amount is read from the row as it stands after the earlier moves. For example,
            // with BG 100 and NG 20, the moves BG→NG then NG→INA send 120 to INA.
            var amount = Get(applied, move.From, ventas, destinos);

            // A column that is already empty makes no change. Skipping it also avoids adding a
            // zero delta to the target.
            if (amount == 0) continue;

            Add(applied, move.From, ventas, -amount, destinos);
            Add(applied, move.To, ventas, amount, destinos);
        }

        return applied;
    }

    /// <summary>Whether any move would take an amount out of the column it leaves.</summary>
    public static bool Changes(
        SireProposalRow s,
        IReadOnlyList<SireColumnMove>? moves,
        bool ventas) =>
        moves is { Count: > 0 } && Clean(moves, ventas).Any(m => Get(s, m.From, ventas) != 0);
}
