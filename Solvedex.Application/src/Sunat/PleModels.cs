/*
 * Maps each supported PLE book to its code, its number and its display name, and defines the
 * models that carry a PLE generation from request to result. A request selects the books to
 * produce for one year and month. The generated file entries and the issues it reports are
 * gathered into one result. Each generated file takes its title from the book mapping, and the
 * result counts its issues by severity. A separate status object keeps when a period was generated
 * and presented.
 */
using Solvedex.Domain;

namespace Solvedex.Application.Sunat;

public static class PleBooks
{
    /// <summary>
    /// Throws for any value outside the seven listed books, whereas Number and Name return an empty
    /// string for such a value.
    /// </summary>
    public static string Code(PleBook book) => book switch
    {
        PleBook.CajaEfectivo => "010100",
        PleBook.CajaCuentaCorriente => "010200",
        PleBook.Diario => "050100",
        PleBook.DiarioSimplificado => "050200",
        PleBook.PlanContable => "050300",
        PleBook.PlanContableSimplificado => "050400",
        PleBook.Mayor => "060100",
        _ => throw new ArgumentOutOfRangeException(nameof(book))
    };

    public static string Number(PleBook book) => book switch
    {
        PleBook.CajaEfectivo => "1.1",
        PleBook.CajaCuentaCorriente => "1.2",
        PleBook.Diario => "5.1",
        PleBook.DiarioSimplificado => "5.2",
        PleBook.PlanContable => "5.3",
        PleBook.PlanContableSimplificado => "5.4",
        PleBook.Mayor => "6.1",
        _ => string.Empty
    };

    public static string Name(PleBook book) => book switch
    {
        PleBook.CajaEfectivo => "Caja y Bancos – Efectivo",
        PleBook.CajaCuentaCorriente => "Caja y Bancos – Cuenta corriente",
        PleBook.Diario => "Libro Diario",
        PleBook.DiarioSimplificado => "Libro Diario simplificado",
        PleBook.PlanContable => "Plan contable (del Diario)",
        PleBook.PlanContableSimplificado => "Plan contable (del Diario simplificado)",
        PleBook.Mayor => "Libro Mayor",
        _ => string.Empty
    };

    /// <summary>
    /// For Diario this gives "5.1 Libro Diario". For a value that Number and Name do not map, both
    /// parts are empty, so the result is a single space.
    /// </summary>
    public static string Title(PleBook book) => $"{Number(book)} {Name(book)}";
}

/// <summary>Una línea de asiento o de movimiento de libro, antes de convertirse al formato PLE.</summary>
public sealed class PleSourceLine
{
    public string Mesv { get; init; } = string.Empty;
    public string Origen { get; init; } = string.Empty;
    public string Voucher { get; init; } = string.Empty;
    public string Mtv { get; init; } = string.Empty;
    public DateTime? Fecha { get; init; }
    public string Cuenta { get; init; } = string.Empty;
    public string Moneda { get; init; } = "S";
    public decimal Debe { get; init; }
    public decimal Haber { get; init; }
    public decimal TipoCambio { get; init; }
    public string TipoDoc { get; init; } = string.Empty;
    public string Serie { get; init; } = string.Empty;
    public string Numero { get; init; } = string.Empty;
    public string Rut { get; init; } = string.Empty;
    public DateTime? FechaDoc { get; init; }
    public DateTime? FechaVencimiento { get; init; }
    public string Glosa { get; init; } = string.Empty;
    public string MedioPago { get; init; } = string.Empty;
    public string Tl { get; init; } = string.Empty;
}

public sealed record PleAccount(string Code, string Name);

public sealed record PleBankAccount(string ChartAccountCode, string EntityCode, string AccountNumber, string BankName);

public sealed class PleIssue
{
    public PleIssueSeverity Severity { get; init; }
    /// <summary>
    /// Any severity other than Error and Advertencia is shown as "Info".
    /// </summary>
    public string SeverityText => Severity switch
    {
        PleIssueSeverity.Error => "Error",
        PleIssueSeverity.Advertencia => "Advertencia",
        _ => "Info"
    };
    public string Book { get; init; } = string.Empty;
    public string Voucher { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed class PleGeneratedFile
{
    public PleBook Book { get; init; }
    public string Title => PleBooks.Title(Book);
    public string FileName { get; init; } = string.Empty;
    public string FullPath { get; init; } = string.Empty;
    public int Lines { get; init; }
    /// <summary>
    /// A file with zero lines has no data, and ContentText reports it as without information.
    /// </summary>
    public bool HasData => Lines > 0;
    public decimal TotalDebe { get; init; }
    public decimal TotalHaber { get; init; }

    public string ContentText => HasData ? "Con información" : "Sin información";
}

public sealed class PleGenerationRequest
{
    public int Year { get; init; }
    public int Month { get; init; }
    /// <summary>
    /// The four Include flags default to true, so a request that sets only Year and Month asks for
    /// every one of these books. SimplifiedDiario and IncludeFullPlan default to false.
    /// </summary>
    public bool IncludeDiario { get; init; } = true;
    public bool IncludeMayor { get; init; } = true;
    public bool IncludeCajaEfectivo { get; init; } = true;
    public bool IncludeCajaCuentaCorriente { get; init; } = true;
    public bool SimplifiedDiario { get; init; }
    public bool IncludeFullPlan { get; init; }
}

public sealed class PleGenerationResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Folder { get; init; } = string.Empty;
    public IReadOnlyList<PleGeneratedFile> Files { get; init; } = Array.Empty<PleGeneratedFile>();
    public IReadOnlyList<PleIssue> Issues { get; init; } = Array.Empty<PleIssue>();
    /// <summary>
    /// Both counts scan Issues again on every access. An issue with any other severity is counted
    /// in neither.
    /// </summary>
    public int ErrorCount => Issues.Count(i => i.Severity == PleIssueSeverity.Error);
    public int WarningCount => Issues.Count(i => i.Severity == PleIssueSeverity.Advertencia);
}

/// <summary>Estado persistido del periodo, para no volver a mostrar un pendiente ya cumplido.</summary>
public sealed class PlePeriodStatus
{
    /// <summary>
    /// These properties have public setters, unlike the init-only models above, so they can be
    /// updated after the object is created.
    /// </summary>
    public DateTime? GeneratedAt { get; set; }
    public DateTime? PresentedAt { get; set; }
    public string? ConstanciaFile { get; set; }
    public string? PresentedBy { get; set; }
}
