/*
 * Keeps the license notification tray of the open company in step with the server. Opening the
 * tray reloads the list and the unread count. Marking one or all notices as read sends the change
 * to the server first and updates the rows only if that call did not throw. Each server call runs
 * in its own DI scope and finds the license from the session URL and the token stored for the
 * company. Failures are logged and shown in NotificationsMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Solvedex.Application.Abstractions;
using Solvedex.Desktop.Services;
using Solvedex.Persistence.Master;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// La bandeja de avisos de la licencia de la empresa abierta (<see cref="ILicenseNotificationService"/>):
/// los avisos, cuántos quedan sin leer según el servidor, marcar uno o todos como leídos.
/// </summary>
public partial class MainViewModel
{
    public ObservableCollection<NotificationRow> Notifications { get; } = new();

    [ObservableProperty] private int unreadNotifications;
    [ObservableProperty] private string notificationsMessage = string.Empty;
    [ObservableProperty] private bool isNotificationsOpen;

    /// <summary>Se vuelven a leer cada vez que se abre la bandeja.</summary>
    partial void OnIsNotificationsOpenChanged(bool value)
    {
        // The task is discarded, which is acceptable because LoadNotificationsAsync catches its
        // own exceptions. Closing the tray (false) triggers no reload.
        if (value) _ = LoadNotificationsAsync();
    }

    public async Task LoadNotificationsAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // With no session URL or no stored license, only the message changes; the rows and the
            // unread count keep their previous values.
            if (await FindLicenceAsync(scope.ServiceProvider) is not { } licence)
            {
                NotificationsMessage = "La empresa no tiene licencia en línea.";
                return;
            }

            var result = await scope.ServiceProvider.GetRequiredService<ILicenseNotificationService>()
                .GetNotificationsAsync(licence.Url, licence.Token);
            if (!result.Success)
            {
                NotificationsMessage = result.ErrorMessage ?? "No se pudieron leer los avisos de la licencia.";
                return;
            }

            // Rows are cleared only after a successful reply, so a failed reload leaves the
            // previous list on screen.
            Notifications.Clear();
            foreach (var notification in result.Notificaciones)
                Notifications.Add(new NotificationRow(notification));
            // The unread count is taken from the server reply rather than from the rows, so it can
            // differ from the number of unread rows received.
            UnreadNotifications = result.NoLeidas;
            NotificationsMessage = Notifications.Count == 0 ? "No hay avisos." : string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Licencia: no se pudieron leer los avisos");
            NotificationsMessage = "No se pudieron leer los avisos de la licencia: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task MarkNotificationReadAsync(NotificationRow? row)
    {
        // Rows already read skip the server call, so the local count is never decremented twice
        // for the same row.
        if (row is null || row.Leida) return;
        if (await ChangeNotificationsAsync((service, licence) => service.MarkAsReadAsync(licence.Url, licence.Token, row.Id)))
        {
            row.Leida = true;
            // Local estimate clamped at 0 so no reload is needed. For example, 3 unread becomes 2;
            // the next time the tray opens, the count is replaced by the server's figure.
            UnreadNotifications = Math.Max(0, UnreadNotifications - 1);
        }
    }

    [RelayCommand]
    private async Task MarkAllNotificationsReadAsync()
    {
        if (await ChangeNotificationsAsync((service, licence) => service.MarkAllAsReadAsync(licence.Url, licence.Token)))
        {
            foreach (var row in Notifications)
                row.Leida = true;
            UnreadNotifications = 0;
        }
    }

    /// <summary>El cambio en el servidor; false (con el motivo en la bandeja) si no se hizo.</summary>
    private async Task<bool> ChangeNotificationsAsync(Func<ILicenseNotificationService, (string Url, string Token), Task> change)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // Without a license this returns false and sets no message, unlike
            // LoadNotificationsAsync.
            if (await FindLicenceAsync(scope.ServiceProvider) is not { } licence) return false;
            await change(scope.ServiceProvider.GetRequiredService<ILicenseNotificationService>(), licence);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Licencia: no se pudo marcar los avisos como leídos");
            NotificationsMessage = "No se pudo marcar como leído: " + ex.Message;
            return false;
        }
    }

    /// <summary>La licencia con la que se abrió la empresa (su URL va en la sesión).</summary>
    private async Task<(string Url, string Token)?> FindLicenceAsync(IServiceProvider sp)
    {
        if (string.IsNullOrWhiteSpace(Session.LicenseApiUrl)) return null;
        var licence = await LicenseReuse.FindForCompanyAsync(
            sp.GetRequiredService<MasterDbContext>(), sp.GetRequiredService<ICredentialStore>(), Session.CompanyId);
        // The URL comes from the session and the token from the stored license record. With no
        // record for the company the result is null, even when the URL is set.
        return licence is { } found ? (Session.LicenseApiUrl, found.Token) : null;
    }
}
