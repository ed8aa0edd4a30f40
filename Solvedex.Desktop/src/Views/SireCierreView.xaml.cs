using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Solvedex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Revisión del cierre SIRE dentro de Reportes: se elige el periodo y se corren los chequeos de
/// <see cref="SireCierreViewModel"/> (IGV, bancarización, detracciones, proveedores).
/// </summary>
public partial class SireCierreView : UserControl
{
    private readonly IServiceScopeFactory _scopeFactory;

    public SireCierreView(IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        _scopeFactory = scopeFactory;
        var culture = CultureInfo.GetCultureInfo("es-PE");
        MonthCombo.ItemsSource = Enumerable.Range(1, 12)
            .Select(m => new SireMonthOption(m, culture.DateTimeFormat.GetMonthName(m)))
            .ToList();
        YearCombo.ItemsSource = Enumerable.Range(DateTime.Today.Year - 5, 6).Reverse().ToList();
        // Arranca en el mes anterior, el que normalmente se cierra.
        var previous = DateTime.Today.AddMonths(-1);
        MonthCombo.SelectedIndex = previous.Month - 1;
        YearCombo.SelectedItem = previous.Year;
    }

    private async void Review_Click(object sender, RoutedEventArgs e)
    {
        if (MonthCombo.SelectedItem is not SireMonthOption month || YearCombo.SelectedItem is not int year)
            return;
        var viewModel = new SireCierreViewModel(_scopeFactory, $"{year:0000}{month.Number:00}", $"{month.Name} {year}");
        ResultPanel.DataContext = viewModel;
        await viewModel.LoadCommand.ExecuteAsync(null);
    }
}
