using System.Text;

namespace Solvedex.Application.Sunat;

/// <summary>
/// Compara las detracciones de un mes de FENRINO con las de la consulta de SUNAT, por constancia.
/// Es pura (sin BD ni archivos): separa en la capa de servicio lo que se puede probar con datos en memoria.
/// Las de FENRINO ya vienen leídas (<see cref="FenrinoDetraccionDoc"/> con su constancia); las de SUNAT
/// son <see cref="SunatDetraccion"/>. El RUC y la razón social de la empresa se pasan aparte.
/// </summary>
public static class DetraccionComparer
{
    /// <summary>
    /// Qué tal casa lo que hay en SUNAT con lo que hay en FENRINO (clave: la constancia).
    /// <list type="bullet">
    ///   <item><description>
    ///   <b>OK</b>: el registro casa con SUNAT y no hay diferencias.
    ///   </description></item>
    ///   <item><description>
    ///   <b>Difiere</b>: el registro casa con SUNAT, pero otra cosa no coincide.
    ///   </description></item>
    ///   <item><description>
    ///   <b>FaltaEnFenrino</b>: SUNAT tiene el depósito pero FENRINO no tiene esa constancia en el mes.
    ///   </description></item>
    ///   <item><description>
    ///   <b>NoEstaEnSunat</b>: FENRINO tiene la constancia pero SUNAT no la tiene en el mes.
    ///   Una constancia puede estar registrada en otro período.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static List<FenrinoDetraccionDoc> Compare(
        SireBook book,
        IReadOnlyList<FenrinoDetraccionDoc> fenrino,
        IReadOnlyList<SunatDetraccion> sunat,
        string ruc,
        string razonSocial)
    {
        var constProv = Constant(sunat, r => r.Proveedor);
        var constAdq = Constant(sunat, r => r.Adquiriente);
        var want = book == SireBook.Compras ? Side.Compra : Side.Venta;

        // Si el RUC o la razón social no coinciden con ningún lado, no se puede decidir el lado ⇒ Desconocido.
        var lados = sunat
            .Select(r => (Fila: r, Lado: SideOf(r, ruc, razonSocial, constProv, constAdq)))
            .Where(x => x.Lado == want || x.Lado == Side.Desconocido)
            .ToList();

        // Maps a normalized constancia to the first index in lados that has it; TryAdd keeps the
        // first, so a later duplicate is reachable only through the comprobante search below.
        var porConstancia = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < lados.Count; i++)
        {
            // Digits drops non-digits and leading zeros, so "00-123" and "123" give the same key
            // "123"; a constancia with no digits gives "" and is never indexed.
            var clave = Digits(lados[i].Fila.Constancia);
            if (clave.Length > 0) porConstancia.TryAdd(clave, i);
        }

        // Each SUNAT row is matched at most once; a second FENRINO doc with the same constancia
        // falls to the comprobante search, and is skipped there if the row is already used.
        var usada = new bool[lados.Count];
        foreach (var doc in fenrino)
        {
            var idx = -1;
            var porConstanciaUnica = false;
            var claveFenrino = Digits(doc.Constancia);
            if (claveFenrino.Length > 0 && porConstancia.TryGetValue(claveFenrino, out var ix) && !usada[ix])
            {
                idx = ix;
                porConstanciaUnica = true;
            }
            else
            {
                // Sin constancia que case: buscar un registro de SUNAT sin usar, del mismo RUC y del mismo
                // comprobante.
                for (var i = 0; i < lados.Count; i++)
                {
                    // Rows without a comprobante can only match by constancia.
                    if (usada[i] || !lados[i].Fila.HasComprobante) continue;
                    var counterpart = Counterpart(book, lados[i].Fila);
                    // The RUC filter applies only when both sides have a RUC; if either is blank,
                    // the row is judged by SameDocument alone.
                    if (counterpart.Length > 0 && doc.Rut.Trim().Length > 0 &&
                        counterpart != doc.Rut.Trim()) continue;
                    if (SameDocument(doc, lados[i].Fila)) { idx = i; break; }
                }
            }

            if (idx < 0)
            {
                // A doc with no constancia and no match keeps its status and note unchanged.
                if (doc.HasConstancia)
                {
                    doc.Status = DetraccionMatchStatus.NoEstaEnSunat;
                    doc.Nota = "SUNAT no tiene esta constancia en el periodo (¿se registró en otro periodo o es otro número?).";
                }
                continue;
            }

            usada[idx] = true;
            var sun = lados[idx].Fila;
            doc.SunatConstancia = sun.Constancia;
            doc.SunatFechaPago = sun.FechaPago;
            doc.SunatMonto = sun.Monto;
            doc.SunatPeriodo = sun.PerTributario;

            var dif = new List<string>();
            // Matched by comprobante instead of by constancia, so the constancia itself is
            // reported as a difference even when the rest agrees.
            if (!porConstanciaUnica)
                dif.Add(doc.HasConstancia
                    ? $"La constancia en FENRINO ({doc.Constancia}) no es la de SUNAT ({sun.Constancia})."
                    : $"Falta la constancia en FENRINO: SUNAT tiene la {sun.Constancia}.");
            if (porConstanciaUnica && sun.HasComprobante && !SameDocument(doc, sun))
                dif.Add($"En SUNAT la constancia es del comprobante {sun.TipoComprobante} {sun.Serie}-{sun.Numero}.");
            // Dates are compared by day only; a time part never counts as a difference.
            if (doc.FechaConstancia is { } fc && sun.FechaPago is { } fp &&
                fc.Date != fp.Date)
            {
                dif.Add($"Fecha en FENRINO {fc:dd/MM/yyyy}; en SUNAT {fp:dd/MM/yyyy}.");
            }

            // A missing FENRINO date counts only when FENRINO has a constancia; otherwise the
            // missing constancia has already been reported.
            if (doc.FechaConstancia is null && sun.FechaPago is { } fpago && doc.HasConstancia)
                dif.Add($"Falta la fecha de la constancia en FENRINO ({fpago:dd/MM/yyyy}).");

            doc.Status = dif.Count == 0 ? DetraccionMatchStatus.Ok : DetraccionMatchStatus.Difiere;
            doc.Nota = string.Join(" ", dif);
        }

        // The result keeps every FENRINO doc in input order, followed by the unmatched SUNAT rows
        // in lados order.
        var resultado = fenrino.ToList();
        for (var i = 0; i < lados.Count; i++)
        {
            if (usada[i]) continue;
            var (sun, lado) = lados[i];
            var rut = book == SireBook.Compras ? sun.Proveedor : sun.Adquiriente;
            // With the side unknown, both names are shown, because it is not known which one is
            // the counterpart.
            if (lado == Side.Desconocido) rut = $"{sun.Proveedor} → {sun.Adquiriente}";
            resultado.Add(new FenrinoDetraccionDoc
            {
                TipoDoc = sun.TipoComprobante,
                Serie = sun.Serie,
                Numero = sun.Numero,
                NumeroRaw = sun.HasComprobante ? sun.Serie + "-" + sun.Numero : string.Empty,
                RazonSocial = rut,
                OnlyInSunat = true,
                // El RUC de la contraparte, si se sabe el lado.
                Rut = lado == Side.Desconocido ? string.Empty : Counterpart(book, sun),
                SunatLadoConocido = lado != Side.Desconocido,
                Status = DetraccionMatchStatus.FaltaEnFenrino,
                SunatConstancia = sun.Constancia,
                SunatFechaPago = sun.FechaPago,
                SunatMonto = sun.Monto,
                SunatPeriodo = sun.PerTributario,
                Nota = (sun.HasComprobante
                           ? $"SUNAT tiene el depósito pero FENRINO no tiene ese comprobante con esta constancia en el mes."
                           : $"SUNAT tiene el depósito sin comprobante asociado.") +
                    (lado == Side.Desconocido
                        ? " No se pudo saber si es compra o venta."
                        : string.Empty)
            });
        }

        return resultado;
    }

    // El RUC de la contraparte según el libro: el proveedor en compras, el adquiriente en ventas.
    private static string Counterpart(SireBook book, SunatDetraccion s) =>
        (book == SireBook.Compras ? s.RucProveedor : s.RucAdquiriente).Trim();

    /// <summary>
    /// An empty document type on either side counts as a match; types are compared without leading
    /// zeros, so "01" equals "1". The number must have at least one nonzero digit.
    /// </summary>
    private static bool SameDocument(FenrinoDetraccionDoc doc, SunatDetraccion s) =>
        s.HasComprobante &&
        (doc.TipoDoc.Length == 0 || s.TipoComprobante.Length == 0 ||
         string.Equals(doc.TipoDoc.TrimStart('0'), s.TipoComprobante.TrimStart('0'), StringComparison.OrdinalIgnoreCase)) &&
        SameSerie(doc.Serie, s.Serie) &&
        Digits(doc.Numero) == Digits(s.Numero) && Digits(s.Numero).Length > 0;

    private static bool SameSerie(string a, string b)
    {
        // Keeps letters and digits, in upper case without leading zeros: "f001" and "F-1" both
        // give "F1".
        static string N(string v) => new string(v.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant().TrimStart('0');
        return N(a) == N(b);
    }

    /// <summary>
    /// Returns the normalized value of the column when every row has the same non-empty one; with
    /// fewer than two rows nothing counts as constant.
    /// </summary>
    private static string? Constant(IReadOnlyList<SunatDetraccion> rows, Func<SunatDetraccion, string> campo)
    {
        // A single row would always look constant, so it cannot show which column is the company.
        if (rows.Count < 2) return null;
        var valores = rows.Select(campo).Select(NormalizeName).Distinct().ToList();
        return valores.Count == 1 && valores[0].Length > 0 ? valores[0] : null;
    }

    public static string Digits(string value) => new string(value.Where(char.IsDigit).ToArray()).TrimStart('0');

    public enum Side { Desconocido, Compra, Venta }

    /// <summary>
    /// De qué lado está una fila de SUNAT: primero por el RUC de la empresa en las columnas de RUC
    /// (adquiriente ⇒ compra, proveedor ⇒ venta), luego por el RUC o la razón social dentro de los nombres,
    /// y por último por la columna cuyo valor es el mismo en todo el archivo. Si nada decide, Desconocido.
    /// </summary>
    public static Side SideOf(SunatDetraccion row, string ruc, string razonSocial,
        string? constantProveedor, string? constantAdquiriente)
    {
        // True when the value holds the company RUC or the names contain each other; the
        // 5-character minimum keeps short names from matching everywhere.
        bool Us(string value)
        {
            if (value.Length == 0) return false;
            if (ruc.Length == 11 && value.Contains(ruc, StringComparison.Ordinal)) return true;
            var name = NormalizeName(value);
            var company = NormalizeName(razonSocial);
            return company.Length >= 5 && name.Length >= 5 &&
                (name.Contains(company, StringComparison.Ordinal) || company.Contains(name, StringComparison.Ordinal));
        }

        // Only an 11-digit RUC is looked up; if both RUC columns are the company, the next tests
        // decide.
        if (ruc.Length == 11)
        {
            var der = row.RucAdquiriente.Trim() == ruc;
            var izq = row.RucProveedor.Trim() == ruc;
            if (der && !izq) return Side.Compra;
            if (izq && !der) return Side.Venta;
        }
        var uAdq = Us(row.Adquiriente);
        var uProv = Us(row.Proveedor);
        if (uAdq && !uProv) return Side.Compra;
        if (uProv && !uAdq) return Side.Venta;

        // A column that is the same in every row is taken to be the company itself.
        if (constantAdquiriente != null && constantProveedor == null) return Side.Compra;
        if (constantProveedor != null && constantAdquiriente == null) return Side.Venta;
        return Side.Desconocido;
    }

    public static string NormalizeName(string value)
    {
        var s = new StringBuilder();
        // FormD splits accented letters into base letter and mark; the mark is not a letter or
        // digit, so it is dropped: "Perú S.A.C." gives "PERUSAC".
        var decomposed = value.Normalize(NormalizationForm.FormD);
        foreach (var c in decomposed)
        {
            if (!char.IsLetterOrDigit(c)) continue;
            s.Append(char.ToUpperInvariant(c));
        }
        return s.ToString();
    }
}
