using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.Converters;

/// <summary>Nombre en castellano de la naturaleza de una cuenta, para filtros y grillas.</summary>
public static class AccountNatureDisplay
{
    public static string ToSpanishLabel(AccountNature nature) =>
        nature == AccountNature.Creditor ? "Acreedora" : "Deudora";
}
