namespace Solvedex.Application.Utilities.Queries;
/// <summary>
/// Name is the physical table name that FindTable matches without regard to case. FriendlyName is
/// what FriendlyTableName returns for that table.
/// </summary>
public sealed record CatalogTable(string Name, string FriendlyName, string Description);
/// <summary>
/// A relation describes a join from FromTable.FromColumn to ToTable.ToColumn. RelationsFrom filters
/// only on FromTable, so each relation is offered from its source side only. MDH_VOU has two
/// relations into MDH_TD (DOC and RTDOC), so callers must tell them apart by FromColumn or Label,
/// not by ToTable.
/// </summary>
public sealed record CatalogRelation(string FromTable, string FromColumn, string ToTable, string ToColumn, string Label);

/// <summary>
/// Describes the FENRINO database so that queries can use friendly
/// table/column names and the UI can offer guided joins. The model is
/// fixed, so no query to the database is needed to discover it.
/// </summary>
public static class FenrinoCatalog
{
    /// <summary>
    /// Tables are kept in declaration order, and FindTable returns the first case-insensitive
    /// match. MDH_VAR and MDH_AF have no DefaultColumnsByTable entry. For them, DefaultColumns
    /// returns an empty list and DescriptionColumn returns null.
    /// </summary>
    public static IReadOnlyList<CatalogTable> Tables { get; } = new[]
    {
        new CatalogTable("MDH_VOU", "Asientos contables", "Una fila por línea de asiento (voucher)."),
        new CatalogTable("MDH_PLAN", "Plan de cuentas", "Cuentas contables y sus saldos por mes."),
        new CatalogTable("MDH_PC", "Proveedores y clientes", "Maestro de proveedores, clientes y otros (TIPO 1 = proveedor, 2 = cliente)."),
        new CatalogTable("MDH_TC", "Tipo de cambio", "Tipo de cambio de compra (TC) y venta (TV) por día."),
        new CatalogTable("MDH_TD", "Tipos de documento", "Factura, boleta, nota de crédito…"),
        new CatalogTable("MDH_TO", "Orígenes", "Libros u orígenes (compras, ventas, caja…) y su último número de voucher por mes."),
        new CatalogTable("MDH_CC", "Centros de costo", "Centros de costo / unidades de negocio."),
        new CatalogTable("MDH_FE", "Flujo de efectivo", "Rubros del estado de flujo de efectivo."),
        new CatalogTable("MDH_PAGO", "Medios de pago", "Tabla de medios de pago."),
        new CatalogTable("MDH_PRE", "Presupuesto", "Partidas de presupuesto."),
        new CatalogTable("MDH_ICG", "Rubros ICG", "Rubros del estado de resultados."),
        new CatalogTable("MDH_EPG", "Rubros EPG", "Rubros del estado de ganancias y pérdidas."),
        new CatalogTable("MDH_VAR", "Configuración de la empresa", "Datos de la empresa en FENRINO (VAR30 = razón social, VAR33 = RUC…)."),
        new CatalogTable("MDH_AF", "Activos fijos", "Registro de activos fijos."),
    };

    /// <summary>
    /// Relations form a two-level chain. MDH_VOU reaches MDH_PLAN through CUENTA, and MDH_PLAN in
    /// turn reaches MDH_ICG and MDH_EPG. A guided join can therefore follow RelationsFrom again on
    /// a joined target table. Several join columns, such as MDH_CC.CODIGO, have no
    /// ColumnDescriptions entry.
    /// </summary>
    public static IReadOnlyList<CatalogRelation> Relations { get; } = new[]
    {
        new CatalogRelation("MDH_VOU", "CUENTA", "MDH_PLAN", "CUENTA", "Plan de cuentas"),
        new CatalogRelation("MDH_VOU", "RUT", "MDH_PC", "RUT", "Proveedor / cliente"),
        new CatalogRelation("MDH_VOU", "DOC", "MDH_TD", "TD", "Tipo de documento"),
        new CatalogRelation("MDH_VOU", "RTDOC", "MDH_TD", "TD", "Tipo de documento de referencia"),
        new CatalogRelation("MDH_VOU", "T", "MDH_TO", "TOV", "Origen"),
        new CatalogRelation("MDH_VOU", "CC", "MDH_CC", "CODIGO", "Centro de costo"),
        new CatalogRelation("MDH_VOU", "FE", "MDH_FE", "CUENTA", "Flujo de efectivo"),
        new CatalogRelation("MDH_VOU", "MPAGO", "MDH_PAGO", "CODIGO", "Medio de pago"),
        new CatalogRelation("MDH_VOU", "FECHA", "MDH_TC", "FECHA", "Tipo de cambio del día"),
        new CatalogRelation("MDH_VOU", "PRE", "MDH_PRE", "CODIGO", "Presupuesto"),
        new CatalogRelation("MDH_PLAN", "ICG", "MDH_ICG", "ICG", "Rubro ICG"),
        new CatalogRelation("MDH_PLAN", "EPG", "MDH_EPG", "CUENTA", "Rubro EPG"),
    };

    /// <summary>
    /// The table name is looked up without regard to case. An unknown table yields an empty list
    /// instead of null, so callers can enumerate the result directly. DescriptionColumn reads the
    /// same arrays and takes their last element.
    /// </summary>
    public static IReadOnlyList<string> DefaultColumns(string table)
        => DefaultColumnsByTable.TryGetValue(table, out var columns) ? columns : Array.Empty<string>();

    /// <summary>The column whose contents are used to label rows of this table (e.g. NOMBRE in MDH_PLAN).</summary>
    public static string? DescriptionColumn(string table)
        => DefaultColumnsByTable.TryGetValue(table, out var columns) && columns.Length > 1
            ? columns[^1]
            : null;

    /// <summary>
    /// Only MDH_USER counts as hidden, in any casing. The check does not depend on Tables, so a
    /// name missing from Tables is not hidden unless it is MDH_USER.
    /// </summary>
    public static bool IsHidden(string table)
        => string.Equals(table, "MDH_USER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a linear scan with an ordinal, case-insensitive comparison that returns null when
    /// nothing matches. For example, "mdh_plan" finds the "Plan de cuentas" entry.
    /// </summary>
    public static CatalogTable? FindTable(string name)
        => Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// When the name is not in Tables, it comes back exactly as passed, casing included. For
    /// example, "mdh_user" returns "mdh_user".
    /// </summary>
    public static string FriendlyTableName(string name)
        => FindTable(name)?.FriendlyName ?? name;

    /// <summary>
    /// This is a two-level lookup, and both levels ignore case. It returns null when either the
    /// table or the column has no entry. Only six tables carry descriptions. For example,
    /// ("mdh_vou", "debe") gives "Debe", while ("MDH_CC", "NOM") gives null.
    /// </summary>
    public static string? ColumnDescription(string table, string column)
        => ColumnDescriptions.TryGetValue(table, out var columns) &&
           columns.TryGetValue(column, out var description)
            ? description
            : null;

    /// <summary>
    /// The filter is deferred, so it is re-run each time the result is enumerated. "MDH_VOU" yields
    /// ten relations, "MDH_PLAN" yields two, and every other name yields none.
    /// </summary>
    public static IEnumerable<CatalogRelation> RelationsFrom(string table)
        => Relations.Where(r => string.Equals(r.FromTable, table, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The outer dictionary and each inner dictionary use OrdinalIgnoreCase. This is what makes
    /// ColumnDescription insensitive to case for both the table and the column. An inner dictionary
    /// built without a comparer would make column lookups case-sensitive for that table.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> ColumnDescriptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MDH_VOU"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["MTV"] = "Id único de la línea",
                ["MESV"] = "Mes (01-12)",
                ["T"] = "Origen",
                ["VOU"] = "N.º de voucher",
                ["CUENTA"] = "Cuenta contable",
                ["DEBE"] = "Debe",
                ["HABER"] = "Haber",
                ["GLOSA"] = "Glosa",
                ["TL"] = "Libro (C compras, V ventas, H honorarios)",
                ["NUMERO"] = "Serie-número del documento",
                ["SERIE"] = "Serie",
                ["FECHA"] = "Fecha del voucher",
                ["DOC"] = "Tipo de documento",
                ["FECHAD"] = "Fecha del documento",
                ["FECHAV"] = "Fecha de vencimiento",
                ["RUT"] = "RUC / código del proveedor o cliente",
                ["TC"] = "Tipo de cambio",
                ["MONEDA"] = "Moneda (S/D)",
                ["NETO"] = "Base imponible",
                ["NETO2"] = "Base 2 / exportación",
                ["IGV"] = "IGV",
                ["CC"] = "Centro de costo",
                ["PRE"] = "Presupuesto",
                ["FE"] = "Flujo de efectivo",
                ["MPAGO"] = "Medio de pago",
                ["RNUMERO"] = "Número del doc. de referencia",
                ["RTDOC"] = "Tipo del doc. de referencia",
                ["RFECHA"] = "Fecha del doc. de referencia",
                ["SNUMERO"] = "N.º de detracción",
                ["SFECHA"] = "Fecha de detracción",
                ["AUSER"] = "Usuario que registró",
                ["AFECHA"] = "Fecha de registro",
                ["AHORA"] = "Hora de registro"
            },
            ["MDH_PLAN"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["CUENTA"] = "Cuenta",
                ["NOMBRE"] = "Nombre de la cuenta",
                ["BD"] = "Nivel",
                ["TDEBE"] = "Cuenta destino debe",
                ["THABER"] = "Cuenta destino haber",
                ["ICG"] = "Rubro ICG",
                ["EPG"] = "Rubro EPG"
            },
            ["MDH_PC"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["RUT"] = "RUC / código",
                ["RS"] = "Razón social",
                ["TIPO"] = "Tipo (1 proveedor, 2 cliente)",
                ["DI"] = "Dirección",
                ["FONO"] = "Teléfono",
                ["CIUDAD"] = "Ciudad",
                ["CODIGO"] = "Código"
            },
            ["MDH_TC"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["FECHA"] = "Fecha",
                ["TC"] = "Compra",
                ["TV"] = "Venta"
            },
            ["MDH_TD"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["TD"] = "Código",
                ["DOC"] = "Descripción"
            },
            ["MDH_TO"] = new(StringComparer.OrdinalIgnoreCase)
            {
                ["TOV"] = "Código de origen",
                ["ORIGEN"] = "Descripción"
            }
        };

    /// <summary>
    /// By convention, the first column of each array is the code or key and the last column is the
    /// label. DescriptionColumn returns the last entry when an array has at least two columns. That
    /// gives NOMBRE for MDH_PLAN, NOM for MDH_CC, TV for MDH_TC and GLOSA for MDH_VOU. Reordering
    /// an array therefore changes which column labels rows, and a one-column array would make
    /// DescriptionColumn return null.
    /// </summary>
    private static readonly Dictionary<string, string[]> DefaultColumnsByTable =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MDH_VOU"] = ["MESV", "T", "VOU", "FECHA", "CUENTA", "DEBE", "HABER", "MONEDA", "DOC", "NUMERO", "RUT", "GLOSA"],
            ["MDH_PLAN"] = ["CUENTA", "NOMBRE"],
            ["MDH_PC"] = ["RUT", "RS"],
            ["MDH_TC"] = ["FECHA", "TC", "TV"],
            ["MDH_TD"] = ["TD", "DOC"],
            ["MDH_TO"] = ["TOV", "ORIGEN"],
            ["MDH_CC"] = ["CODIGO", "NOM"],
            ["MDH_FE"] = ["CUENTA", "NOMBRE"],
            ["MDH_PAGO"] = ["CODIGO", "NOMBRE"],
            ["MDH_PRE"] = ["CODIGO", "NOMBRE"],
            ["MDH_ICG"] = ["ICG", "NOMBRE"],
            ["MDH_EPG"] = ["CUENTA", "NOMBRE"],
        };
}
