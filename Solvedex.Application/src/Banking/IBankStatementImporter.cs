namespace Solvedex.Application.Banking;

/// <summary>
/// Contract for an account-specific statement importer.
/// </summary>
public interface IBankStatementImporter
{
    string BankName { get; }

    bool CanRead(byte[] fileBytes)
    {
        // By default only the PDF signature is checked; an importer for another format must
        // override this.
        return LooksLikePdf(fileBytes);
    }

    static bool LooksLikePdf(byte[] fileBytes)
    {
        // A PDF may carry a banner or BOM before the signature: allow a small window.
        ReadOnlySpan<byte> signature = "%PDF-"u8;
        // The loop bound keeps i + 4 inside the array, so a file shorter than five bytes simply
        // returns false.
        var window = Math.Min(fileBytes.Length, 1024);
        for (var i = 0; i <= window - signature.Length; i++)
        {
            if (fileBytes[i] == signature[0] &&
                fileBytes[i + 1] == signature[1] &&
                fileBytes[i + 2] == signature[2] &&
                fileBytes[i + 3] == signature[3] &&
                fileBytes[i + 4] == signature[4])
            {
                return true;
            }
        }

        return false;
    }

    Task<BankStatementParseResult> ParseAsync(
        byte[] fileBytes,
        string? password,
        IReadOnlyList<string>? expectedCompanyNames = null,
        string? expectedAccountNumber = null,
        CancellationToken cancellationToken = default);
}
