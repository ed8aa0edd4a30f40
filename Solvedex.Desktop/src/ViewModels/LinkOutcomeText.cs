using System;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Texto canónico para el resultado de un vínculo. Manual/comprobantes y extracto de cuenta comprometen y cuadran con la
/// MISMA matemática del casillero (dif = Σvinculado − saldo): la banda y los avisos deben ser uno solo en las tres
/// pantallas.
///
/// El nivel de exactitud es 0,005. Los textos ya están
/// conjugados: cobro → "cobrados/cobro", pago → "pagados/pago".
/// </summary>
public static class LinkOutcomeText
{
    private static string Paid(bool receivable) => receivable ? "cobrados" : "pagados";
    private static string Kind(bool receivable) => receivable ? "cobro" : "pago";

    /// <summary>Banda de color + mensaje. <paramref name="difference"/> = Σ movimientos − Σ documentos.</summary>
    public static string Banner(decimal difference, string currency, string? lastDocument, bool receivable, int movements = 1)
    {
        // Differences under half a cent count as settled, so rounding residue from N2 amounts
        // never produces a "Parcial" message; Confirmation uses the same 0.005 threshold so banner
        // and prompt always agree.
        if (Math.Abs(difference) < 0.005m)
        {
            // With several movements the wording is plural and the surplus is attributed to the
            // last movement only.
            return movements > 1
                ? "Cuadra exacto: los movimientos y los documentos quedan cancelados por completo."
                : "Cuadra exacto: el movimiento y los documentos quedan cancelados por completo.";
        }

        // A positive difference means the movements exceed the documents: documents are fully
        // settled and the surplus stays on the (last) movement, e.g. 1 000,00 vs 950,00 gives
        // 50,00 left to link.
        if (difference > 0)
        {
            return movements > 1
                ? $"Los movimientos traen {currency} {difference:N2} más: los documentos quedan {Paid(receivable)} completos y al último movimiento le quedan {currency} {difference:N2} por vincular (quedará «Parcial»)."
                : $"El movimiento trae {currency} {difference:N2} más: los documentos quedan {Paid(receivable)} completos y al movimiento le quedan {currency} {difference:N2} por vincular (quedará «Parcial»).";
        }

        // Only a negative difference reaches here, so -difference is the positive amount still
        // pending, e.g. -30,00 shows as 30,00 owed on the last document.
        string applyTo = string.IsNullOrWhiteSpace(lastDocument) ? "el último documento marcado" : lastDocument.Trim();
        return $"Los documentos suman {currency} {-difference:N2} más: {(movements > 1 ? "los movimientos quedan vinculados" : "el movimiento queda vinculado")} por completo y {applyTo} queda con {currency} {-difference:N2} pendiente de {Kind(receivable)}.";
    }

    /// <summary>
    /// Pregunta + aviso para guardar sin cerrar la diferencia (el alta crea la parcialidad del último documento y
    /// deja el movimiento «Parcial», o el documento Parcial). Devuelve null si no hay nada que advertir. Las tres
    /// pantallas arman su mensaje desde ESTE texto: el aviso de la diferencia es literalmente el mismo.
    /// </summary>
    public static string? Confirmation(decimal difference, string currency, string? lastDocument, bool receivable, int movements = 1, bool canAdjust = true)
    {
        // Returns null for a settled link so callers can skip the prompt entirely instead of
        // asking an empty question.
        if (Math.Abs(difference) < 0.005m)
        {
            return null;
        }

        string nl = Environment.NewLine;

        if (difference > 0)
        {
            bool many = movements > 1;
            return $"{(many ? "Los movimientos traen" : "El movimiento trae")} {currency} {difference:N2} MÁS que los documentos marcados.{nl}{nl}" +
                   $"• Los documentos quedan {Paid(receivable)} por completo.{nl}" +
                   $"• {(many ? "El último movimiento" : "El movimiento")} queda «PARCIAL»: le faltan {currency} {difference:N2} por vincular.{nl}{nl}" +
                   (canAdjust
                       ? "Si esa diferencia va a otra cuenta (anticipo, otros ingresos, redondeo…), responde No y pulsa «Agregar ajuste»: el movimiento quedará vinculado completo." + nl + nl
                       : string.Empty) +
                   "Si la dejas pendiente, después podrás vincularle otro documento, un ajuste o un gasto desde Movimientos Bancarios." + nl + nl + "¿Vincular así?";
        }

        // A blank or whitespace document name falls back to a generic phrase; a given name is
        // trimmed before it is shown.
        string last = string.IsNullOrWhiteSpace(lastDocument) ? "El último documento marcado" : lastDocument.Trim();
        return $"Los documentos marcados suman {currency} {-difference:N2} MÁS que {(movements > 1 ? "los movimientos" : "el movimiento")}.{nl}{nl}" +
               $"• {(movements > 1 ? "Los movimientos quedan vinculados" : "El movimiento queda vinculado")} por completo.{nl}" +
               $"• {last} queda con {currency} {-difference:N2} PENDIENTE de {Kind(receivable)} (pago parcial).{nl}{nl}" +
               (canAdjust
                   ? "Si la diferencia es comisión, retención, redondeo u otra cuenta, responde No y pulsa «Agregar ajuste»." + nl + nl
                   : string.Empty) +
               "¿Vincular así?";
    }
}
