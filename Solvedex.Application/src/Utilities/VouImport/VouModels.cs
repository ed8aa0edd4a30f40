/*
 * Models for turning PLE journal lines into VOU vouchers. VouImportTemplate carries settings and
 * the origin-to-book mapping. FenrinoVouLookups carries reference data, or an offline marker.
 * Conversion yields a VouConversionResult of ConvertedVoucher entries, each holding
 * ConvertedVouLine rows. Vouchers move their own status through Warn and Fail, and the result
 * derives its counts and exportability from those statuses.
 */
namespace Solvedex.Application.Utilities.VouImport;

public sealed class VouOriginMapping
{
	/// <summary>Origen del PLE.</summary>
	public string Origen { get; set; } = string.Empty;

	/// <summary>Libro de VOU que recibe ese origen.</summary>
	public string Libro { get; set; } = string.Empty;
}

public sealed class VouImportTemplate
{
	public string Name { get; set; } = "Libro Diario PLE";

	/// <summary>Libro de cada origen.</summary>
	public Dictionary<string, VouOriginMapping> Origins { get; set; } =
		new(StringComparer.OrdinalIgnoreCase);

	public bool OmitirDestinos { get; set; } = true;

	public int DestinoDesde { get; set; } = 8000;

	public string CuentaIgvPrefijo { get; set; } = "4011";

	public int NumeroVoucherInicial { get; set; } = 1;
}

public sealed class FenrinoVouLookups
{
	public bool IsConnected { get; init; }

	public string? ConnectionMessage { get; init; }

	/// <summary>
	/// Gives IsConnected false with the reason in ConnectionMessage; every collection keeps its
	/// empty default.
	/// </summary>
	public static FenrinoVouLookups Offline(string message)
	{
		return new FenrinoVouLookups { IsConnected = false, ConnectionMessage = message };
	}

	/// <summary>
	/// These sets and maps compare keys ignoring letter case, so codes that differ only in case
	/// count as one.
	/// </summary>
	public HashSet<string> Accounts { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	public HashSet<string> DocumentTypes { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	public Dictionary<string, string> PartyNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	public Dictionary<string, string> ResolvedNames { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Último voucher grabado por origen y libro — donde seguir numerando.</summary>
	public Dictionary<(string Origen, string Libro), int> LastVoucher { get; init; } = [];

	public Dictionary<string, string> Origins { get; init; } = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Keyed by the exact DateTime, time of day included.
	/// </summary>
	public Dictionary<DateTime, decimal> ExchangeRates { get; init; } = [];

	public bool UseExchangeRate { get; set; } = true;
}

public sealed class ConvertedVouLine
{
	public int SourceRow { get; init; }

	public string Secuencia { get; init; } = string.Empty;

	public string Cuenta { get; set; } = string.Empty;

	public string Moneda { get; set; } = "S";

	public decimal TipoCambio { get; set; } = 1m;

	public string Doc { get; set; } = "00";

	public string Numero { get; set; } = string.Empty;

	public string Ruc { get; set; } = string.Empty;

	public string RazonSocial { get; set; } = string.Empty;

	public string TipoDocIdentidad { get; set; } = "0";

	public string CentroCosto { get; set; } = string.Empty;

	public decimal Debe { get; set; }

	public decimal Haber { get; set; }

	public System.DateTime? FechaDoc { get; set; }

	public System.DateTime? FechaVencimiento { get; set; }

	public string Glosa { get; set; } = string.Empty;

	public bool NameFromGlosa { get; set; }

	public string Libro { get; set; } = string.Empty;

	/// <summary>
	/// Ten fixed slots, labelled N1 to N10 in NetoText.
	/// </summary>
	public decimal[] Netos { get; } = new decimal[10];

	public decimal Igv { get; set; }

	/// <summary>
	/// Empty when every slot is zero. Otherwise it lists only the non-zero slots with 1-based
	/// labels and two decimals: slots 0 and 2 holding 100 and 18.5 give "N1: 100.00 · N3: 18.50"
	/// under a culture that uses a decimal point.
	/// </summary>
	public string NetoText =>
		!Netos.Any(n => n != 0)
			? string.Empty
			: string.Join(" · ", Netos.Select((n, i) => (n, i))
				.Where(x => x.n != 0)
				.Select(x => $"N{x.i + 1}: {x.n:N2}"));
}

public sealed class ConvertedVoucher
{
	/// <summary>
	/// Records the message and moves an Ok voucher to Warning; a voucher already in Warning or
	/// Error keeps its status, so a warning never hides an error.
	/// </summary>
	internal void Warn(string message)
	{
		Messages.Add(message);
		if (Status == VouRowStatus.Ok)
		{
			Status = VouRowStatus.Warning;
		}
	}

	/// <summary>
	/// Sets Error whatever the previous status was.
	/// </summary>
	internal void Fail(string message)
	{
		Messages.Add(message);
		Status = VouRowStatus.Error;
	}

	public string Cuo { get; init; } = string.Empty;

	public string Subdiario { get; init; } = string.Empty;

	public string Origen { get; set; } = string.Empty;

	public string Libro { get; set; } = string.Empty;

	public DateTime? Fecha { get; set; }

	public string Mes { get; set; } = string.Empty;

	public List<ConvertedVouLine> Lines { get; } = [];

	public List<string> Messages { get; } = [];

	public VouRowStatus Status { get; set; }

	public bool IsExcluded { get; set; }

	public int VoucherNumber { get; set; }

	/// <summary>Cuántas líneas de destino se omitieron al convertir.</summary>
	public int SkippedDestinoLines { get; set; }

	public bool HadUsdLines { get; set; }

	/// <summary>
	/// Recomputed from Lines on every read.
	/// </summary>
	public decimal TotalDebe => Lines.Sum(l => l.Debe);

	public decimal TotalHaber => Lines.Sum(l => l.Haber);

	/// <summary>Resumen de la cabecera: un CUO son muchas líneas, el documento es uno solo.</summary>
	public string Documento => Lines
		.Where(l => l.Doc != "00" || l.Numero.Length > 0)
		.Select(l => $"{l.Doc} {l.Numero}".Trim())
		.FirstOrDefault() ?? string.Empty;

	/// <summary>
	/// Header values take the first non-empty value across the lines, in line order.
	/// </summary>
	public string Ruc => Lines.Select(l => l.Ruc).FirstOrDefault(r => r.Length > 0) ?? string.Empty;

	public string RazonSocial => Lines.Select(l => l.RazonSocial).FirstOrDefault(r => r.Length > 0) ?? string.Empty;

	public string Glosa => Lines.Select(l => l.Glosa).FirstOrDefault(g => g.Length > 0) ?? string.Empty;

	public string MessagesText => string.Join(" · ", Messages);

	/// <summary>
	/// Shows a dash when no origin is set.
	/// </summary>
	public string OrigenLabel => Origen.Length > 0 ? Origen : "—";
}

public sealed record VouSubdiarioInfo(
	string Subdiario,
	int Vouchers,
	int Lines,
	string SampleGlosa,
	string Accounts,
	int IgvLines = 0);

public sealed class VouConversionResult
{
	public List<ConvertedVoucher> Vouchers { get; } = [];

	public List<string> BlockingErrors { get; } = [];

	public List<string> GeneralWarnings { get; } = [];

	public int SkippedDestinoLines { get; set; }

	public int OkCount => Vouchers.Count(v => v.Status == VouRowStatus.Ok);

	public int WarningCount => Vouchers.Count(v => v.Status == VouRowStatus.Warning);

	public int ErrorCount => Vouchers.Count(v => v.Status == VouRowStatus.Error);

	/// <summary>
	/// Export needs no blocking errors and at least one voucher not in Error; an empty voucher list
	/// gives false.
	/// </summary>
	public bool CanExport => BlockingErrors.Count == 0 && Vouchers.Any(v => v.Status != VouRowStatus.Error);
}
