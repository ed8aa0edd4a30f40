namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Qué hacer con un voucher que ya parece estar en FENRINO; cada pantalla pide la suya.</summary>
public enum FenrinoDuplicateRule
{
    /// <summary>La regla cuando no se indica otra.</summary>
    SameLines,
    SkipExisting,
    SkipSameEntry,
    SkipExact,
    SkipAndCount,
    Skip,
    Keep,
    MarkApplied,
}
