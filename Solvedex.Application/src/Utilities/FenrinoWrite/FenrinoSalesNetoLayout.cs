namespace Solvedex.Application.Utilities.FenrinoWrite;

/// <summary>Donde va cada base del detalle neto: <c>-1</c> = no se encontro (NO rellenable).</summary>
public sealed class SalesNetoLayout
{
    public const int Unknown = -1;

    /// <summary>
    /// Unlike the other bases, this defaults to 0 rather than Unknown, so Default always places
    /// Gravada at position 0.
    /// </summary>
    public int Gravada { get; init; }
    public int Exportacion { get; init; } = Unknown;
    public int Inafecta { get; init; } = Unknown;
    public int Exonerada { get; init; } = Unknown;
    public int Isc { get; init; } = Unknown;
    public int OtrosTributos { get; init; } = Unknown;
    public int ImpuestoBolsa { get; init; } = Unknown;
    public bool NotesNegative { get; init; }

    public static SalesNetoLayout Default { get; } = new();
}

/// <summary>El layout resuelto desde la base, con cuantas facturas muestreamos.</summary>
public sealed class SalesLayoutDetection
{
    /// <summary>
    /// Starts as the shared Default instance, so an unset layout has Gravada at 0 and every other
    /// base Unknown.
    /// </summary>
    public SalesNetoLayout Layout { get; init; } = SalesNetoLayout.Default;
    public int SampleSize { get; init; }

    public bool Mismatch { get; init; }
    public string Message { get; init; } = string.Empty;
}
