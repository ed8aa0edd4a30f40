using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Solvedex.Application.Parties;
using Solvedex.Application.Sunat;
using Solvedex.Domain.Entities;
using Solvedex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Services;

public static class FenrinoCuentasSync
{
    /// <summary>
    /// Results are cached per company and ledger book for ten minutes, so repeated button presses
    /// or the automatic run do not hit FENRINO again within that window.
    /// </summary>
    private static readonly Dictionary<(System.Guid, string), (System.DateTime At, IReadOnlyDictionary<string, FenrinoCuentaPorRut> Accounts)> Cache = new();
    private static readonly HashSet<System.Guid> AutoDone = new();
    /// <summary>
    /// Gate guards both Cache and AutoDone; SyncGate is separate so a whole sync can await while
    /// holding it, which a lock cannot.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly SemaphoreSlim SyncGate = new(1, 1);

    /// <summary>
    /// With no company context the key uses Guid.Empty, so such reads share one cache slot.
    /// </summary>
    private static System.Guid CompanyId(System.IServiceProvider services) => services.GetService<ICompanyContext>()?.CompanyId ?? System.Guid.Empty;

    /// <summary>
    /// Cuenta más usada por cada proveedor o cliente (RUC) en un libro de FENRINO.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, FenrinoCuentaPorRut>> GetAsync(IServiceScopeFactory scopeFactory, string tl)
    {
        using var scope = scopeFactory.CreateScope();
        var key = (CompanyId(scope.ServiceProvider), tl);

        lock (Gate)
        {
            // The lock is released before the slow read, so two callers that miss at once may both
            // read the book; the last write wins.
            if (Cache.TryGetValue(key, out var hit) && System.DateTime.Now - hit.At < System.TimeSpan.FromMinutes(10))
                return hit.Accounts;
        }

        // Un error al leer el libro no va a ninguna parte: el botón se limita a no hacer nada.
        IReadOnlyDictionary<string, FenrinoCuentaPorRut> accounts;
        try
        {
            accounts = await scope.ServiceProvider.GetRequiredService<ISunatSireService>().GetFenrinoAccountsByRutAsync(tl);
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "FENRINO: no se pudieron leer las cuentas por RUC ({Tl})", tl);
            // A failed read returns an empty map, which SyncAsync treats as a book with no
            // parties.
            return new Dictionary<string, FenrinoCuentaPorRut>(System.StringComparer.OrdinalIgnoreCase);
        }

        // Empty results are not cached, so a book that read as empty or failed is retried on the
        // next call instead of staying empty for ten minutes.
        if (accounts.Count > 0)
            lock (Gate)
            {
                Cache[key] = (System.DateTime.Now, accounts);
            }
        return accounts;
    }

    public static void ClearCache()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }

    /// <summary>Compras, ventas y honorarios. Lo usa el botón “Traer cuentas de FENRINO”.</summary>
    public sealed record Resultado(int Guardadas, int YaTenian, int NoEnPlan, int Fallidas, IReadOnlyList<string> Errores)
    {
        public string Texto => Guardadas == 0 && Fallidas == 0 && NoEnPlan == 0
            ? $"Todos los proveedores y clientes con comprobantes en FENRINO ya tienen su cuenta ({YaTenian})."
            : $"Cuentas traídas de FENRINO: {Guardadas} guardada(s) en las fichas" +
              (YaTenian > 0 ? $"; {YaTenian} ya tenían cuenta (no se cambiaron)" : "") +
              (NoEnPlan > 0 ? $"; {NoEnPlan} con una cuenta que no está en el plan de cuentas de Solvedex" : "") +
              (Fallidas > 0 ? $"; {Fallidas} no se pudieron guardar" : "") + ".";
    }

    /// <summary>
    /// Copia las cuentas más usadas por proveedor/cliente de FENRINO a las fichas.
    /// Solo escribe donde la ficha todavía no tiene su cuenta para ese libro.
    /// </summary>
    public static async Task<Resultado> SyncAsync(
        IServiceScopeFactory scopeFactory,
        IReadOnlyList<string>? libros = null,
        System.IProgress<string>? progress = null)
    {
        // Purchases and fees both map to the payable usage below; when both list the same RUC, the
        // first book processed wins and the later one counts it as already having an account.
        libros ??= new[] { "C", "V", "H" };
        // Only one sync runs at a time, so a manual press and the automatic run cannot both save
        // the same party and usage.
        await SyncGate.WaitAsync();
        try
        {
            using var scope = scopeFactory.CreateScope();
            var profiles = scope.ServiceProvider.GetRequiredService<IPartyProfileService>();

            // Solo las cuentas que el plan de cuentas de Solvedex reconoce activas y de detalle.
            var plan = (await scope.ServiceProvider.GetRequiredService<IChartOfAccountService>().ListAsync())
                .Where(a => a.IsActive && a.PermiteMovimientos).Select(a => a.Code.Trim())
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            // Lo que cada ficha ya tiene, para usos y cuentas.
            var profilesList = await profiles.ListAccountsAsync();
            // Party codes are trimmed and compared case-insensitively, matching how the RUC from
            // FENRINO is trimmed below.
            var fichas = profilesList
                .GroupBy(a => a.PartyCode.Trim(), System.StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(a => a.Usage).ToHashSet(), System.StringComparer.OrdinalIgnoreCase);

            int guardadas = 0, yaTenian = 0, noEnPlan = 0, fallidas = 0;
            var errores = new List<string>();

            foreach (var tl in libros)
            {
                var uso = tl == "V" ? PartyAccountUsage.VentaYCuentaPorCobrar : PartyAccountUsage.CompraYCuentaPorPagar;
                var libro = tl switch { "V" => "ventas", "H" => "honorarios", _ => "compras" };

                progress?.Report($"Leyendo de FENRINO las cuentas de {libro}…");
                var porRuc = await GetAsync(scopeFactory, tl);

                progress?.Report($"Guardando las cuentas de {libro} en las fichas…");
                foreach (var item in porRuc.Values)
                {
                    var rut = item.Rut.Trim();
                    // Blank RUCs and the "*" placeholder are skipped without being counted in any
                    // total.
                    if (rut.Length == 0 || rut == "*") continue;

                    // La ficha ya tiene cuenta para este libro: no se toca.
                    if (fichas.TryGetValue(rut, out var usos) && usos.Contains(uso))
                    {
                        yaTenian++;
                        continue;
                    }
                    // El plan de cuentas de Solvedex manda: su código puede diferir del de FENRINO.
                    if (!plan.Contains(item.Cuenta))
                    {
                        noEnPlan++;
                        continue;
                    }
                    try
                    {
                        await profiles.SaveAccountAsync(new SavePartyAccountingAccountRequest
                        {
                            Id = System.Guid.Empty,
                            PartyCode = rut,
                            PartyName = item.Nombre.Length > 0 ? item.Nombre : rut,
                            AccountCode = item.Cuenta,
                            Usage = uso,
                            Currency = null,
                            CostCenter = item.CentroCosto.Length > 0 ? item.CentroCosto : null,
                            Notes = $"De FENRINO ({libro}): la más usada, en {item.Veces} de {item.Comprobantes} comprobante(s)",
                        });
                        guardadas++;
                        // The new usage is recorded locally so a later book with the same usage
                        // sees this party as already having an account.
                        if (!fichas.TryGetValue(rut, out usos)) fichas[rut] = usos = new HashSet<PartyAccountUsage>();
                        usos.Add(uso);
                    }
                    catch (System.Exception ex)
                    {
                        fallidas++;
                        // Only the first five messages are kept for display; every failure is
                        // still counted and logged.
                        if (errores.Count < 5) errores.Add($"{rut}: {ex.Message}");
                        Log.Warning(ex, "FENRINO: no se pudo guardar la cuenta {Cuenta} en la ficha de {Rut}", item.Cuenta, rut);
                    }
                }
            }

            var resultado = new Resultado(guardadas, yaTenian, noEnPlan, fallidas, errores);
            Log.Information("FENRINO: cuentas a las fichas: {Texto}", resultado.Texto);
            return resultado;
        }
        finally
        {
            SyncGate.Release();
        }
    }

    /// <summary>
    /// Una sola vez por empresa y por sesión, al abrir FENRINO: las fichas
    /// importadas a mano –sin cuenta guardada– quedan con la cuenta con la que se
    /// viene presentando. Lo que cada una ya tiene no se toca. En segundo plano.
    /// </summary>
    public static void AutoSyncOnce(IServiceScopeFactory scopeFactory)
    {
        try
        {
            System.Guid companyId;
            using (var scope = scopeFactory.CreateScope()) companyId = CompanyId(scope.ServiceProvider);
            // Without a company nothing is marked done, so a later call after a company is
            // selected still runs.
            if (companyId == System.Guid.Empty) return;
            lock (Gate)
            {
                // The company is marked done before the sync starts, so a failed run is not
                // retried until the process restarts.
                if (!AutoDone.Add(companyId)) return;
            }

            // Fire and forget: the caller is not delayed, and every exception is logged here
            // because nothing awaits the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SyncAsync(scopeFactory);
                }
                catch (System.Exception ex)
                {
                    Log.Warning(ex, "FENRINO: no se pudieron traer las cuentas a las fichas (automático)");
                }
            });
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "FENRINO: no se pudo iniciar la carga automática de cuentas");
        }
    }
}
