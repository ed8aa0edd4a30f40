using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.Converters;

/// <summary>Nombre en español de la naturaleza de una cuenta, para filtros y grillas.</summary>
public static class AccountNatureDisplay
{
    public static string ToSpanishLabel(AccountNature nature) => nature switch
    {
        AccountNature.Debtor => "Deudora",
        AccountNature.Creditor => "Acreedora",
        _ => nature.ToString(),
    };
}
