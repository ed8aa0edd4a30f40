/*
 * Builds the import defaults for one SIRE book and month from a FENRINO database, using a single
 * connection that the finally block disposes. The tables are read one after another, each in its
 * own guarded block: mdh_var, mdh_pc, mdh_vou, mdh_to, mdh_tc, mdh_plan (twice), mdh_cc and
 * mdh_pre. The voucher rows are filtered by the book's TL, and from them come the origin, the IGV
 * account, the last entry per RUT and the purchase account lists. The origin then selects the last
 * voucher number per month from both mdh_vou and mdh_to. All results go into one
 * FenrinoAppDefaults, whose SellRate delegate reads only the in-memory rate table.
 */
using System.Globalization;
using Solvedex.Application.Integrations;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Sunat;
using Serilog;

namespace Solvedex.Persistence.Sunat;

/// <summary>
/// Arma <see cref="FenrinoAppDefaults"/> a partir de la plantilla FENRINO (la misma BD que se abre con
/// <see cref="IExternalIntegrationService.OpenFenrinoConnectionAsync"/>): plan de cuentas, centros de
/// costo, último voucher por entidad (mdh_pc/mdh_vou), último voucher por mes (mdh_to), tipo de cambio
/// (mdh_tc), VAR y presupuestos.
/// </summary>
public partial class SunatSireService : ISunatSireService
{
    /// <summary>
    /// Each FENRINO table is read in its own try block. A read that fails is logged and leaves its
    /// part at the default, so the rest still comes from the database. The connection is always
    /// disposed in the finally block.
    /// </summary>
    public async Task<FenrinoAppDefaults> LoadFenrinoAppDefaultsAsync(SireBook book, string mes, CancellationToken cancellationToken = default)
    {
        // Declared outside the outer try so the finally block can dispose a connection that was
        // opened, whichever later return is taken.
        FenrinoConnection? connection = null;
        try
        {
            try
            {
                connection = await _integrationService.OpenFenrinoConnectionAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo conectar con FENRINO para el Excel de importación");
                // A failed open returns a default-constructed FenrinoAppDefaults; FromFenrino is
                // set to true only in the final return.
                return new FenrinoAppDefaults();
            }

            if (connection is null)
            {
                return new FenrinoAppDefaults();
            }

            // Only a book value of 140000 takes the "V" branch (esVentas). That flag picks TL, the
            // ORIGEN and VAR keys, the excluded account prefixes and which side gets fixed
            // defaults.
            bool esVentas = book == SireBook.Ventas;
            // TL is compared against the upper-cased TL column of mdh_vou to split this book's
            // rows from the other book's.
            string tl = esVentas ? "V" : "C";

            Dictionary<string, string> varTable = new(StringComparer.OrdinalIgnoreCase);
            // varRaw keeps the invariant-culture text of each value next to the Str version, so
            // VarPart slices it at fixed 10-character positions.
            Dictionary<string, string> varRaw = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using var variables = connection.CreateCommand("SELECT * FROM mdh_var");
                await using var table = await variables.ExecuteReaderAsync(cancellationToken);
                // Only the first row of mdh_var is read, and each of its column names becomes a
                // case-insensitive key.
                if (await table.ReadAsync(cancellationToken))
                {
                    for (int i = 0; i < table.FieldCount; i++)
                    {
                        varTable[table.GetName(i)] = Str(table, i);
                        varRaw[table.GetName(i)] = table.IsDBNull(i) ? string.Empty : Convert.ToString(table.GetValue(i), CultureInfo.InvariantCulture) ?? string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer mdh_var");
            }

            // Valores por defecto por RUT (mdh_pc.DT: hasta dos valores separados por espacio).
            Dictionary<string, (string Rs, string Dt)> defaultByRut = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using var pcCommand = connection.CreateCommand("SELECT RUT, DT FROM mdh_pc");
                await using var pc = await pcCommand.ExecuteReaderAsync(cancellationToken);
                while (await pc.ReadAsync(cancellationToken))
                {
                    string rut = Str(pc, 0);
                    string dt = Str(pc, 1);
                    // Rows with an empty RUT or DT are skipped, and a repeated RUT keeps its last
                    // row. DT "601 9100 x" gives ("601", "9100"), and "601" alone gives ("601",
                    // "").
                    if (rut.Length != 0 && dt.Length != 0)
                    {
                        string[] parts = dt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        defaultByRut[rut] = (parts[0], parts.Length > 1 ? parts[1] : string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: mdh_pc no tiene la columna DT o no se pudo leer");
            }

            List<(string Mes, string T, int Voucher, string Cuenta, string Rut, string Tl, string Cc, string Glosa, DateTime? Fecha, decimal Debe, decimal Haber, string Moneda, string Pre)> rows = new();
            try
            {
                await using var vouchers = connection.CreateCommand("SELECT * FROM mdh_vou");
                await using var table = await vouchers.ExecuteReaderAsync(cancellationToken);
                Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < table.FieldCount; i++)
                {
                    // TryAdd keeps the first ordinal when a column name repeats. Idx returns -1
                    // for a column that is absent, and that index is passed on to Str, Dec and
                    // Date.
                    map.TryAdd(table.GetName(i), i);
                }

                int iMes = Idx("MESV"), iT = Idx("T"), iVou = Idx("VOU"), iCta = Idx("CUENTA"), iRut = Idx("RUT"), iTl = Idx("TL"), iCc = Idx("CC"), iGlosa = Idx("GLOSA"), iFecha = Idx("FECHA"), iDebe = Idx("DEBE"), iHaber = Idx("HABER"), iMoneda = Idx("MONEDA"), iPre = Idx("PRE");
                while (await table.ReadAsync(cancellationToken))
                {
                    // VOU is parsed as a decimal and then cast, which truncates: "125.0" gives
                    // 125, "12.9" gives 12, and unparseable text gives 0.
                    int voucher = decimal.TryParse(Str(table, iVou), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? (int)number : 0;
                    // TL and MONEDA are upper-cased, so the later checks against "V", "C" and "D"
                    // ignore the case stored in the table.
                    rows.Add((Str(table, iMes), Str(table, iT), voucher, Str(table, iCta), Str(table, iRut), Str(table, iTl).ToUpperInvariant(), Str(table, iCc), Str(table, iGlosa), Date(table, iFecha), Dec(table, iDebe), Dec(table, iHaber), Str(table, iMoneda).ToUpperInvariant(), Str(table, iPre)));
                }

                int Idx(string name)
                {
                    return map.TryGetValue(name, out int value) ? value : -1;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer mdh_vou para el Excel de importación");
            }

            // list holds only this book's rows, while rows keeps every book for the later lookups
            // by voucher key and by origin.
            var list = rows.Where(l => l.Tl == tl).ToList();

            // ORIGEN del libro: mdh_var (ORIGEN2 en ventas, ORIGEN1 en compras) o, si no, el de sus vouchers.
            string origen = Clean(VarAny(esVentas ? "ORIGEN2" : "ORIGEN1"));
            if (origen.Length == 0)
            {
                origen = MostCommon(list.Select(l => l.T));
            }
            if (origen.Length == 0)
            {
                origen = esVentas ? "02" : "01";
            }
            // Pads a one-digit origin, so "2" becomes "02"; longer values are left unchanged.
            origen = origen.PadLeft(2, '0');

            // Chain: VAR22 for ventas or VAR21 for compras, then the most frequent account among
            // this book's rows, then "40111".
            string cuentaIgv = Clean(VarAny(esVentas ? "VAR22" : "VAR21"));
            if (cuentaIgv.Length == 0)
            {
                cuentaIgv = MostCommon(list.Select(l => l.Cuenta));
            }
            if (cuentaIgv.Length == 0)
            {
                cuentaIgv = "40111";
            }

            // Keys (Mes, T, Voucher) of the vouchers that have at least one row of this book.
            HashSet<(string Mes, string T, int Voucher)> vouchersWithRegistro = list.Select(l => (l.Mes, l.T, l.Voucher)).ToHashSet();
            // Takes every row of those vouchers, whatever its TL, grouped per voucher. Groups are
            // sorted ascending by latest FECHA, where a group with no date sorts first as
            // MinValue, then by Mes and then by number. Later vouchers therefore overwrite earlier
            // ones in lastByRut.
            var latestVouchers = rows
                .Where(l => vouchersWithRegistro.Contains((l.Mes, l.T, l.Voucher)))
                .GroupBy(l => (l.Mes, l.T, l.Voucher))
                .Select(g => g.ToList())
                .OrderBy(g => g.Max(l => l.Fecha) ?? DateTime.MinValue).ThenBy(g => g[0].Mes, StringComparer.Ordinal).ThenBy(g => g[0].Voucher)
                .ToList();

            Dictionary<string, FenrinoLastEntry> lastByRut = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> countByRut = new(StringComparer.OrdinalIgnoreCase);
            List<string> purchaseDetractionAccounts = new();
            List<string> purchaseServiceCodesAccrual = new();
            List<string> purchaseServiceCodesCash = new();
            foreach (var voucher in latestVouchers)
            {
                // First cannot fail here, because each group was selected for containing a row
                // with this TL.
                var chosen = voucher.First(l => l.Tl == tl);
                string sRut = chosen.Rut;
                // The entry account is the non-excluded line with the largest |Debe|+|Haber|. For
                // a purchase with 4011 at 18, 6011 at 100 and 4212 at 118, prefixes 40 and 42 are
                // excluded, so 6011 is chosen.
                string[] excluded = esVentas ? ["40", "12", "13", "10"] : ["40", "42", "43", "46", "10"];
                var line = voucher
                    .Where(l => l.Cuenta.Length > 0 && !excluded.Any(p => l.Cuenta.StartsWith(p, StringComparison.Ordinal)))
                    .OrderByDescending(l => Math.Abs(l.Debe) + Math.Abs(l.Haber))
                    .FirstOrDefault();
                // When no line remains, FirstOrDefault gives a default tuple whose Cuenta is null,
                // so the pattern fails and the voucher is not counted. countByRut counts vouchers
                // per RUT.
                if (sRut.Length > 0 && line.Cuenta is { Length: > 0 })
                {
                    lastByRut[sRut] = new FenrinoLastEntry(line.Cuenta, line.Cc, chosen.Glosa, line.Pre);
                    countByRut[sRut] = countByRut.GetValueOrDefault(sRut) + 1;
                }

                // Sólo compras: cuentas 4018*/4019* del voucher y cuentas 42* separadas por moneda.
                if (!esVentas)
                {
                    // Duplicates are kept on purpose, because MostCommon later picks the
                    // detraction account by frequency.
                    purchaseDetractionAccounts.AddRange(voucher.Where(l => l.Cuenta.StartsWith("4018", StringComparison.Ordinal) || l.Cuenta.StartsWith("4019", StringComparison.Ordinal)).Select(l => l.Cuenta));
                    // 42* lines with MONEDA "D" feed the list used for CTA12 (dollars payable);
                    // all other 42* lines feed the one used for CTA11 (soles).
                    foreach (var item in voucher.Where(l => l.Cuenta.StartsWith("42", StringComparison.Ordinal)))
                    {
                        (item.Moneda == "D" ? purchaseServiceCodesCash : purchaseServiceCodesAccrual).Add(item.Cuenta);
                    }
                }
            }

            // Highest voucher number per month among rows of any TL whose T equals the padded
            // origin exactly; month keys are ordinal.
            Dictionary<string, int> lastVoucherByMes = rows
                .Where(l => l.T == origen)
                .GroupBy(l => l.Mes)
                .ToDictionary(g => g.Key, g => g.Max(l => l.Voucher), StringComparer.Ordinal);
            Dictionary<string, string> origenes = new(StringComparer.Ordinal);
            try
            {
                await using var toCommand = connection.CreateCommand("SELECT * FROM mdh_to");
                await using var to = await toCommand.ExecuteReaderAsync(cancellationToken);
                int iTov = -1;
                int iNumero = -1;
                int iNombre = -1;
                for (int i = 0; i < to.FieldCount; i++)
                {
                    // Headers are trimmed and upper-cased before matching. Mes "03" looks for
                    // "NUMERO03", so mes must already be in upper-case form. An ORIGEN column wins
                    // over the first DES* or NOM* column.
                    string column = to.GetName(i).Trim().ToUpperInvariant();
                    if (column == "TOV")
                    {
                        iTov = i;
                    }
                    if (column == "NUMERO" + mes)
                    {
                        iNumero = i;
                    }
                    if (column == "ORIGEN")
                    {
                        iNombre = i;
                    }
                    else if (iNombre < 0 && (column.StartsWith("DES", StringComparison.Ordinal) || column.StartsWith("NOM", StringComparison.Ordinal)))
                    {
                        iNombre = i;
                    }
                }

                List<(string Tov, int Numero)> numeros = new();
                // Unless both TOV and NUMERO{mes} exist, no row is read, and origenes and numeros
                // stay empty.
                while (iTov >= 0 && iNumero >= 0 && await to.ReadAsync(cancellationToken))
                {
                    numeros.Add((Str(to, iTov), (int)Dec(to, iNumero)));
                    string tov = Str(to, iTov);
                    if (tov.Length > 0)
                    {
                        // origenes is keyed by the zero-padded TOV, and a repeated TOV keeps its
                        // last name.
                        origenes[tov.PadLeft(2, '0')] = iNombre >= 0 ? Str(to, iNombre) : string.Empty;
                    }
                }

                // Exact TOV match first; only when none matches is the padded form tried, so TOV
                // "2" matches origen "02" on the second pass.
                var matching = numeros.Where(t => t.Tov == origen).ToList();
                if (matching.Count == 0)
                {
                    matching = numeros.Where(t => t.Tov.PadLeft(2, '0') == origen).ToList();
                }
                foreach (var item in matching)
                {
                    // GetValueOrDefault gives 0 for an absent month, so a positive counter creates
                    // the entry. A voucher maximum of 57 with NUMERO03 = 60 yields 60.
                    if (item.Numero > lastVoucherByMes.GetValueOrDefault(mes))
                    {
                        lastVoucherByMes[mes] = item.Numero;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer mdh_to");
            }

            // Sorted by date so FindSellRate can stop at the first later day. Rates of zero or
            // less are skipped, and a repeated date keeps its last value.
            SortedDictionary<DateTime, decimal> rates = new();
            try
            {
                await using var tcCommand = connection.CreateCommand("SELECT FECHA, TV FROM mdh_tc");
                await using var tc = await tcCommand.ExecuteReaderAsync(cancellationToken);
                while (await tc.ReadAsync(cancellationToken))
                {
                    if (Date(tc, 0) is DateTime fecha)
                    {
                        decimal venta = Dec(tc, 1);
                        if (venta > 0)
                        {
                            rates[fecha] = venta;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer mdh_tc");
            }

            Dictionary<string, string> accounts = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using var planCommand = connection.CreateCommand("SELECT CUENTA, NOMBRE FROM mdh_plan");
                await using var plan = await planCommand.ExecuteReaderAsync(cancellationToken);
                while (await plan.ReadAsync(cancellationToken))
                {
                    string cuenta = Str(plan, 0);
                    if (cuenta.Length > 0)
                    {
                        // A repeated CUENTA keeps its last NOMBRE; rows with an empty account are
                        // skipped.
                        accounts[cuenta] = Str(plan, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer mdh_plan");
            }

            // Código y nombre de una tabla de FENRINO; si no se puede leer, la lista queda vacía.
            async Task<Dictionary<string, string>> GetNamesAsync(string sql, string table)
            {
                Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
                try
                {
                    await using var command = connection.CreateCommand(sql);
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        string code = Str(reader, 0);
                        if (code.Length > 0)
                        {
                            // A repeated code keeps the last name read. Any failure returns
                            // whatever was collected before it.
                            names[code] = Str(reader, 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SIRE: no se pudo leer {Table}", table);
                }

                return names;
            }

            Dictionary<string, string> centrosCosto = await GetNamesAsync("SELECT CODIGO, NOM FROM mdh_cc", "mdh_cc");

            // Destino fijo por cuenta (mdh_plan.TDEBE/THABER) y cuentas con destino por centro de costo
            // (sin TDEBE y CRU = 'P'). Si no se puede leer, no hay destinos.
            Dictionary<string, string> destinoPorCuenta = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> destinoPorCc = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                await using var planDestinos = connection.CreateCommand("SELECT CUENTA, TDEBE, THABER, CRU FROM mdh_plan");
                await using var plan = await planDestinos.ExecuteReaderAsync(cancellationToken);
                while (await plan.ReadAsync(cancellationToken))
                {
                    string cuenta = Str(plan, 0);
                    if (cuenta.Length == 0)
                    {
                        continue;
                    }

                    string tDebe = Str(plan, 1);
                    string tHaber = Str(plan, 2);
                    // CRU counts as "P" regardless of case.
                    bool excluida = string.Equals(Str(plan, 3), "P", StringComparison.OrdinalIgnoreCase);
                    // TDEBE "9101" with THABER "7911" gives "9101/7911", and without THABER it
                    // gives "9101". An empty TDEBE with CRU P marks a cost-center destination; the
                    // other combinations are ignored.
                    if (tDebe.Length > 0 && !excluida)
                    {
                        destinoPorCuenta[cuenta] = tHaber.Length > 0 ? $"{tDebe}/{tHaber}" : tDebe;
                    }
                    else if (tDebe.Length == 0 && excluida)
                    {
                        destinoPorCc.Add(cuenta);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SIRE: no se pudo leer el destino de las cuentas (mdh_plan.TDEBE/CRU)");
                // Cleared so a read that fails midway leaves no half-filled destinations.
                destinoPorCuenta.Clear();
                destinoPorCc.Clear();
            }

            Dictionary<string, string> presupuestos = await GetNamesAsync("SELECT CODIGO, NOMBRE FROM mdh_pre", "mdh_pre");

            // Cuentas desde mdh_var.
            string cuentaOtrosTributos = NormalizeCuenta(VarPart("VAR26", esVentas ? 20 : 0));
            // Purchases without VAR26 fall back to the most frequent 4018 or 4019 account in their
            // vouchers; sales have no such fallback.
            if (cuentaOtrosTributos.Length == 0 && !esVentas)
            {
                cuentaOtrosTributos = MostCommon(purchaseDetractionAccounts);
            }
            // Sales read VAR50 at offset 30 and purchases at offset 0; CuentaCompras below reads
            // offset 10 of the same value.
            string cuentaIcbper = NormalizeCuenta(VarPart("VAR50", esVentas ? 30 : 0));

            // Valores de mdh_var: el texto de la columna (vacío si no está).
            string VarAny(string key) => varTable.TryGetValue(key, out var value) ? value : string.Empty;
            // VAR26 y VAR50 guardan varias cuentas en tramos de 10 caracteres (posición 0, 10, 20, 30).
            string VarPart(string key, int offset) =>
                varRaw.TryGetValue(key, out var raw) && raw.Length > offset
                    ? raw.Substring(offset, Math.Min(10, raw.Length - offset)).Trim()
                    : string.Empty;
            // Local functions are declared at method scope, so the code above may call them before
            // these lines.
            static string Clean(string? value) => (value ?? string.Empty).Trim();
            // Keeps only the digits, so "60.11-1" becomes "60111" and null becomes "".
            static string NormalizeCuenta(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
            // On a tie, GroupBy's first-seen order and the stable OrderByDescending pick the value
            // met first; no non-empty values gives "".
            static string MostCommon(IEnumerable<string> values) =>
                values.Select(v => v.Trim()).Where(v => v.Length > 0)
                    .GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? string.Empty;
            // La cuenta de mdh_var; si no hay, la más usada en los vouchers; si tampoco, la fija.
            static string FirstAccountOrDefault(string configured, IEnumerable<string> used, string fallback) =>
                Clean(configured) is { Length: > 0 } account ? account
                : MostCommon(used) is { Length: > 0 } common ? common
                : fallback;
            // Una sola cuenta en la variable.
            string Single(string key) => NormalizeCuenta(VarAny(key));
            // Like Single, but without the digit filter; used for the ORIGEN3 to ORIGEN5 codes.
            string String(string key) => Clean(VarAny(key));
            // Tipo de cambio venta del día o, si ese día no tiene, del último día anterior con tipo.
            decimal? FindSellRate(DateTime day)
            {
                // Linear scan over the ascending dates, comparing only the day part. With rates on
                // day 1 (3.70) and day 5 (3.75), day 4 gives 3.70, and a day before the first rate
                // gives null.
                decimal? found = null;
                foreach (var (date, rate) in rates)
                {
                    if (date.Date > day.Date) break;
                    found = rate;
                }

                return found;
            }

            // The book that was not read gets fixed values: origin "01" or "02" and IGV "40111".
            // Receivables come only from CTA13 and CTA14, or their fixed fallbacks.
            return new FenrinoAppDefaults
            {
                FromFenrino = true,
                OrigenCompras = esVentas ? "01" : origen,
                OrigenVentas = esVentas ? origen : "02",
                CuentaIgvCompras = esVentas ? "40111" : cuentaIgv,
                CuentaIgvVentas = esVentas ? cuentaIgv : "40111",
                CuentaPorPagarSoles = FirstAccountOrDefault(VarAny("CTA11"), purchaseServiceCodesAccrual, "42121"),
                CuentaPorPagarDolares = FirstAccountOrDefault(VarAny("CTA12"), purchaseServiceCodesCash, "42122"),
                CuentaPorCobrarSoles = Clean(VarAny("CTA13")) is { Length: > 0 } cpcS ? cpcS : "12121",
                CuentaPorCobrarDolares = Clean(VarAny("CTA14")) is { Length: > 0 } cpcD ? cpcD : "12122",
                CuentaOtrosTributos = cuentaOtrosTributos,
                CuentaIcbper = cuentaIcbper,
                CuentaVentas = NormalizeCuenta(Clean(VarAny("VAR13"))),
                CuentaCompras = NormalizeCuenta(VarPart("VAR50", 10)),
                CuentaHonorario = Single("VAR24"),
                CuentaImpHonorarios = Single("VAR23"),
                CuentaImpRetencion = Single("CTA18"),
                CuentaPercepcion = Single("CTA15"),
                CuentaHonorariosPorPagarSoles = Single("CTA16"),
                CuentaHonorariosPorPagarDolares = Single("CTA17"),
                OrigenHonorarios = String("ORIGEN3"),
                OrigenPagos = String("ORIGEN4"),
                OrigenCobranzas = String("ORIGEN5"),
                CuentaPagoCajaSoles = Single("VAR95"),
                CuentaPagoCajaDolares = Single("VAR96"),
                LastByRut = lastByRut,
                CountByRut = countByRut,
                Accounts = accounts,
                CentrosCosto = centrosCosto,
                DestinoFijoPorCuenta = destinoPorCuenta,
                DestinoPorCentroCosto = destinoPorCc,
                Presupuestos = presupuestos,
                DefaultByRut = defaultByRut,
                LastVoucherByMes = lastVoucherByMes,
                Origenes = origenes,
                SellRate = FindSellRate,
            };
        }
        finally
        {
            // The connection is non-null only if the open succeeded, so an early return after a
            // failed open skips disposal.
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }
}
