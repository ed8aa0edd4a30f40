using System.Data.Common;
using System.Globalization;
using Solvedex.Application.Abstractions;

namespace Solvedex.Persistence.Sunat;

public partial class SunatSireService : ISunatSireService
{
    private sealed partial record LoadedCredentials;

    // ================================================================================= //
    //  SUNAT / SIRE – tickets
    // ================================================================================= //

    private sealed record TicketFile(string Name, string TypeCode);

    private sealed record TicketInfo(string CodProceso, IReadOnlyList<TicketFile> Files);

    /// <summary>El ticket ya no existe (SUNAT no reconoce el codProceso).</summary>
    private sealed class TicketNotFoundException : Exception { }

    /// <summary>Error del proceso SUNAT / SIRE con un mensaje para el usuario.</summary>
    private sealed class SunatException : Exception
    {
        public SunatException(string message) : base(message) { }
    }

    // ================================================================================= //
    //  Lectura del libro de FENRINO (mdh_vou)
    // ================================================================================= //

    private sealed class VouLine
    {
        public string Mesv = string.Empty, T = string.Empty, Vou = string.Empty, Cuenta = string.Empty, Moneda = string.Empty,
                         Doc = string.Empty, Numero = string.Empty, Rut = string.Empty, Tl = string.Empty, Serie = string.Empty,
                         RefTipo = string.Empty, RefNumero = string.Empty, Glosa = string.Empty, Cc = string.Empty, Pre = string.Empty;
        public decimal Debe, Haber, Igv, NetoSum, Tc;
        public DateTime? FechaDoc, FechaVen, RefFecha;
        public decimal[] Netos = [];

        /// <summary>Los dos primeros dígitos de la cuenta (12, 42, …).</summary>
        public string CuentaPrefix => Cuenta.Length >= 2 ? Cuenta[..2] : Cuenta;
    }

    /// <summary>Columnas de mdh_vou resueltas una sola vez (ordinal por nombre de columna y posiciones de las columnas NETO).</summary>
    private sealed class VouOrdinals
    {
        private readonly int _mesv, _t, _vou, _cuenta, _debe, _haber, _moneda, _doc, _numero, _rut, _fechad, _tl, _igv;
        private readonly int _serie, _tc, _fechav, _rtdoc, _rnumero, _rfecha, _glosa, _cc, _pre;
        private readonly int[] _netos;      // posición de los NETO numerados, en orden
        private readonly int[] _allNetos;

        /// <summary>
        /// The ordinals are resolved once per reader and reused for every row, so Read must receive
        /// a reader with the same column layout.
        /// </summary>
        public VouOrdinals(DbDataReader reader)
        {
            // Column names are matched case-insensitively. If two columns differ only in case,
            // TryAdd keeps the first ordinal and ignores the later one.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                map.TryAdd(reader.GetName(i), i);
            // An absent column resolves to -1 instead of throwing, so only the columns checked
            // below are mandatory.
            static int Get(string name, Dictionary<string, int> m) => m.TryGetValue(name, out var v) ? v : -1;

            _mesv = Get("MESV", map); _t = Get("T", map); _vou = Get("VOU", map);
            _cuenta = Get("CUENTA", map); _debe = Get("DEBE", map); _haber = Get("HABER", map); _moneda = Get("MONEDA", map);
            _doc = Get("DOC", map); _numero = Get("NUMERO", map); _rut = Get("RUT", map); _fechad = Get("FECHAD", map);
            _tl = Get("TL", map); _igv = Get("IGV", map);
            _serie = Get("SERIE", map); _tc = Get("TC", map); _fechav = Get("FECHAV", map);
            _rtdoc = Get("RTDOC", map); _rnumero = Get("RNUMERO", map); _rfecha = Get("RFECHA", map);
            _cc = Get("CC", map); _pre = Get("PRE", map);
            _glosa = Get("GLOSA", map);
            // This takes every column whose name starts with NETO, including ones NetoOrder
            // rejects (such as NETO1 or NETOX). NetoSum can therefore exceed the sum of Netos.
            _allNetos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).ToArray();
            // Netos is ordered by the numeric suffix, not by position in the table. NETO, NETO2
            // and NETO10 give orders 1, 2 and 10 and become indexes 0, 1 and 2, so gaps in the
            // numbering are closed up.
            _netos = map.Where(kv => kv.Key.StartsWith("NETO", StringComparison.OrdinalIgnoreCase))
                .Select(kv => (Order: NetoOrder(kv.Key), Pos: kv.Value))
                .Where(x => x.Order > 0).OrderBy(x => x.Order).Select(x => x.Pos).ToArray();

            // Only TL, DOC and NUMERO are required. Every other column may be missing from the
            // table.
            if (_tl < 0 || _numero < 0 || _doc < 0)
                throw new InvalidOperationException("La tabla mdh_vou de FENRINO no tiene las columnas TL, DOC y NUMERO.");
        }

        /// <summary>
        /// Moneda and Tl are upper-cased so that later comparisons do not depend on how the
        /// database stored their case.
        /// </summary>
        public VouLine Read(DbDataReader r) => new()
        {
            Mesv = Str(r, _mesv), T = Str(r, _t), Vou = Str(r, _vou), Cuenta = Str(r, _cuenta),
            Debe = Dec(r, _debe), Haber = Dec(r, _haber), Moneda = Str(r, _moneda).ToUpperInvariant(),
            Doc = Str(r, _doc), Numero = Str(r, _numero), Rut = Str(r, _rut), FechaDoc = Date(r, _fechad),
            Tl = Str(r, _tl).ToUpperInvariant(), Igv = Dec(r, _igv), NetoSum = _allNetos.Sum(i => Dec(r, i)),
            Netos = _netos.Select(i => Dec(r, i)).ToArray(),
            Serie = Str(r, _serie), Tc = Dec(r, _tc), FechaVen = Date(r, _fechav),
            RefTipo = Str(r, _rtdoc), RefNumero = Str(r, _rnumero),
            // Si RFECHA viene vacía o con una fecha centinela (año 1970 o anterior) se deja en blanco.
            RefFecha = Date(r, _rfecha) is { } rd && rd.Year > 1970 ? rd : null,
            Glosa = Str(r, _glosa), Cc = Str(r, _cc), Pre = Str(r, _pre)
        };

        /// <summary>
        /// Orden de una columna NETO: «NETO» sin sufijo es la 1; NETO2, NETO3… devuelven su número;
        /// cualquier otro sufijo devuelve 0 y la columna se omite.
        /// </summary>
        private static int NetoOrder(string name)
        {
            var suffix = name.Length > 4 ? name[4..] : string.Empty;
            if (suffix.Length == 0) return 1;
            // NumberStyles.None rejects signs and spaces. The n >= 2 check drops NETO1, because
            // the bare NETO is already order 1. NETO02 parses as 2 and ties with NETO2, and both
            // columns are kept.
            return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 2 ? n : 0;
        }
    }
}
