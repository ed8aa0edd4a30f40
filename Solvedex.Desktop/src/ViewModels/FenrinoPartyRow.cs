using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Parties;
using Solvedex.Desktop.Services;

namespace Solvedex.Desktop.ViewModels;

/// <summary>Fila del resumen de FENRINO: datos del tercero, consulta a SUNAT y vínculos contables.</summary>
public sealed partial class FenrinoPartyRow : ObservableObject
{
    internal DataRow Source { get; init; } = null!;

    public string TipoCode { get; init; } = string.Empty;
    public string TipoText { get; init; } = string.Empty;
    public string Rut { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    public string DocType { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;

    [ObservableProperty] private int accountCount;
    [ObservableProperty] private string accountsText = string.Empty;
    [ObservableProperty] private bool isChecked;
    /// <summary>
    /// Every property derived from the lookup is listed here; a new derived property must be added
    /// or the view keeps its old value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(HasLookup), nameof(LookupOk), nameof(LookupError),
        nameof(SunatText), nameof(SunatWarning),
        nameof(NameDiffers), nameof(AddressDiffers), nameof(HasDifferences), nameof(NoDifferences),
        nameof(ChangesText), nameof(LookupName), nameof(LookupAddress), nameof(HasPendingChanges))]
    private PartyLookupResult? lookup;

    /// <summary>Si la fila se actualizará en Fenrino con los datos de SUNAT.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingChanges), nameof(ChangesText))]
    private bool updateName;
    /// <summary>
    /// Ticking an update flag changes nothing by itself; only flags whose matching difference
    /// exists count as pending.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingChanges), nameof(ChangesText))]
    private bool updateAddress;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TaxText), nameof(ConditionText), nameof(ConditionWarning))]
    private PartyTaxProfileDto? taxProfile;
    [ObservableProperty] private int ledgerAccountCount;
    [ObservableProperty] private string ledgerAccountsText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConditionText), nameof(ConditionWarning))]
    private SscoEntry? ssco;

    public bool HasLookup => Lookup is not null;
    /// <summary>Si la consulta a SUNAT fue exitosa.</summary>
    public bool LookupOk => Lookup?.Succeeded == true;
    /// <summary>Motivo por el que no se pudo consultar (null si fue exitosa).</summary>
    public string? LookupError => Lookup is { Succeeded: false } l ? (l.ErrorMessage ?? "No se pudo consultar.") : null;
    public string LookupName => Lookup?.Name ?? string.Empty;
    public string LookupAddress => Lookup?.Address ?? string.Empty;

    /// <summary>Datos de SUNAT, en una línea.</summary>
    public string SunatText
    {
        get
        {
            // Null means not yet looked up, so every SUNAT column stays empty rather than showing
            // an error.
            if (Lookup is null) return string.Empty;
            if (!Lookup.Succeeded)
                return Lookup.NotEligible ? "No aplica" : "Error";
            var parts = new[] { Lookup.Estado, Lookup.Condicion }
                .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            // With neither state nor condition present, the lookup source is shown so the cell is
            // never blank after a successful lookup.
            return parts.Count > 0 ? string.Join(" · ", parts) : Lookup.Source;
        }
    }

    /// <summary>Estado operativo observado en SUNAT, distinto de un problema al consultar.</summary>
    public bool SunatWarning
    {
        get
        {
            if (Lookup is null)
                return false;
            // A failed lookup is a warning only when the party was eligible; not-eligible parties
            // are expected to fail and show "No aplica" instead.
            if (!Lookup.Succeeded)
                return !Lookup.NotEligible;

            var estado = Lookup.Estado?.Trim().ToUpperInvariant();
            var condicion = Lookup.Condicion?.Trim().ToUpperInvariant();
            // Any state other than ACTIVO or condition other than HABIDO warns, compared trimmed
            // and upper-cased; a missing value never warns on its own.
            return (estado is not null && estado != "ACTIVO")
                || (condicion is not null && condicion != "HABIDO");
        }
    }

    /// <summary>Si SUNAT trae una razón social distinta a la de Fenrino.</summary>
    public bool NameDiffers => LookupOk
        && !string.IsNullOrWhiteSpace(Lookup!.Name) && !SameText(Lookup.Name!, RazonSocial);

    /// <summary>Si la dirección de SUNAT (completa o de la calle) difiere de la de Fenrino.</summary>
    public bool AddressDiffers => LookupOk
        && !string.IsNullOrWhiteSpace(Lookup!.Address)
        && !SameText(Lookup.Address!, Address)
        && (string.IsNullOrEmpty(Lookup.Street) || !SameText(Lookup.Street!, Address));

    public bool HasDifferences => NameDiffers || AddressDiffers;
    /// <summary>
    /// False while there is no successful lookup, so an unlooked-up row is not shown as matching.
    /// </summary>
    public bool NoDifferences => LookupOk && !HasDifferences;

    /// <summary>Si la fila está marcada para actualizar algún dato distinto.</summary>
    public bool HasPendingChanges => (UpdateName && NameDiffers) || (UpdateAddress && AddressDiffers);

    /// <summary>Resumen de los datos marcados para actualizar respecto de SUNAT.</summary>
    public string ChangesText
    {
        get
        {
            var parts = new List<string>();
            if (UpdateName && NameDiffers) parts.Add("Razón social");
            if (UpdateAddress && AddressDiffers) parts.Add("Dirección");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Compara textos ignorando mayúsculas y espacios repetidos. La dirección de SUNAT va
    /// completa en una línea (calle, distrito), así que un prefijo de la registrada se acepta como
    /// igual: no hay nada que actualizar.</summary>
    private static bool SameText(string sunat, string fenrino)
    {
        var a = Normalize(sunat);
        var b = Normalize(fenrino);
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A registered value of at least 20 characters that is a strict prefix of the registry
        // value counts as equal, since the registry adds the district; shorter values must match
        // exactly, so a 5-character street never hides a real change.
        return b.Length >= 20 && a.Length > b.Length && a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string text)
        => string.Join(" ", (text ?? string.Empty).Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));

    /// <summary>"Det. 12% · Retención 3%" en compras / "Agente retención IGV", si los tiene.</summary>
    public string TaxText => TaxProfile is null ? string.Empty
        : string.Join(" · ", new[] { TaxProfile.DetraccionText, TaxProfile.AgentsText }.Where(s => s.Length > 0));

    /// <summary>Situación tributaria SUNAT y, si corresponde, la falta de capacidad operativa en SSCO.</summary>
    public string ConditionText => string.Join(" · ", new[]
    {
        TaxProfile?.SunatText ?? string.Empty,
        Ssco is null ? string.Empty : "SIN CAPACIDAD OPERATIVA"
    }.Where(s => s.Length > 0));

    /// <summary>
    /// A listed SSCO entry alone is enough to warn, whatever the tax profile says.
    /// </summary>
    public bool ConditionWarning => TaxProfile?.SunatWarning == true || Ssco is not null;

    internal string AccountNumbersText { get; set; } = string.Empty;
}
