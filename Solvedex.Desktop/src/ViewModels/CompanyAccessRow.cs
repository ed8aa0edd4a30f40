/*
 * Holds one company's identity alongside an access flag whose changes notify bound views, while
 * the identifier and name stay fixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace Solvedex.Desktop.ViewModels;

public partial class CompanyAccessRow : ObservableObject
{
    public Guid CompanyId { get; }
    public string RazonSocial { get; }

    /// <summary>
    /// The toolkit generates a public HasAccess property from this field that raises change
    /// notifications when set.
    /// </summary>
    [ObservableProperty] private bool hasAccess;

    public CompanyAccessRow(Guid companyId, string razonSocial, bool hasAccess)
    {
        CompanyId = companyId;
        RazonSocial = razonSocial;
        HasAccess = hasAccess;
    }
}
