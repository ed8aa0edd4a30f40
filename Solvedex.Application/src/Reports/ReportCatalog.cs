namespace Solvedex.Application.Reports;

/// <summary>
/// Catálogo de reportes de la aplicación, agrupados en Financieros, Gerenciales y Administrativos.
/// </summary>
public static class ReportCatalog
{
    /// <summary>Categoría de los reportes operativos del día a día (conciliación, cola de integración, auditoría).</summary>
    public const string Administrativos = "Administrativos";

    /// <summary>Categoría de los reportes de antigüedad, proyección de caja y rankings de ventas, compras y gastos.</summary>
    public const string Gerenciales = "Gerenciales";

    /// <summary>Categoría de los reportes de bancos, estado de resultados, IGV, detracciones y SIRE.</summary>
    public const string Financieros = "Financieros";

    /// <summary>Todos los reportes disponibles, en el orden del menú.</summary>
    public static readonly IReadOnlyList<ReportDefinition> All = new[]
    {
        // ---- Financieros -------------------------------------------------
        new ReportDefinition(
            "bancos-flujo",
            "Flujo de caja bancario",
            "Ingresos y egresos de las cuentas bancarias por mes, con el flujo neto y el acumulado.",
            Financieros, "Bancos", "Solid_MoneyBillWave",
            ReportFilterFields.DateRange | ReportFilterFields.BankAccount | ReportFilterFields.Currency,
            ReportDefaultPeriod.Last12Months,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Movimientos Bancarios" },
            EmbedsScreen: false),

        new ReportDefinition(
            "bancos-saldos",
            "Saldos y actividad por cuenta",
            "Ingresos, egresos y último saldo según el extracto de cada cuenta bancaria.",
            Financieros, "Bancos", "Solid_BuildingColumns",
            ReportFilterFields.DateRange | ReportFilterFields.Currency,
            ReportDefaultPeriod.ThisMonth,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Movimientos Bancarios" },
            EmbedsScreen: false),

        new ReportDefinition(
            "fenrino-resultados",
            "Estado de resultados por mes",
            "Ventas, costo, gastos y resultado de cada mes, desde los asientos de FENRINO (por naturaleza).",
            Financieros, "Tablas", "Solid_ChartLine",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "Contabilidad", "Plan de Cuentas" },
            EmbedsScreen: false),

        new ReportDefinition(
            "sunat-registros",
            "Ventas, compras e IGV por mes",
            "Registros de ventas y compras de FENRINO: comprobantes, valor, IGV y el IGV resultante de cada mes.",
            Financieros, "Sunat Sire", "Solid_Percent",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: false),

        new ReportDefinition(
            "igv-liquidacion",
            "Liquidación del IGV del mes",
            "Borrador del PDT 621: débito y crédito fiscal, saldo a favor, percepciones y retenciones, IGV y renta a pagar, y el vencimiento.",
            Financieros, "Sunat Sire", "Solid_FileInvoiceDollar",
            ReportFilterFields.Month | ReportFilterFields.RentaRate,
            ReportDefaultPeriod.LastMonth,
            UsesFenrino: true,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: false),

        new ReportDefinition(
            "sunat-detracciones",
            "Detracciones: FENRINO y SUNAT",
            "Detracciones de compras y ventas de FENRINO frente a lo registrado en SOL: qué falta depositar, qué no cuadra y las constancias.",
            Financieros, "Sunat Sire", "Solid_ScaleBalanced",
            ReportFilterFields.None,
            ReportDefaultPeriod.ThisMonth,
            UsesFenrino: true,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: true),

        new ReportDefinition(
            "sire-cierre",
            "SIRE: revisar el cierre del mes",
            "Con las propuestas SUNAT descargadas: IGV del mes, compras por bancarizar, detracciones sin constancia y estado de los proveedores.",
            Financieros, "Sunat Sire", "Solid_CircleCheck",
            ReportFilterFields.None,
            ReportDefaultPeriod.LastMonth,
            UsesFenrino: false,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: true),

        new ReportDefinition(
            "sire-resumen-ventas",
            "SIRE ventas: resumen del año",
            "Mes por mes, la propuesta de ventas de SUNAT (RVIE) comparada con FENRINO: coincidencias, diferencias, faltantes, totales e IGV.",
            Financieros, "Sunat Sire", "Solid_CalendarDays",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: false),

        new ReportDefinition(
            "sire-resumen-compras",
            "SIRE compras: resumen del año",
            "Mes por mes, la propuesta de compras de SUNAT (RCE) comparada con FENRINO: coincidencias, diferencias, faltantes, totales e IGV.",
            Financieros, "Sunat Sire", "Solid_CalendarDays",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "SUNAT" },
            EmbedsScreen: false),

        // ---- Gerenciales -------------------------------------------------
        new ReportDefinition(
            "cxc-antiguedad",
            "Antigüedad de cuentas por cobrar",
            "Saldo pendiente de cada cliente repartido por días de vencido, a una fecha de corte.",
            Gerenciales, "Tablas", "Solid_HourglassHalf",
            ReportFilterFields.AsOfDate | ReportFilterFields.Currency,
            ReportDefaultPeriod.Today,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Cuentas por Cobrar" },
            EmbedsScreen: false),

        new ReportDefinition(
            "cxp-antiguedad",
            "Antigüedad de cuentas por pagar",
            "Saldo pendiente con cada proveedor repartido por días de vencido, a una fecha de corte.",
            Gerenciales, "Tablas", "Solid_HourglassEnd",
            ReportFilterFields.AsOfDate | ReportFilterFields.Currency,
            ReportDefaultPeriod.Today,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Cuentas por Pagar" },
            EmbedsScreen: false),

        new ReportDefinition(
            "proyeccion-caja",
            "Cobros y pagos por vencer",
            "Lo que vence por cobrar y por pagar en las próximas 12 semanas, con el saldo neto acumulado.",
            Gerenciales, "Tablas", "Solid_CalendarWeek",
            ReportFilterFields.AsOfDate | ReportFilterFields.Currency,
            ReportDefaultPeriod.Today,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Cuentas por Cobrar" },
            EmbedsScreen: false),

        new ReportDefinition(
            "fenrino-ventas-cliente",
            "Ventas por cliente",
            "Ranking de clientes según el registro de ventas de FENRINO, con su participación.",
            Gerenciales, "Tablas", "Solid_UserTie",
            ReportFilterFields.DateRange | ReportFilterFields.TopN,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "Contabilidad", "Plan de Cuentas" },
            EmbedsScreen: false),

        new ReportDefinition(
            "fenrino-compras-proveedor",
            "Compras por proveedor",
            "Ranking de proveedores según el registro de compras de FENRINO, con su participación.",
            Gerenciales, "Tablas", "Solid_Truck",
            ReportFilterFields.DateRange | ReportFilterFields.TopN,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "Contabilidad", "Plan de Cuentas" },
            EmbedsScreen: false),

        new ReportDefinition(
            "fenrino-gastos",
            "Gastos por cuenta",
            "Gastos de la clase 6 por cuenta y por rubro, desde los asientos de FENRINO.",
            Gerenciales, "Tablas", "Solid_ChartPie",
            ReportFilterFields.DateRange | ReportFilterFields.TopN,
            ReportDefaultPeriod.FiscalYear,
            UsesFenrino: true,
            RequiredNavPath: new[] { "Contabilidad", "Plan de Cuentas" },
            EmbedsScreen: false),

        // ---- Administrativos ---------------------------------------------
        new ReportDefinition(
            "bancos-conciliacion",
            "Avance de la conciliación bancaria",
            "Movimientos de cada cuenta por estado: importados, vinculados, en cola y enviados a FENRINO.",
            Administrativos, "Bancos", "Solid_ListCheck",
            ReportFilterFields.DateRange | ReportFilterFields.BankAccount,
            ReportDefaultPeriod.Last12Months,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Bancos", "Vinculaciones", "Movimientos Bancarios" },
            EmbedsScreen: false),

        new ReportDefinition(
            "cola-integracion",
            "Envíos a FENRINO",
            "Asientos de la Cola de Integración por mes y estado, con los errores pendientes.",
            Administrativos, "Bancos", "Solid_PaperPlane",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.Last12Months,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Contabilidad", "Cola de Integración" },
            EmbedsScreen: false),

        new ReportDefinition(
            "auditoria-actividad",
            "Actividad de usuarios",
            "Quién hizo qué y cuándo (bitácora de Auditoría), por día, usuario y tipo de acción.",
            Administrativos, "Sistema", "Solid_UserClock",
            ReportFilterFields.DateRange,
            ReportDefaultPeriod.ThisMonth,
            UsesFenrino: false,
            RequiredNavPath: new[] { "Configuración", "Auditoría" },
            EmbedsScreen: false)
    };
}
