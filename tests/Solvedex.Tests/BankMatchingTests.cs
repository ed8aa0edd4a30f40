/*
 * Unit tests for BankFenrinoMatcher.Match, which takes bank movements and FENRINO voucher lines
 * and returns a result keyed by movement id that holds only the movements it paired, and for the
 * fee flag on BankTransactionDto.
 */
using Solvedex.Application.Banking;
using Xunit;

namespace Solvedex.Tests;

public class BankMatchingTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    private static BankTransactionDto Movement(decimal credit, decimal debit, string? reference, int days = 0)
        => new() { Id = Guid.NewGuid(), TransactionDate = Day.AddDays(days), Credit = credit, Debit = debit, Reference = reference };

    /// <summary>
    /// Every line sits in month 03 under T 21, so the vouchers the matcher names read Mesv-T-Vou;
    /// for example, vou 15 gives 03-21-15.
    /// </summary>
    private static FenrinoVoucherRawRow Line(string numero, decimal debe, decimal haber, int days = 0, string vou = "15")
        => new() { Mesv = "03", T = "21", Vou = vou, Numero = numero, Debe = debe, Haber = haber, Fecha = Day.AddDays(days), Mesc = "03" };

    [Fact]
    public void Movements_are_matched_to_FENRINO_lines_by_operation_number_then_by_amount_and_day()
    {
        // The reference 000000000242 is expected to find the line numbered 242, and this credit
        // movement answers a Debe line. The debit movement with no reference pairs with the Haber
        // line of equal amount.
        var byNumber = Movement(500, 0, "000000000242");
        var byAmount = Movement(0, 45.50m, null);
        var lines = new[] { Line("", 0, 45.50m, vou: "16"), Line("242", 500, 0) };

        var matches = BankFenrinoMatcher.Match([byNumber, byAmount], lines);

        var first = matches[byNumber.Id];
        Assert.Equal((FenrinoMatchKind.Full, 500m, true, "03", true), (first.Kind, first.Amount, first.ByOperationNumber, first.Mesc, first.SameDate));
        Assert.Equal(["03-21-15"], first.Vouchers);
        Assert.Equal(FenrinoMatch.FullText, first.DetailText);
        var second = matches[byAmount.Id];
        Assert.Equal((FenrinoMatchKind.Full, 45.50m, false), (second.Kind, second.Amount, second.ByOperationNumber));
        Assert.Equal(["03-21-16"], second.Vouchers);
    }

    [Fact]
    public void A_batch_under_one_operation_number_is_filled_nearest_date_first_without_passing_the_movement()
    {
        var movement = Movement(0, 100, "7777");
        // Three lines share number 7777 against a charge of 100, taken nearest date first: 60
        // (same day) is taken, 50 would reach 110 and is passed over, and 30 then brings the total
        // to 90, so the match is partial on vouchers 1 and 3.
        var lines = new[] { Line("7777", 0, 30, days: -2, vou: "3"), Line("7777", 0, 50, days: -1, vou: "2"), Line("7777", 0, 60, vou: "1") };

        var match = BankFenrinoMatcher.Match([movement], lines)[movement.Id];

        Assert.Equal((FenrinoMatchKind.Partial, 90m, false), (match.Kind, match.Amount, match.SameDate));
        Assert.Equal(["03-21-1", "03-21-3"], match.Vouchers);
        Assert.Equal(FenrinoMatch.PartialText, match.DetailText);
    }

    [Fact]
    public void No_match_for_a_used_line_a_different_operation_number_a_far_date_or_a_short_number()
    {
        var first = Movement(500, 0, "242");
        var again = Movement(500, 0, "242");
        var otherNumber = Movement(80, 0, "9999");
        var farDate = Movement(70, 0, "55555");
        var shortNumber = Movement(0, 12, "00012");
        var lines = new[]
        {
            Line("242", 500, 0), Line("1234", 80, 0), Line("55555", 70, 0, days: 8), Line("12", 0, 12, days: -1),
        };

        var matches = BankFenrinoMatcher.Match([first, again, otherNumber, farDate, shortNumber], lines);

        Assert.Equal([first.Id], matches.Keys);
    }

    [Theory]
    [InlineData("itf 0.005%", true)]
    [InlineData("TRANSFERENCIA A PROVEEDOR", false)]
    [InlineData(null, false)]
    public void Bank_fees_are_recognised_by_their_description(string? description, bool fee)
    {
        // The null row checks that a missing description gives false instead of failing.
        Assert.Equal(fee, new BankTransactionDto { Description = description! }.IsLikelyBankFee);
    }
}
