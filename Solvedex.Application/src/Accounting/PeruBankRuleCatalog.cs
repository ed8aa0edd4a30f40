/*
 * Holds a fixed, in-memory list of bank-statement rule templates, built once during static
 * initialization and exposed only through the read-only All property; nothing here matches, stores
 * or edits rules. Each entry pairs a category label, a readable Spanish description, an uppercase
 * text fragment, an account code, a short tag, a priority number and a boolean flag. Adding a row
 * means picking a number consistent with the rest: 10 to 30 for specific fragments, 40 for
 * tax-office, payroll and service payees, and 80 or 90 for the broad "SEGURO", "COMISION" and
 * "COMIS." fallbacks.
 */
namespace Solvedex.Application.Accounting;

/// <summary>
/// Catálogo estático de reglas clásicas de bancos en Perú para sembrar.
/// Las reglas genéricas llevan una prioridad mayor que las específicas, para que
/// un "INTERPLAZA" específico se quede con su regla y no caiga en la genérica.
/// </summary>
public static class PeruBankRuleCatalog
{
    /// <summary>
    /// Category label for the commission block, the largest group. Every row using it maps to
    /// account code "639" with tag "BANC". Most of its rows carry 20: "EXTORNO COMISION" and
    /// "DEVOLUCION COMISION" carry 15, "TOKEN" and "ESTADO DE CUENTA" carry 30, and the two
    /// fallbacks "COMISION" and "COMIS." carry 90. A text like "COMISION ATM" contains both
    /// "COMISION ATM" (20) and "COMISION" (90), which is the spread the class note relies on.
    /// </summary>
    private const string Com = "Comisiones y gastos bancarios";
    /// <summary>
    /// Category label shared by two separate blocks. The first holds the three ITF rows at the top,
    /// with code "64", tag "ITF" and number 10, the lowest in the list. The second holds the later
    /// SUNAT, NPS, ESSALUD, AFP and ONP rows, which all carry 40 and mix codes "40", "403" and
    /// "407". Because the label is shared, rows of one category are not contiguous in All, so
    /// grouping by category cannot rely on list order.
    /// </summary>
    private const string Tax = "Impuestos y aportes";
    /// <summary>
    /// Category label for the interest and insurance block, where codes vary by row rather than by
    /// category. Code "77" goes to the four interest-earned or interest-paid fragments. Code "67"
    /// goes to overdraft, compensatory and late-payment interest, and also to the "SOBREGIRO"
    /// commission row, which carries 30 next to "INTERES SOBREGIRO" at 20. Code "63" goes to the
    /// two insurance rows, where generic "SEGURO" carries 80 against 20 for "DESGRAVAMEN", the same
    /// specific-versus-generic spread as in the commission block.
    /// </summary>
    private const string Fin = "Intereses y seguros";
    /// <summary>
    /// Category label for utility, rent and payroll payees. All its rows carry 40 and pass false as
    /// the last argument. Codes are "636" for the utility and phone fragments (tags "ENERG",
    /// "AGUA", "GAS", "TELEF"), "635" for "ALQUILER" and "411" for "PLANILLA" and "HABERES". The
    /// "HABERES" fragment also appears inside the commission row "COMISION PAGO HABERES", which
    /// carries the lower number 20.
    /// </summary>
    private const string Svc = "Servicios y pagos recurrentes";

    /// <summary>
    /// Entries are built positionally as category, description, fragment, account code, tag,
    /// priority number and flag, so a new row must keep that argument order. Fragments are
    /// uppercase and written without accents ("COMISION", "DEPOSITO", "CALIDDA") even where the
    /// description has them. The flag is false for every service row, for every tax row after the
    /// ITF block, for six commission rows ("SWIFT", "INTERPLAZA", "TOKEN", "CARTA FIANZA",
    /// "MEMBRESIA", "ESTADO DE CUENTA") and for the last three interest and insurance rows. Every
    /// other row passes true.
    /// </summary>
    public static IReadOnlyList<BankRuleTemplate> All { get; } =
    [
        // -----------------------------------------------------------
        // Impuestos y aportes
        // -----------------------------------------------------------
        new(Tax, "ITF (Impuesto a las Transacciones Financieras)", "ITF", "64", "ITF", 10, true),
        new(Tax, "ITF — impuesto a las transacciones", "IMPUESTO A LAS TRANSACC", "64", "ITF", 10, true),
        new(Tax, "ITF — impuesto trans. financieras", "IMP. TRANSAC", "64", "ITF", 10, true),

        // -----------------------------------------------------------
        // Comisiones y gastos bancarios
        // -----------------------------------------------------------
        new(Com, "Comisión de mantenimiento de cuenta",       "COMISION MANTENIMIENTO",        "639", "BANC", 20, true),
        new(Com, "Comisión de mantenimiento (abreviado)",     "COM MANT",                      "639", "BANC", 20, true),
        new(Com, "Mantenimiento de cuenta",                   "MANTENIMIENTO DE CUENTA",       "639", "BANC", 20, true),
        new(Com, "Cuota de mantenimiento",                    "CUOTA DE MANTENIMIENTO",        "639", "BANC", 20, true),
        new(Com, "Comisión por transferencia",                "COMISION TRANSFERENCIA",        "639", "BANC", 20, true),
        new(Com, "Comisión por transferencia (abreviado)",    "COM.TRANSF",                    "639", "BANC", 20, true),
        new(Com, "Comisión Transf. (Caja Arequipa y otras cajas)", "COMISION TRANSF",          "639", "BANC", 20, true),
        new(Com, "Comisión transferencia interbancaria (CCE)","COMISION INTERBANCARIA",        "639", "BANC", 20, true),
        new(Com, "Comisión CCE",                              "COMISION CCE",                 "639", "BANC", 20, true),
        new(Com, "Comisión por transferencia al exterior",    "COMISION TRANSF. EXTERIOR",     "639", "BANC", 20, true),
        new(Com, "Comisión SWIFT",                            "SWIFT",                         "639", "BANC", 20, false),
        new(Com, "Comisión corresponsal",                     "COMISION CORRESPONSAL",         "639", "BANC", 20, true),
        new(Com, "Comisión por cheque",                       "COMISION CHEQUE",              "639", "BANC", 20, true),
        new(Com, "Emisión de cheque de gerencia",             "CHEQUE DE GERENCIA",           "639", "BANC", 20, true),
        new(Com, "Chequera / talonario",                      "CHEQUERA",                     "639", "BANC", 20, true),
        new(Com, "Certificación de cheque",                   "CERTIFICACION DE CHEQUE",      "639", "BANC", 20, true),
        new(Com, "Comisión por depósito",                     "COMISION DEPOSITO",            "639", "BANC", 20, true),
        new(Com, "Comisión por depósito en plaza / interplaza","INTERPLAZA",                  "639", "BANC", 20, false),
        new(Com, "Comisión por retiro",                       "COMISION RETIRO",              "639", "BANC", 20, true),
        new(Com, "Comisión cajero automático",                "COMISION CAJERO",              "639", "BANC", 20, true),
        new(Com, "Comisión ATM",                              "COMISION ATM",                 "639", "BANC", 20, true),
        new(Com, "Comisión por operación",                    "COMISION OPERACION",           "639", "BANC", 20, true),
        new(Com, "Comisión por disposición de efectivo",      "COMISION DISPOSICION",         "639", "BANC", 20, true),
        new(Com, "Comisión banca por internet / banca empresa","COMISION BANCA",              "639", "BANC", 20, true),
        new(Com, "Token / llave digital",                     "TOKEN",                         "639", "BANC", 30, false),
        new(Com, "Comisión pago a proveedores (multipago)",   "COMISION PAGO PROVEEDORES",    "639", "BANC", 20, true),
        new(Com, "Comisión pago de haberes / planilla",       "COMISION PAGO HABERES",          "639", "BANC", 20, true),
        new(Com, "Comisión cobranza / recaudación",           "COMISION COBRANZA",           "639", "BANC", 20, true),
        new(Com, "Comisión recaudación",                      "COMISION RECAUDACION",         "639", "BANC", 20, true),
        new(Com, "Comisión carta fianza",                     "CARTA FIANZA",                "639", "BANC", 20, false),
        new(Com, "Comisión por POS / pasarela",               "COMISION POS",                 "639", "BANC", 20, true),
        new(Com, "Comisión Izipay / Niubiz (Visanet)",        "COMISION IZIPAY",              "639", "BANC", 20, true),
        new(Com, "Comisión Niubiz",                           "COMISION NIUBIZ",              "639", "BANC", 20, true),
        new(Com, "Comisión Visanet",                          "COMISION VISANET",             "639", "BANC", 20, true),
        new(Com, "Membresía de tarjeta",                      "MEMBRESIA",                   "639", "BANC", 20, false),
        new(Com, "Portes",                                    "PORTES",                       "639", "BANC", 20, true),
        new(Com, "Envío de estado de cuenta",                 "ESTADO DE CUENTA",            "639", "BANC", 30, false),
        new(Com, "Extorno / devolución de comisión",          "EXTORNO COMISION",            "639", "BANC", 15, true),
        new(Com, "Devolución de comisión",                    "DEVOLUCION COMISION",         "639", "BANC", 15, true),
        // Genéricas de comisión última (si no halló nada más específico → comisión del banco)
        new(Com, "Comisión (genérica)",                       "COMISION",                    "639", "BANC", 90, true),
        new(Com, "Comisión abreviada (genérica)",             "COMIS.",                      "639", "BANC", 90, true),

        // -----------------------------------------------------------
        // Intereses y seguros
        // -----------------------------------------------------------
        new(Fin, "Intereses ganados en cuenta",               "INTERESES GANADOS",            "77", "INTERES", 20, true),
        new(Fin, "Intereses pagados (cajas municipales)",     "INTERESES PAGAD",              "77", "INTERES", 20, true),
        new(Fin, "Abono de intereses",                        "ABONO INTERESES",              "77", "INTERES", 20, true),
        new(Fin, "Intereses de ahorros",                      "INTERES AHORROS",              "77", "INTERES", 20, true),
        new(Fin, "Intereses por sobregiro",                   "INTERES SOBREGIRO",            "67", "INTERES", 20, true),
        new(Fin, "Intereses compensatorios",                  "INTERESES COMPENSATORIOS",     "67", "INTERES", 20, true),
        new(Fin, "Intereses moratorios",                      "INTERESES MORATORIOS",         "67", "INTERES", 20, true),
        new(Fin, "Comisión por sobregiro",                    "SOBREGIRO",                   "67", "INTERES", 30, false),
        new(Fin, "Seguro de desgravamen",                     "DESGRAVAMEN",                  "63", "SEGURO",  20, false),
        new(Fin, "Seguro (genérico)",                         "SEGURO",                       "63", "SEGURO",  80, false),

        // -----------------------------------------------------------
        // Impuestos y aportes (continuación)
        // "SUNAT" captura referencias textuales a la institución; "PAGO NPS"
        // captura el código de pago electrónico de impuestos (PDT/NPS).
        // -----------------------------------------------------------
        new(Tax, "Pago a SUNAT (tributos)",                   "SUNAT",                       "40", "",         40, false),
        new(Tax, "Pago de tributos PDT / NPS",                "PAGO NPS",                     "40", "",         40, false),
        new(Tax, "EsSalud",                                   "ESSALUD",                      "403", "ESSALUD",  40, false),
        new(Tax, "AFP",                                       "AFP",                          "407", "AFP",      40, false),
        new(Tax, "ONP",                                       "ONP",                          "403", "ONP",      40, false),

        // -----------------------------------------------------------
        // Servicios y pagos recurrentes
        // -----------------------------------------------------------
        new(Svc, "Energía eléctrica (Luz del Sur / Enel)",   "LUZ DEL SUR",                 "636", "ENERG",    40, false),
        new(Svc, "Energía eléctrica (Enel)",                 "ENEL",                       "636", "ENERG",    40, false),
        new(Svc, "Agua (Sedapal)",                           "SEDAPAL",                     "636", "AGUA",     40, false),
        new(Svc, "Gas (Cálidda)",                            "CALIDDA",                    "636", "GAS",      40, false),
        new(Svc, "Teléfono / internet (Movistar)",           "MOVISTAR",                   "636", "TELEF",    40, false),
        new(Svc, "Teléfono / internet (Claro)",              "CLARO",                      "636", "TELEF",    40, false),
        new(Svc, "Teléfono / internet (Entel)",              "ENTEL",                      "636", "TELEF",    40, false),
        new(Svc, "Alquiler",                                 "ALQUILER",                    "635", "",         40, false),
        new(Svc, "Pago de planilla / sueldos",               "PLANILLA",                   "411", "REMUNER",  40, false),
        new(Svc, "Pago de haberes",                          "HABERES",                    "411", "REMUNER",  40, false),
    ];
}
