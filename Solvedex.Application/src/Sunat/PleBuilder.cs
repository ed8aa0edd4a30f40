/*
 * Turns accounting source lines into validated journal entries, then into pipe-terminated text
 * records for the journal, ledger, chart of accounts and both cash and bank formats.
 * PrepareEntries must run first. It groups lines by voucher, converts dollar amounts, fixes signs,
 * assigns CUO and correlatives, balances or flags each voucher, and appends every problem to the
 * caller's issue list. The line builders only filter or reorder those entries and format them
 * through Join, Amount, Date and CleanText. Caja12Lines also resolves each bank through FindBank,
 * against a dictionary the caller can fill using BankFromPlanName.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Construye las líneas del Libro Diario, del Libro Mayor y del plan contable a partir del diario
/// contable, y las del Libro Caja y Bancos (formatos 1.1 y 1.2). No impide presentar los libros:
/// avisa de lo que falta y deja el resto intacto.
/// </summary>
public static class PleBuilder
{
    /// <summary>
    /// Join writes this after every field, including the last, so each record ends with "|".
    /// </summary>
    public const string Separator = "|";

    /// <summary>
    /// Nombre del archivo PLE: LE + RUC + año y mes + 00 + código del libro + 001 + indicador de
    /// contenido + 11.
    /// </summary>
    public static string FileName(string ruc, int year, int month, PleBook book, bool hasData)
        => $"LE{ruc}{year:0000}{month:00}00{PleBooks.Code(book)}001{(hasData ? 1 : 0)}11.txt";

    /// <summary>Año + mes + 00: el campo 1 de todos los registros es el periodo.</summary>
    public static string Periodo(int year, int month) => $"{year:0000}{month:00}00";

    /// <summary>Una línea del Diario con su origen; las líneas con débito y crédito a la vez se consideran error.</summary>
    public sealed class Entry
    {
        /// <summary>
        /// Built once per voucher in PrepareEntries and shared by all of that voucher's lines.
        /// </summary>
        public string Cuo { get; init; } = string.Empty;
        /// <summary>
        /// A prefix letter followed by a 1-based counter that restarts in each voucher, for example
        /// "M1", "M2".
        /// </summary>
        public string Correlativo { get; init; } = string.Empty;
        public string Origen { get; init; } = string.Empty;
        public string Voucher { get; init; } = string.Empty;
        public string Mesv { get; init; } = string.Empty;
        public DateTime FechaContable { get; init; }
        public DateTime? FechaVencimiento { get; init; }
        public DateTime FechaOperacion { get; init; }
        public string Cuenta { get; init; } = string.Empty;
        /// <summary>
        /// Only records the origin currency: Debe and Haber already hold amounts multiplied by the
        /// exchange rate.
        /// </summary>
        public string MonedaIso { get; init; } = "PEN";
        public string TipoDocId { get; init; } = string.Empty;
        public string NumDocId { get; init; } = string.Empty;
        public string Rut { get; init; } = string.Empty;
        public string TipoComprobante { get; init; } = string.Empty;
        public string Serie { get; init; } = string.Empty;
        public string Numero { get; init; } = string.Empty;
        public string Glosa { get; init; } = string.Empty;
        public string MedioPago { get; init; } = string.Empty;
        public string Tl { get; init; } = string.Empty;
        /// <summary>
        /// Settable, unlike the other fields, because PrepareEntries adds the rounding adjustment
        /// after the entry is created.
        /// </summary>
        public decimal Debe { get; set; }
        public decimal Haber { get; set; }
    }

    /// <summary>Campos del Diario 5.3, en orden (columna SUNAT).</summary>
    public static readonly string[] DiarioFields =
    [
        "Periodo", "CUO", "Correlativo del asiento", "Código de la cuenta contable",
        "Código de la unidad de operación", "Código del centro de costos", "Tipo de moneda de origen",
        "Tipo de documento de identidad del emisor", "Número de documento de identidad del emisor",
        "Tipo de comprobante de pago o documento", "Número de serie", "Número del comprobante",
        "Fecha contable", "Fecha de vencimiento", "Fecha de la operación o emisión",
        "Glosa o descripción de la operación", "Glosa referencial",
        "Movimientos del Debe", "Movimientos del Haber", "Dato estructurado", "Estado de la operación",
    ];

    /// <summary>
    /// Prepara las líneas del Diario validadas: aplica el tipo de cambio a las de moneda extranjera,
    /// cuenta las que tienen fecha fuera del periodo, marca los asientos descuadrados (en los que
    /// llevan dólares ajusta hasta cinco céntimos de redondeo en la línea mayor) y avisa de cuentas
    /// fuera del plan, líneas sin glosa y líneas de compras o ventas.
    /// </summary>
    public static IReadOnlyList<Entry> PrepareEntries(int year, int month, IEnumerable<PleSourceLine> source,
        IReadOnlySet<string> planAccounts, List<PleIssue> issues)
    {
        // These counters feed single summary issues added after the loop, not one issue per line.
        var entries = new List<Entry>();
        var blankGlosas = 0;
        var outOfRange = 0;
        var zeroRows = 0;
        // Ordinal sorting keeps the reported accounts in a stable order, and the set removes
        // duplicates.
        var unknownAccounts = new SortedSet<string>(StringComparer.Ordinal);
        // Vouchers are ordered by Mesv, then Origen, then voucher number left-padded to 10
        // characters, so "9" ("0000000009") sorts before "10" ("0000000010").
        foreach (var voucher in source.GroupBy(l => (l.Mesv, l.Origen, l.Voucher))
                     .OrderBy(g => g.Key.Mesv, StringComparer.Ordinal)
                     .ThenBy(g => g.Key.Origen, StringComparer.Ordinal)
                     .ThenBy(g => PadNumber(g.Key.Voucher), StringComparer.Ordinal))
        {
            var (mesv, origen, voucherNo) = voucher.Key;
            var label = $"{mesv}-{origen}-{voucherNo}";
            // Only letters and digits are kept. For example, mesv "05", origen "2" and voucher
            // "37" give "05" + "02" + "000037" = "0502000037". PadLeft never shortens, so longer
            // parts stay whole.
            var cuo = Alnum(mesv) + Alnum(origen).PadLeft(2, '0') + Alnum(voucherNo).PadLeft(6, '0');
            var prefix = mesv == "00" ? "A" : mesv == "13" ? "C" : "M";
            var group = new List<Entry>();
            var foreign = false;
            var correlativo = 0;
            // Ordering by length first gives numeric order for unpadded digit strings: "2" comes
            // before "10".
            foreach (var line in voucher.OrderBy(l => l.Mtv.Length).ThenBy(l => l.Mtv, StringComparer.Ordinal))
            {
                // Only "D", trimmed and in any case, marks a foreign line; a null or other Moneda
                // is treated as local.
                var isForeign = string.Equals(line.Moneda?.Trim(), "D", StringComparison.OrdinalIgnoreCase);
                var rate = 1m;
                if (isForeign)
                {
                    // Once set, this flag applies to the whole voucher and enables the rounding
                    // tolerance after the loop.
                    foreign = true;
                    rate = line.TipoCambio;
                    if (rate <= 0)
                    {
                        // With no usable rate, the line keeps its original amount and an error is
                        // recorded.
                        issues.Add(Issue(PleIssueSeverity.Error, label, $"Línea en dólares de la cuenta {line.Cuenta} sin tipo de cambio: se tomó el importe tal cual."));
                        rate = 1m;
                    }
                }
                // Rounds half away from zero. For example, 10.01 at rate 3.725 is 37.28725, which
                // becomes 37.29.
                var debe = Math.Round(line.Debe * rate, 2, MidpointRounding.AwayFromZero);
                var haber = Math.Round(line.Haber * rate, 2, MidpointRounding.AwayFromZero);
                // A negative debit moves to the credit side: Debe −50 with Haber 0 becomes Debe 0
                // and Haber 50.
                if (debe < 0)
                {
                    haber += -debe;
                    debe = 0;
                    issues.Add(Issue(PleIssueSeverity.Advertencia, label, $"Cuenta {line.Cuenta}: importe negativo en el Debe; se pasó al Haber."));
                }
                if (haber < 0)
                {
                    debe += -haber;
                    haber = 0;
                    issues.Add(Issue(PleIssueSeverity.Advertencia, label, $"Cuenta {line.Cuenta}: importe negativo en el Haber; se pasó al Debe."));
                }
                // Zero lines are skipped before the counter is incremented, so they leave no gap
                // in the correlatives.
                if (debe == 0 && haber == 0)
                {
                    zeroRows++;
                    continue;
                }
                // The line is still kept; it is only reported.
                if (debe > 0 && haber > 0)
                    issues.Add(Issue(PleIssueSeverity.Error, label, $"Cuenta {line.Cuenta}: la línea tiene Debe y Haber a la vez; el PLE no lo acepta."));
                var cuenta = line.Cuenta.Trim();
                if (cuenta.Length == 0)
                    issues.Add(Issue(PleIssueSeverity.Error, label, "Línea sin cuenta contable."));
                else if (planAccounts.Count > 0 && !planAccounts.Contains(cuenta))
                    unknownAccounts.Add(cuenta);
                DateTime fecha;
                if (line.Fecha is { } d)
                    fecha = d;
                else
                {
                    issues.Add(Issue(PleIssueSeverity.Error, label, "Asiento sin fecha contable."));
                    // A missing date falls back to day 1 of the period, so it never also counts as
                    // out of range.
                    fecha = new DateTime(year, month, 1);
                }
                // Mesv "00" and "13" are exempt from the period check.
                if (mesv is not ("00" or "13") && (fecha.Year != year || fecha.Month != month))
                    outOfRange++;
                // The text is cleaned and cut to 200 characters; an empty result gets the
                // placeholder "ASIENTO origen-voucher".
                var glosa = CleanText(line.Glosa, 200);
                if (glosa.Length == 0)
                {
                    blankGlosas++;
                    glosa = $"ASIENTO {origen}-{voucherNo}";
                }
                var (idTipo, idNum) = IdentityOf(line.Rut);
                var tipoDoc = line.TipoDoc.Trim();
                // A one-digit document type is zero-padded: "1" becomes "01".
                if (tipoDoc.Length == 1 && char.IsDigit(tipoDoc[0]))
                    tipoDoc = "0" + tipoDoc;
                var serie = CleanText(line.Serie, 20);
                var numero = string.Empty;
                // The number is filled only when there is a document type. If the series field is
                // blank, SireComparer splits the combined number into series and number.
                if (tipoDoc.Length > 0)
                {
                    if (serie.Length == 0)
                    {
                        var (ser, num) = SireComparer.SplitFenrinoNumero(line.Numero ?? string.Empty);
                        serie = CleanText(ser, 20);
                        numero = CleanText(num, 20);
                    }
                    else
                        numero = CleanText(line.Numero, 20);
                }
                // Counts only kept lines, so correlatives run 1, 2, 3 without gaps within a
                // voucher.
                correlativo++;
                // Due and document dates in 1970 or earlier are treated as missing. FechaOperacion
                // then falls back to the accounting date.
                group.Add(new Entry
                {
                    Cuo = cuo,
                    Correlativo = prefix + correlativo.ToString(Inv),
                    Origen = origen,
                    Voucher = voucherNo,
                    Mesv = mesv,
                    Cuenta = cuenta,
                    MonedaIso = isForeign ? "USD" : "PEN",
                    TipoDocId = idTipo,
                    NumDocId = idNum,
                    Rut = line.Rut.Trim(),
                    TipoComprobante = tipoDoc,
                    Serie = serie,
                    Numero = numero,
                    FechaContable = fecha.Date,
                    FechaVencimiento = line.FechaVencimiento is { Year: > 1970 } v ? v.Date : null,
                    FechaOperacion = (line.FechaDoc is { Year: > 1970 } o ? o : fecha).Date,
                    Glosa = glosa,
                    MedioPago = line.MedioPago.Trim(),
                    Tl = line.Tl.Trim().ToUpperInvariant(),
                    Debe = debe,
                    Haber = haber,
                });
            }
            // A voucher whose lines were all zero produces no entries and no balance check.
            if (group.Count == 0)
                continue;
            // A positive difference means debits exceed credits.
            var diff = group.Sum(e => e.Debe) - group.Sum(e => e.Haber);
            if (diff != 0)
            {
                // Tolerance applies only to vouchers with a dollar line and a gap of at most 0.05.
                // For example, Debe 372.90 and Haber 372.87 give diff 0.03, which is added to the
                // largest Haber line. If the short side has no line, nothing changes, but the
                // warning is still added.
                if (foreign && Math.Abs(diff) <= 0.05m)
                {
                    if (diff > 0)
                    {
                        var target = group.Where(e => e.Haber > 0).OrderByDescending(e => e.Haber).FirstOrDefault();
                        if (target is not null)
                            target.Haber += diff;
                    }
                    else
                    {
                        var target = group.Where(e => e.Debe > 0).OrderByDescending(e => e.Debe).FirstOrDefault();
                        if (target is not null)
                            target.Debe += -diff;
                    }
                    issues.Add(Issue(PleIssueSeverity.Advertencia, label, $"Descuadre de {Math.Abs(diff):0.00} por redondeo al pasar dólares a soles: se ajustó la línea mayor."));
                }
                else
                    issues.Add(Issue(PleIssueSeverity.Error, label, $"Asiento descuadrado: Debe {group.Sum(e => e.Debe):N2} y Haber {group.Sum(e => e.Haber):N2} (diferencia {diff:N2})."));
            }
            // Unbalanced vouchers are still included; only the issue marks them.
            entries.AddRange(group);
        }
        // The first 50 unknown accounts, in ordinal order, get their own error; any beyond that
        // are reported as a single count.
        var shown = unknownAccounts.Take(50);
        foreach (var cuenta in shown)
            issues.Add(Issue(PleIssueSeverity.Error, string.Empty, $"La cuenta {cuenta} se usa en asientos pero no está en el plan contable de FENRINO (5.3)."));
        if (unknownAccounts.Count > 50)
            issues.Add(Issue(PleIssueSeverity.Error, string.Empty, $"… y {unknownAccounts.Count - 50} cuentas más que no están en el plan contable."));
        if (blankGlosas > 0)
            issues.Add(Issue(PleIssueSeverity.Advertencia, string.Empty, $"{blankGlosas} líneas sin glosa: se completó con «ASIENTO origen-voucher» (la glosa es obligatoria)."));
        if (outOfRange > 0)
            issues.Add(Issue(PleIssueSeverity.Advertencia, string.Empty, $"{outOfRange} líneas tienen fecha fuera de {month:00}/{year}: el PLE puede observarlas con estado 1. ¿La base de FENRINO es la del año {year}?"));
        if (zeroRows > 0)
            issues.Add(Issue(PleIssueSeverity.Info, string.Empty, $"{zeroRows} líneas con Debe y Haber en cero no se incluyen."));
        // Tl was upper-cased when the entry was built, so lower-case "c" or "v" also match here.
        var compraVenta = entries.Count(e => e.Tl is "C" or "V");
        if (compraVenta > 0)
            issues.Add(Issue(PleIssueSeverity.Info, string.Empty, $"{compraVenta} líneas vienen del registro de compras o ventas. Solvedex deja vacío el «dato estructurado» (campo 20). Si el PLE lo exige, usa para ese libro el archivo que genera FENRINO.", PleBooks.Number(PleBook.Diario)));
        return entries;
    }

    /// <summary>
    /// Línea del Diario. El «dato estructurado» (campo 20) sale vacío.
    /// </summary>
    public static string DiarioLine(string periodo, Entry e) => Join(
        periodo, e.Cuo, e.Correlativo, e.Cuenta, string.Empty, string.Empty, e.MonedaIso,
        e.TipoDocId, e.NumDocId, e.TipoComprobante, e.Serie, e.Numero,
        Date(e.FechaContable), Date(e.FechaVencimiento), Date(e.FechaOperacion),
        e.Glosa, string.Empty, Amount(e.Debe), Amount(e.Haber), string.Empty, "1");

    /// <summary>
    /// Keeps the voucher and correlative order produced by PrepareEntries.
    /// </summary>
    public static IReadOnlyList<string> DiarioLines(string periodo, IReadOnlyList<Entry> entries)
        => entries.Select(e => DiarioLine(periodo, e)).ToList();

    /// <summary>Las mismas líneas del Diario en el orden del Mayor 5.3: por cuenta y, dentro de ella, por fecha y voucher.</summary>
    public static IReadOnlyList<string> MayorLines(string periodo, IReadOnlyList<Entry> entries)
        => entries.OrderBy(e => e.Cuenta, StringComparer.Ordinal)
            .ThenBy(e => e.FechaContable)
            .ThenBy(e => e.Cuo, StringComparer.Ordinal)
            .ThenBy(e => e.Correlativo.Length)
            .ThenBy(e => e.Correlativo, StringComparer.Ordinal)
            .Select(e => DiarioLine(periodo, e))
            .ToList();

    /// <summary>Campos del plan de cuentas 5.3, en orden.</summary>
    public static readonly string[] PlanFields =
    [
        "Periodo", "Código de la cuenta contable", "Descripción de la cuenta contable",
        "Código del plan de cuentas (Tabla 17)", "Descripción del plan de cuentas",
        "Código de la cuenta corporativa", "Descripción de la cuenta corporativa", "Estado de la operación",
    ];

    /// <summary>Campos del Libro Caja y Bancos, formato 1.1, en orden.</summary>
    public static readonly string[] Caja11Fields =
    [
        "Periodo", "CUO", "Correlativo del asiento", "Código de la cuenta contable",
        "Código de la unidad de operación", "Código del centro de costos", "Tipo de moneda de origen",
        "Tipo de comprobante de pago o documento", "Número de serie", "Número del comprobante",
        "Fecha contable", "Fecha de vencimiento", "Fecha de la operación o emisión",
        "Glosa o descripción de la operación", "Glosa referencial",
        "Movimientos del Debe", "Movimientos del Haber", "Dato estructurado", "Estado de la operación",
    ];

    /// <summary>Campos del Libro Caja y Bancos, formato 1.2, en orden.</summary>
    public static readonly string[] Caja12Fields =
    [
        "Periodo", "CUO", "Correlativo del asiento", "Código de la entidad financiera (Tabla 3)",
        "Código de la cuenta bancaria", "Fecha de la operación", "Medio de pago (Tabla 1)",
        "Descripción de la operación", "Tipo de documento de identidad del girador o beneficiario",
        "Número de documento de identidad", "Apellidos y nombres o razón social",
        "Número de transacción bancaria o documento sustentatorio",
        "Parte deudora (Debe)", "Parte acreedora (Haber)", "Estado de la operación",
    ];

    /// <summary>Plan contable 5.3: Tabla 17 «01»; la cuenta corporativa va vacía.</summary>
    public static IReadOnlyList<string> PlanLines(string periodo, IEnumerable<PleAccount> accounts)
        => accounts
            .Where(a => a.Code.Trim().Length > 0)
            .GroupBy(a => a.Code.Trim(), StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(a => a.Code.Trim(), StringComparer.Ordinal)
            .Select(a => Join(periodo, a.Code.Trim(), NonEmpty(CleanText(a.Name, 100), a.Code.Trim()), "01", string.Empty, string.Empty, string.Empty, "1"))
            .ToList();

    /// <summary>
    /// A prefix test, so subaccounts such as "1011" also count as cash.
    /// </summary>
    public static bool IsCashAccount(string cuenta)
        => cuenta.StartsWith("101", StringComparison.Ordinal)
            || cuenta.StartsWith("102", StringComparison.Ordinal)
            || cuenta.StartsWith("103", StringComparison.Ordinal);

    /// <summary>
    /// Any account starting with "104" goes to format 1.2. Cash accounts go to format 1.1, so an
    /// entry never appears in both.
    /// </summary>
    public static bool IsBankAccount(string cuenta) => cuenta.StartsWith("104", StringComparison.Ordinal);

    /// <summary>
    /// Libro Caja y Bancos, formato 1.1: movimientos de efectivo (cuentas 101 a 103).
    /// </summary>
    public static IReadOnlyList<string> Caja11Lines(string periodo, IReadOnlyList<Entry> entries)
        => entries.Where(e => IsCashAccount(e.Cuenta)).Select(e => Join(
            periodo, e.Cuo, e.Correlativo, e.Cuenta, string.Empty, string.Empty, e.MonedaIso,
            e.TipoComprobante, e.Serie, e.Numero,
            Date(e.FechaContable), Date(e.FechaVencimiento), Date(e.FechaOperacion),
            e.Glosa, string.Empty, Amount(e.Debe), Amount(e.Haber), string.Empty, "1")).ToList();

    /// <summary>
    /// Libro Caja y Bancos, formato 1.2: movimientos de las cuentas corrientes (cuentas 104), con
    /// la entidad financiera según la Tabla 3.
    /// </summary>
    public static IReadOnlyList<string> Caja12Lines(string periodo, IReadOnlyList<Entry> entries,
        IReadOnlyDictionary<string, PleBankAccount> bankAccounts, IReadOnlyDictionary<string, string> partyNames,
        List<PleIssue> issues)
    {
        // Accounts without a bank are collected and warned about once each, after the loop.
        var lines = new List<string>();
        var sinBanco = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var e in entries.Where(e => IsBankAccount(e.Cuenta)))
        {
            var bank = FindBank(e.Cuenta, bankAccounts);
            if (bank is null)
                sinBanco.Add(e.Cuenta);
            // A missing bank, or one with an empty entity code, gives "99".
            var entidad = bank?.EntityCode is { Length: > 0 } code ? code : "99";
            // Uses the cleaned bank account number, up to 30 characters; otherwise the chart
            // account code.
            var cuenta = NonEmpty(CleanText(bank?.AccountNumber, 30), e.Cuenta);
            var medio = Alnum(e.MedioPago);
            // Letters and digits only, zero-padded to three: "1" becomes "001". An empty value
            // becomes "999".
            medio = medio.Length == 0 ? "999" : medio.PadLeft(3, '0');
            string idTipo;
            string idNum;
            // Without a recognised identity, both identity fields are written as "0".
            if (e.TipoDocId.Length > 0)
            {
                (idTipo, idNum) = (e.TipoDocId, e.NumDocId);
            }
            else
            {
                (idTipo, idNum) = ("0", "0");
            }
            // Looks up the name by the entry's Rut. An empty Rut, a missing key or a blank name
            // gives "VARIOS".
            var tercero = e.Rut.Length > 0 && partyNames.TryGetValue(e.Rut, out var nombre) && nombre.Trim().Length > 0
                ? CleanText(nombre, 100)
                : "VARIOS";
            // Uses the document number, else the voucher number, else "0", each stripped to
            // letters and digits.
            var referencia = NonEmpty(Alnum(e.Numero), NonEmpty(Alnum(e.Voucher), "0"));
            lines.Add(Join(
                periodo, e.Cuo, e.Correlativo, entidad, cuenta, Date(e.FechaOperacion), medio,
                e.Glosa, idTipo, idNum, tercero, referencia, Amount(e.Debe), Amount(e.Haber), "1"));
        }
        foreach (var cuenta in sinBanco)
            issues.Add(Issue(PleIssueSeverity.Advertencia, string.Empty, $"La cuenta {cuenta} no tiene banco ni n.º de cuenta (ni en Bancos → Configuración de Cuentas ni en su nombre del plan de FENRINO): va con entidad 99 y la cuenta contable como número de cuenta.", PleBooks.Number(PleBook.CajaCuentaCorriente)));
        // Covers every configured bank account whose entity code is "99", whether or not any entry
        // uses it, once per ChartAccountCode.
        foreach (var bank in bankAccounts.Values.Where(b => b.EntityCode == "99").DistinctBy(b => b.ChartAccountCode))
            issues.Add(Issue(PleIssueSeverity.Advertencia, string.Empty, $"No se reconoció el código SUNAT (Tabla 3) del banco «{bank.BankName}» (cuenta {bank.ChartAccountCode}): va con 99 (otros). Revísalo antes de presentar.", PleBooks.Number(PleBook.CajaCuentaCorriente)));
        return lines;
    }

    /// <summary>
    /// Cuenta bancaria de una cuenta 104 del plan: la registrada para esa misma cuenta o, si no la
    /// hay, la registrada para el código más largo del que la cuenta es subcuenta.
    /// </summary>
    private static PleBankAccount? FindBank(string cuenta, IReadOnlyDictionary<string, PleBankAccount> bankAccounts)
    {
        // An exact match wins. Otherwise the longest registered prefix is used: with "104" and
        // "1041" registered, account "104101" resolves to "1041". Empty codes are ignored.
        if (bankAccounts.TryGetValue(cuenta, out var direct))
            return direct;
        return bankAccounts.Values
            .Where(b => b.ChartAccountCode.Length > 0 && cuenta.StartsWith(b.ChartAccountCode, StringComparison.Ordinal))
            .OrderByDescending(b => b.ChartAccountCode.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Datos bancarios de una cuenta 104 a partir de su descripción del plan de cuentas: el banco
    /// (Tabla 3 por el nombre) y el nº de cuenta, si el nombre lo trae. Null si no hay banco
    /// y tampoco un nº que pueda ser cuenta —no arriesguemos con un número de cualquier clase—.
    /// </summary>
    public static PleBankAccount? BankFromPlanName(string chartAccountCode, string? accountName)
    {
        var nombre = (accountName ?? string.Empty).Trim();
        if (nombre.Length == 0)
            return null;
        var entidad = BankEntityCode(nombre);
        // Finds runs of digits and hyphens that start and end with a digit, at least 6 characters
        // long with at least 6 digits; the longest wins. For example, "CTA 123-456789" yields
        // "123-456789".
        var numero = Regex.Matches(nombre, @"[0-9][0-9\-]{4,}[0-9]").Select(m => m.Value)
            .Where(v => v.Count(char.IsDigit) >= 6)
            .OrderByDescending(v => v.Length)
            .FirstOrDefault();
        // Returns null only when neither a bank nor a number was found. A recognised bank without
        // a number uses the chart code as the number.
        if (entidad == "99" && numero is null)
            return null;
        return new PleBankAccount(chartAccountCode, entidad, numero ?? chartAccountCode, nombre);
    }

    /// <summary>Código SUNAT de entidad financiera (Tabla 3) a partir del nombre; 99 (otros) si no se reconoce.</summary>
    public static string BankEntityCode(string bankName)
    {
        // Upper-casing and accent removal let accented and unaccented names match alike. Checks
        // run in order and the first hit wins, so a name with fragments from two rows gets the
        // earlier row's code.
        var upper = RemoveAccents((bankName ?? string.Empty).ToUpperInvariant());
        if (upper.Contains("BCP") || upper.Contains("CREDITO DEL PERU") || upper.Contains("BANCO DE CREDITO")) return "02";
        if (upper.Contains("INTERBANK") || upper.Contains("INTERNACIONAL DEL PERU")) return "03";
        if (upper.Contains("CITIBANK")) return "07";
        if (upper.Contains("SCOTIA")) return "09";
        if (upper.Contains("BBVA") || upper.Contains("CONTINENTAL")) return "11";
        if (upper.Contains("NACION")) return "18";
        if (upper.Contains("BANCO DE COMERCIO")) return "23";
        if (upper.Contains("PICHINCHA") || upper.Contains("FINANCIERO")) return "35";
        if (upper.Contains("BANBIF") || upper.Contains("INTERAMERICANO")) return "38";
        return "99";
    }

    public static string Join(params string[] fields)
    {
        // Fields are appended as given. Pipe characters in free text must already have been
        // removed, which CleanText does.
        var sb = new StringBuilder();
        foreach (var field in fields)
            sb.Append(field).Append(Separator);
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture always gives a "." decimal point and no thousands separator: 1234.5
    /// becomes "1234.50".
    /// </summary>
    public static string Amount(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);

    /// <summary>
    /// A null date becomes an empty field.
    /// </summary>
    public static string Date(DateTime? value) => value?.ToString("dd/MM/yyyy", Inv) ?? string.Empty;

    /// <summary>
    /// Turns CR, LF, tab and "|" into spaces, drops other control characters, collapses runs of
    /// spaces, trims, and cuts to max. For example, "  A|\r\nB  " becomes "A B".
    /// </summary>
    public static string CleanText(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var sb = new StringBuilder(value.Length);
        var lastWasSpace = false;
        foreach (var ch0 in value)
        {
            var ch = ch0 is '\r' or '\n' or '\t' or '|' ? ' ' : ch0;
            if (char.IsControl(ch))
                continue;
            if (ch == ' ')
            {
                if (lastWasSpace)
                    continue;
                lastWasSpace = true;
            }
            else
                lastWasSpace = false;
            sb.Append(ch);
        }
        var clean = sb.ToString().Trim();
        // Cutting can leave a trailing space, so the result is trimmed again and may be shorter
        // than max.
        return clean.Length <= max ? clean : clean[..max].TrimEnd();
    }

    public static (string Type, string Number) IdentityOf(string? rut)
    {
        // Only digits are kept. Exactly 8 digits give type "1", exactly 11 give type "6", and any
        // other count leaves both fields empty.
        var digits = new string((rut ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            8 => ("1", digits),
            11 => ("6", digits),
            _ => (string.Empty, string.Empty),
        };
    }

    /// <summary>
    /// char.IsLetterOrDigit also keeps accented and other non-ASCII letters.
    /// </summary>
    private static string Alnum(string? value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A sort key only; values longer than 10 characters are not shortened.
    /// </summary>
    private static string PadNumber(string value) => Alnum(value).PadLeft(10, '0');

    private static string NonEmpty(string value, string fallback) => value.Length > 0 ? value : fallback;

    private static string RemoveAccents(string text)
    {
        // Decomposition separates base letters from combining marks. The marks are dropped and the
        // rest is recomposed.
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The book defaults to empty, for issues that apply to all books.
    /// </summary>
    private static PleIssue Issue(PleIssueSeverity severity, string voucher, string message, string book = "")
        => new() { Severity = severity, Voucher = voucher, Message = message, Book = book };

    /// <summary>
    /// Used for every number and date written, so output does not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
