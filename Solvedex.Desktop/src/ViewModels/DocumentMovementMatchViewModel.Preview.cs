using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Application.Reconciliation;
using Solvedex.Application.Receivables;
using Solvedex.Domain.Entities;

namespace Solvedex.Desktop.ViewModels;

public partial class DocumentMovementMatchViewModel
{
    private const string ForeignAdjustmentError =
        "Los ajustes solo se pueden usar con documentos en la misma moneda que la cuenta. " +
        "Para otra moneda usa «Ajustar T.C.» o vincula ese documento aparte.";

    /// <summary>Sugerencia que se añade al saldo cuando no cuadra y no hay ajustes.</summary>
    private const string AdjustmentHint =
        " Si la diferencia va a otra cuenta (comisión, retención, redondeo…), pulsa «Agregar ajuste».";

    private bool _adjustmentAccountsLoaded;

    public ObservableCollection<MatchAdjustmentRow> Adjustments { get; } = new();

    public IReadOnlyList<CatalogOption> AdjustmentAccountList { get; private set; } = [];

    /// <summary>
    /// Read once per instance. A read failure leaves the list empty and hides the quick buttons.
    /// </summary>
    public IReadOnlyList<MatchQuickAdjustment> QuickAdjustments { get; } = LoadQuickAdjustments();

    public bool HasAdjustments => Adjustments.Count > 0;
    public bool HasQuickAdjustments => QuickAdjustments.Count > 0;

    /// <summary>
    /// Atajos de ajuste con % (conceptos de justificación de diferencias): cada uno propone su cuenta,
    /// su descripción y un importe calculado sobre el total marcado, que queda editable.
    /// </summary>
    private static IReadOnlyList<MatchQuickAdjustment> LoadQuickAdjustments()
    {
        try
        {
            return DifferenceJustifications.Usable()
                .Select(c => new MatchQuickAdjustment(c.Name, c.Percent, c.AccountCode))
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "CxC/CxP: no se pudieron leer los ajustes con % de Apariencia");
            return [];
        }
    }

    /// <summary>Lado normal del ajuste: crédito en CxP (egreso), débito en CxC.</summary>
    private bool AdjustmentNormalIsCredit => TargetType == ReconciliationTargetType.Egreso;

    /// <summary>Efecto sobre el PENDIENTE: positivo aumenta, negativo descuenta.</summary>
    private decimal SignedAdjustment(MatchAdjustmentRow row) =>
        row.IsCredit == AdjustmentNormalIsCredit ? row.Amount : -row.Amount;

    /// <summary>Aumento neto de los ajustes. Positivo CUBRE el pago y cuenta como su complemento.</summary>
    private decimal AdjustmentsNet() => Math.Round(Adjustments.Sum(SignedAdjustment), 2);

    private string? AdjustmentProblem() =>
        Adjustments.Any(a => string.IsNullOrWhiteSpace(a.AccountCode) || a.Amount <= 0m)
            ? "Cada ajuste necesita su cuenta contable y un monto mayor a cero."
            : null;

    /// <summary>El origen (banco) es de la moneda del movimiento: sirve tal cual.</summary>
    private List<DeductionRequestDto> AdjustmentRequests() =>
        Adjustments.Select(a => new DeductionRequestDto
        {
            AccountCode = a.AccountCode.Trim(),
            Description = string.IsNullOrWhiteSpace(a.Description) ? null : a.Description.Trim(),
            Amount = Math.Round(a.Amount, 2),
            IsCredit = a.IsCredit,
        }).ToList();

    /// <summary>Lo que FALTA (+) o SOBRA (−) de los marcados, descontando los ajustes ya agregados.</summary>
    private decimal AdjustmentGap()
    {
        var cubiertoPorMovimientos = MovementsToUse().Sum(u => u.Remaining);
        // Example: marked 1,000, movement 950, no adjustments gives +50 still missing.
        return Math.Round(MarkedTotal - (cubiertoPorMovimientos + AdjustmentsNet()), 2);
    }

    /// <summary>Condiciones comunes a los dos botones de ajuste (manual y rápido).</summary>
    private bool CanAddAdjustment()
    {
        ErrorMessage = string.Empty;
        if (SelectedMovement is not { } movement)
        {
            ErrorMessage = "Elige primero el movimiento del banco.";
            return false;
        }

        if (MarkedDocuments.Count == 0)
        {
            ErrorMessage = $"Primero marca el documento que {DocumentsWord}: el ajuste es la diferencia entre el banco y ese documento.";
            return false;
        }

        if (MarkedDocuments.Any(d => DocumentCurrency.Differs(d.CurrencyCode, movement.BankCurrency)))
        {
            ErrorMessage = ForeignAdjustmentError;
            return false;
        }

        return true;
    }

    private MatchAdjustmentRow NewAdjustmentRow()
    {
        // Each row keeps RefreshBalance as its callback, so editing the amount or side updates the
        // balance.
        var row = new MatchAdjustmentRow(RefreshBalance);
        _ = EnsureAdjustmentAccountsAsync();
        return row;
    }

    /// <summary>
    /// Botón “Agregar ajuste”: pre-llena con la diferencia pendiente y el lado
    /// normal (CxC cobro = débito, CxP pago = crédito).
    /// </summary>
    [RelayCommand]
    private void AddAdjustment()
    {
        if (!CanAddAdjustment())
        {
            return;
        }

        var row = NewAdjustmentRow();
        var gap = AdjustmentGap();
        row.IsCredit = AdjustmentNormalIsCredit;
        if (gap > 0m)
        {
            // Falta cubrir el pago: el ajuste va a su lado normal.
            row.Amount = gap;
        }
        else if (gap < 0m)
        {
            // El banco paga/cobra de más: el ajuste va al lado contrario.
            row.IsCredit = !AdjustmentNormalIsCredit;
            // The overpaid part becomes a positive amount on the opposite side.
            row.Amount = -gap;
            row.Description = IsReceivable ? "Excedente cobrado al cliente" : "Excedente pagado al proveedor";
        }

        Adjustments.Add(row);
    }

    /// <summary>Atajo con %: el importe es ese porcentaje del total marcado.</summary>
    [RelayCommand]
    private void AddQuickAdjustment(MatchQuickAdjustment? option)
    {
        if (option is null || !CanAddAdjustment())
        {
            return;
        }

        var row = NewAdjustmentRow();
        row.AccountCode = option.AccountCode;
        row.Description = option.Label;
        // The percentage is of the marked total, rounded half away from zero. Example: 3 % of
        // 1,234.50 = 37.04 (37.035 rounded).
        row.Amount = Math.Round(MarkedTotal * option.Percent / 100m, 2, MidpointRounding.AwayFromZero);
        // Lado normal; si los marcados ya quedan cubiertos de más, el lado contrario.
        row.IsCredit = AdjustmentGap() < 0m ? !AdjustmentNormalIsCredit : AdjustmentNormalIsCredit;
        Adjustments.Add(row);
    }

    [RelayCommand]
    private void RemoveAdjustment(MatchAdjustmentRow? row)
    {
        if (row is not null)
        {
            Adjustments.Remove(row);
        }
    }

    /// <summary>El total del pago pudo cambiar con una fila de ajuste: se recalcula el saldo.</summary>
    private void OnAdjustmentsChanged()
    {
        OnPropertyChanged(nameof(HasAdjustments));
        RefreshBalance();
    }

    /// <summary>
    /// Carga el plan de cuentas activo para los ajustes (solo a demanda y una sola vez).
    /// </summary>
    private async Task EnsureAdjustmentAccountsAsync()
    {
        if (_adjustmentAccountsLoaded)
        {
            return;
        }

        // Set before the await, so quick repeated clicks start only one load. It is reset on
        // failure.
        _adjustmentAccountsLoaded = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var chartService = scope.ServiceProvider.GetRequiredService<IChartOfAccountService>();
            var accounts = await Task.Run(() => chartService.ListActiveCodeNamesAsync());
            AdjustmentAccountList = accounts.Select(a => new CatalogOption(a.Code, a.Name)).ToList();
            OnPropertyChanged(nameof(AdjustmentAccountList));
        }
        catch (Exception ex)
        {
            _adjustmentAccountsLoaded = false; // deja reintentar
            Serilog.Log.Warning(ex, "CxC/CxP: no se pudo leer el Plan de Cuentas para los ajustes");
        }
    }
}
