/*
 * Holds journal rows read from a PLE diario file. Each PleDiarioLine keeps one row's dates, CUO,
 * account, amounts and document fields. PleDiarioSource gathers those lines together with the
 * skipped rows and the file's name, company and period labels.
 */
namespace Solvedex.Application.Utilities.VouImport;

public sealed class PleDiarioLine
{
	public int SourceRow { get; init; }

	public System.DateTime? FechaContable { get; init; }

	public System.DateTime? FechaVencimiento { get; init; }

	public System.DateTime? FechaEmision { get; init; }

	public string Periodo { get; init; } = string.Empty;

	public string Cuo { get; init; } = string.Empty;

	public string Secuencia { get; init; } = string.Empty;

	public string Cuenta { get; init; } = string.Empty;

	public string CentroCosto { get; init; } = string.Empty;

	public string MonedaOrigen { get; init; } = string.Empty;

	public decimal Debe { get; init; }

	public decimal Haber { get; init; }

	public string TipoDocIdentidad { get; init; } = string.Empty;

	public string NumeroDocIdentidad { get; init; } = string.Empty;

	public string TipoComprobante { get; init; } = string.Empty;

	public string Serie { get; init; } = string.Empty;

	public string Numero { get; init; } = string.Empty;

	public string Glosa { get; init; } = string.Empty;

	public string GlosaReferencial { get; init; } = string.Empty;

	/// <summary>Código de subdiario: el prefijo del CUO (CUO «9-58» → «9»).</summary>
	public string Subdiario => Cuo.Contains('-') ? Cuo[..Cuo.IndexOf('-')].Trim() : Cuo.Trim();
}

public sealed class PleDiarioSource
{
	/// <summary>
	/// Lines and SkippedRows are get-only lists that start empty, so they are filled in place and
	/// never replaced.
	/// </summary>
	public List<PleDiarioLine> Lines { get; } = [];

	public List<string> SkippedRows { get; } = [];

	public string FileName { get; init; } = string.Empty;

	public string CompanyName { get; init; } = string.Empty;

	public string PeriodLabel { get; init; } = string.Empty;
}
