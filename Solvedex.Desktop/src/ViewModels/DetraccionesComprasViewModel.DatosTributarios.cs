/*
 * Fills in missing detraction data on a supplier's saved tax profile, using values from a
 * purchase. It loads the profile by RUC in a new service scope and fills only what is missing. It
 * saves the merged profile and caches the result in _perfiles. Any failure is logged as a warning
 * and not rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Serilog;

namespace Solvedex.Desktop.ViewModels;

public partial class DetraccionesComprasViewModel : ObservableObject
{
    private async Task CompletarDatosTributariosAsync(string ruc, string proveedor, string codigo, decimal? porcentaje, string cuenta)
    {
        // The trimmed value is the key for the lookup, the save and the cache.
        ruc = ruc.Trim();
        if (ruc.Length == 0)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var perfiles = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();
            var actual = await perfiles.GetProfileAsync(ruc);

            // The profile counts as having detraction only if it is flagged and its code is
            // non-blank; a flagged profile with a blank code gets the new code and percent.
            var tieneDetraccion = actual != null && actual.IsDetraccionSubject && !string.IsNullOrWhiteSpace(actual.DetraccionCode);
            var completarDetraccion = codigo is { Length: > 0 } && porcentaje.HasValue
                                                                && porcentaje.Value > 0m && !tieneDetraccion;
            // A missing profile counts as having no account.
            var completarCuenta = cuenta is { Length: > 0 }
                                  && string.IsNullOrWhiteSpace(actual?.DetraccionAccountNumber);
            if (!completarDetraccion && !completarCuenta)
            {
                return;
            }

            var nombre = actual?.PartyName;
            // Fields not being filled are copied from the stored profile so the save keeps them;
            // with no profile, the agent flags default to false.
            var guardado = await perfiles.SaveProfileAsync(new SavePartyTaxProfileRequest
            {
                PartyCode = ruc,
                PartyName = nombre != null && nombre.Trim().Length > 0 ? nombre : proveedor,
                IsDetraccionSubject = completarDetraccion || (actual?.IsDetraccionSubject ?? false),
                DetraccionCode = completarDetraccion ? codigo : actual?.DetraccionCode,
                DetraccionPercent = completarDetraccion ? porcentaje : actual?.DetraccionPercent,
                DetraccionAccountNumber = completarCuenta ? cuenta : actual?.DetraccionAccountNumber,
                IsRetentionAgent = actual?.IsRetentionAgent ?? false,
                IsPerceptionAgent = actual?.IsPerceptionAgent ?? false,
                SunatState = actual?.SunatState,
                SunatCondition = actual?.SunatCondition,
                Notes = actual?.Notes
            });
            // Later lookups of this RUC see the saved data.
            _perfiles[ruc] = guardado;
        }
        catch (Exception ex)
        {
            // Errors are swallowed so the caller carries on.
            Log.Warning(ex, "Detracciones: no se pudieron completar los datos tributarios de {Ruc}", ruc);
        }
    }
}
