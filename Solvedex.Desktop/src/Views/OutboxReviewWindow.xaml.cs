/*
 * A modal WPF window that reviews one outbox operation against FENRINO and lets the operator
 * settle it in one of three ways: mark it as already recorded under a chosen voucher, send it
 * after confirming it is absent, or assign a suggested chart account to its bank account. Each
 * service call runs in Task.Run inside its own DI scope, while SetBusy disables the window on the
 * UI thread. The loaded review info decides which panels and buttons appear. Changed and
 * ResultMessage tell the caller whether to redraw the queue and what to show the operator.
 */
using System.Windows;
using Solvedex.Application.Abstractions;
using Solvedex.Application.Accounting;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Solvedex.Desktop.Views;

public partial class OutboxReviewWindow : Window
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Guid _outboxId;

    /// <summary>
    /// Null until a load succeeds. A failed load leaves any earlier value in place. Error paths
    /// restore its Message, and the account action refuses to run without it.
    /// </summary>
    private OutboxReviewInfo? _info;
    /// <summary>
    /// Becomes true once an action has altered, or may have altered, stored data. CloseButton_Click
    /// turns it into a true DialogResult, so the caller refreshes even when the dialog ends without
    /// a successful action.
    /// </summary>
    private bool _changed;

    public OutboxReviewWindow(IServiceScopeFactory scopeFactory, Guid outboxId)
    {
        InitializeComponent();
        _scopeFactory = scopeFactory;
        _outboxId = outboxId;
        // Loading starts only once the window is shown. LoadAsync catches its own exceptions, so
        // this async lambda does not let them escape.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>True si se cambió algo que justifica redibujar la bandeja.</summary>
    public bool Changed => _changed;

    /// <summary>Mensaje final para el operador.</summary>
    public string? ResultMessage { get; private set; }

    private async Task LoadAsync()
    {
        SetBusy(true, "Revisando en FENRINO…");
        try
        {
            // Task.Run keeps the service call off the UI thread. The scope is created and disposed
            // inside the task, so each call gets fresh scoped services. CancellationToken.None
            // means the lookup cannot be cancelled from here.
            _info = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                             .GetReviewAsync(_outboxId, CancellationToken.None);
            });

            Show(_info);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Revisar operación {OutboxId}", _outboxId);
            MessageText.Text = "No se pudo revisar esta operación.";
        }
        finally
        {
            // The window is re-enabled whether the load succeeded or failed.
            SetBusy(false);
        }
    }

    private void Show(OutboxReviewInfo info)
    {
        // The bank account name is prefixed only when present. For example, "Caja" and "Pago 100"
        // become "Caja · Pago 100".
        MovementText.Text = string.IsNullOrEmpty(info.BankAccountName)
            ? info.MovementText
            : info.BankAccountName + " · " + info.MovementText;

        MessageText.Text = info.Message;
        ErrorText.Visibility = Visibility.Collapsed;

        // Only these three kinds involve possible duplicates in FENRINO. AccountNotAssigned shows
        // the account panel instead.
        DuplicatesPanel.Visibility = info.Kind is OutboxReviewKind.AlreadyInFenrino or OutboxReviewKind.FoundMatching or OutboxReviewKind.NotFound
            ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = info.Kind == OutboxReviewKind.AccountNotAssigned
            ? Visibility.Visible : Visibility.Collapsed;

        LinesGrid.ItemsSource = info.FenrinoLines;
        MovementsGrid.ItemsSource = info.SameMovements;
        SuggestionsGrid.ItemsSource = info.AccountSuggestions;

        // Marking as already in FENRINO needs a line to take the voucher from, so the button stays
        // hidden when there are no lines.
        AlreadyButton.Visibility = info.Kind is OutboxReviewKind.FoundMatching or OutboxReviewKind.NotFound
                                   && info.FenrinoLines.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Sending is offered only when the lookup found nothing matching.
        SendButton.Visibility = info.Kind == OutboxReviewKind.NotFound ? Visibility.Visible : Visibility.Collapsed;
        UseAccountButton.Visibility = info.Kind == OutboxReviewKind.AccountNotAssigned && info.AccountSuggestions.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Only FoundMatching preselects the first FENRINO line. For NotFound the operator must
        // pick a line before "Ya está en FENRINO" is enabled.
        if (info.Kind == OutboxReviewKind.FoundMatching && info.FenrinoLines.Count > 0)
            LinesGrid.SelectedIndex = 0;
        // The first suggestion is preselected for any kind that has suggestions.
        if (info.AccountSuggestions.Count > 0)
            SuggestionsGrid.SelectedIndex = 0;

        // These run after the preselection above, so a preselected row starts with its button
        // enabled. The SelectionChanged handlers keep the buttons in sync afterwards.
        AlreadyButton.IsEnabled = LinesGrid.SelectedItem is not null;
        UseAccountButton.IsEnabled = SuggestionsGrid.SelectedItem is not null;

        // Green only when the movement is already in FENRINO. Every other kind uses the amber
        // background.
        MessageBorder.Background = info.Kind == OutboxReviewKind.AlreadyInFenrino
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 246, 239))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 244, 229));
    }

    private void SetBusy(bool busy, string? text = null)
    {
        // Disabling the whole window blocks repeated clicks while a background call is awaited.
        IsEnabled = !busy;
        // The text is written only when busy. SetBusy(false) leaves the busy text in place, which
        // is why the error paths put _info.Message back themselves.
        if (busy && text is not null) MessageText.Text = text;
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void LinesGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        AlreadyButton.IsEnabled = LinesGrid.SelectedItem is not null;
    }

    private void SuggestionsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UseAccountButton.IsEnabled = SuggestionsGrid.SelectedItem is not null;
    }

    private async void AlreadyButton_Click(object sender, RoutedEventArgs e)
    {
        // The type pattern also rejects a null selection.
        if (LinesGrid.SelectedItem is not OutboxReviewLine line)
        {
            ShowError("Elige la línea de FENRINO que corresponde a este movimiento.");
            return;
        }

        // Cancelling the confirmation returns before anything becomes busy.
        if (!AppDialog.Confirm(this, $"¿Este movimiento ya está en FENRINO en el voucher {line.Voucher}? Pasará a Procesado y no se enviará.", "Solvedex ERP"))
            return;

        SetBusy(true, "Guardando…");
        try
        {
            var error = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                             .MarkAsInFenrinoAsync(_outboxId, line.Voucher, CancellationToken.None);
            });

            // A null result means the mark succeeded. A non-null string is the message shown to
            // the operator, and the window stays open.
            if (error is not null)
            {
                SetBusy(false);
                if (_info is not null) MessageText.Text = _info.Message;
                ShowError(error);
                return;
            }

            _changed = true;
            ResultMessage = $"Marcado como ya en FENRINO (voucher {line.Voucher}): salió de la Cola sin enviarse.";
            // Setting DialogResult on a dialog closes it with a positive result.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Marcar como ya en FENRINO {OutboxId}", _outboxId);
            SetBusy(false);
            ShowError("No se pudo guardar. Vuelve a intentar.");
        }
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialog.Confirm(this, "¿Confirmas que este movimiento NO está en FENRINO? Se enviará y quedará registrado que lo confirmaste tú. Si ya estuviera, el asiento quedaría duplicado.", "Solvedex ERP"))
            return;

        SetBusy(true, "Enviando a FENRINO…");
        try
        {
            var result = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IFenrinoVouWriterService>()
                             .SendConfirmedAsync(_outboxId, CancellationToken.None);
            });

            // This is set before checking success, so a failed send still makes closing report a
            // change.
            _changed = true;

            if (!result.Succeeded)
            {
                SetBusy(false);
                if (_info is not null) MessageText.Text = _info.Message;
                ShowError(result.ErrorMessage ?? "No se pudo enviar.");
                return;
            }

            ResultMessage = $"Enviado tras revisar — comprobante {result.ExternalVou}.";
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Enviar tras revisar {OutboxId}", _outboxId);
            SetBusy(false);
            ShowError("No se pudo enviar. Vuelve a intentar.");
        }
    }

    private async void UseAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // _info is null when loading failed, so there is no bank account to assign to.
        if (_info is null || SuggestionsGrid.SelectedItem is not OutboxAccountSuggestion suggestion)
        {
            ShowError("Elige una cuenta.");
            return;
        }

        if (!AppDialog.Confirm(this, $"¿Usar la cuenta {suggestion.Code} {suggestion.Name} como cuenta contable de «{_info.BankAccountName}»?", "Solvedex ERP"))
            return;

        SetBusy(true, "Guardando…");
        try
        {
            // The id is copied into a local so the background lambda uses the value read here on
            // the UI thread.
            var accountId = _info.BankAccountId;
            var error = await Task.Run(async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IIntegrationOutboxService>()
                             .SetBankChartAccountAsync(accountId, suggestion.Code, CancellationToken.None);
            });

            // Busy is cleared before checking the result, unlike the other handlers. The success
            // path calls LoadAsync, which sets busy again itself.
            SetBusy(false);

            if (error is not null)
            {
                if (_info is not null) MessageText.Text = _info.Message;
                ShowError(error);
                return;
            }

            _changed = true;
            ResultMessage = $"Cuenta contable {suggestion.Code} asignada a «{_info.BankAccountName}».";
            // The window reloads instead of closing, so the operator sees the new review state and
            // can go on to resolve the operation. ResultMessage is already set in case they close
            // now.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asignar cuenta contable desde Revisar");
            SetBusy(false);
            if (_info is not null) MessageText.Text = _info.Message;
            ShowError("No se pudo guardar la cuenta. Vuelve a intentar.");
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing yields true whenever an earlier action changed something, such as an account
        // assigned or a failed send, and false otherwise.
        if (_changed)
        {
            DialogResult = true;
            return;
        }

        DialogResult = false;
    }
}
