#nullable enable

using System;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Una base de datos visible en la pantalla de bases de datos, con el resultado de su comprobación.
/// </summary>
/// <param name="State">veredicto de la comprobación.</param>
/// <param name="StateText">texto breve que acompaña al nombre.</param>
/// <param name="CompanyId">compañía asociada a esta base, o vacío si no la hay.</param>
/// <param name="CanRelocate">indica si la base se puede reubicar.</param>
public sealed record CompanyDatabaseRow(string Name, string Ruc, string Location, string Detail, bool IsActive, CompanyCheckState State, string StateText, Guid CompanyId = default, bool CanRelocate = false)
{
    /// <summary><c>true</c> si la comprobación terminó en <see cref="CompanyCheckState.Ok"/>.</summary>
    public bool IsOk => State == CompanyCheckState.Ok;

    /// <summary><c>true</c> si la comprobación terminó en <see cref="CompanyCheckState.Warning"/>.</summary>
    public bool IsWarning => State == CompanyCheckState.Warning;

    /// <summary><c>true</c> si la comprobación terminó en <see cref="CompanyCheckState.Missing"/>.</summary>
    public bool IsMissing => State == CompanyCheckState.Missing;

    /// <summary>Encabezado: el nombre y, si lo hay, el RUC.</summary>
    public string Title => Ruc.Length > 0 ? $"{Name} · {Ruc}" : Name;
}
