using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Banking;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Une el emparejamiento de una bandeja de CxC/CxP con su panel de vinculación: abre el
/// <see cref="ReconciliationPanel"/> del movimiento pedido sobre la lista, con los documentos
/// marcados ya elegidos, y muestra la vista previa del asiento cuando se pide.
/// </summary>
public sealed class DocumentLinkPanelController
{
    private readonly FrameworkElement _owner;
    private readonly DocumentMovementMatchViewModel _match;
    private readonly Border _host;
    private readonly ContentControl _content;
    private readonly DocumentDetailLayout _layout;
    private ReconciliationPanel? _panel;

    public DocumentLinkPanelController(
        FrameworkElement owner,
        DocumentMovementMatchViewModel match,
        Border host,
        ContentControl content,
        DocumentDetailLayout layout)
    {
        _owner = owner;
        _match = match;
        _host = host;
        _content = content;
        _layout = layout;
        match.OpenPanelRequested += async (_, request) => await OpenAsync(request);
        match.JournalPreviewRequested += (_, previews) =>
        {
            foreach (var preview in previews)
                new JournalPreviewWindow(preview) { Owner = Window.GetWindow(owner) }.ShowDialog();
        };
    }

    private async Task OpenAsync(MovementPanelRequest request)
    {
        // Only one panel listens to the view model at a time.
        await CloseAsync(changed: false);
        try
        {
            BankTransactionDto transaction;
            using (var scope = _match.ScopeFactory.CreateScope())
                transaction = await scope.ServiceProvider.GetRequiredService<IBankTransactionService>()
                    .GetByIdAsync(request.Movement.TransactionId);
            var linkVm = new ReconciliationLinkViewModel(_match.ScopeFactory, transaction, null,
                _match.FindBankAccount(request.Movement.BankAccountId))
            {
                PreSelectedDocuments = request.Documents,
            };
            var panel = new ReconciliationPanel(linkVm, _match.ScopeFactory);
            // Closing reloads like the movements screen does; «siguiente» reloads only if something
            // was linked.
            panel.CloseRequested += async (_, _) => await CloseAsync(changed: true);
            panel.NextRequested += async (_, linked) => await CloseAsync(linked);
            _panel = panel;
            _content.Content = panel;
            _host.Visibility = Visibility.Visible;
            await panel.InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CxC/CxP: no se pudo abrir el panel de vinculación");
            await CloseAsync(changed: false);
            AppDialog.Info(_owner, "No se pudo abrir el panel de vinculación: " + ex.Message, "Solvedex ERP");
        }
    }

    private async Task CloseAsync(bool changed)
    {
        if (_panel is null)
            return;
        _panel.Detach();
        _panel = null;
        _content.Content = null;
        _host.Visibility = Visibility.Collapsed;
        // The panel was opened from the movements list of the detail, which is shown again.
        _layout.Open();
        await _match.AfterPanelClosedAsync(changed);
    }
}
