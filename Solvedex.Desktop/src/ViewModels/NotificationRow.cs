using CommunityToolkit.Mvvm.ComponentModel;
using Solvedex.Application.Licensing;

namespace Solvedex.Desktop.ViewModels;

/// <summary>
/// Fila de la bandeja de notificaciones. La presentación tiempo-correcta
/// de los avisos de vencimiento se calcula en vista: si el proveedor congeló el
/// texto a futuro ("vencerá en 5 días") y la bandeja se lee después de la fecha
/// real, reescribimos titulo+mensaje a pasado ("venció el DD/MM/AAAA").
/// </summary>
public partial class NotificationRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public int      Id         { get; }
    public string   Titulo     { get; }
    public string   Mensaje    { get; }
    public string   Tipo       { get; }
    public string   Canal      { get; }
    public DateTime? FechaEnvio { get; }
    public DateTime? FechaVencimiento { get; }
    [ObservableProperty] private bool leida;
    public bool EsNoLeida => !Leida;

    public NotificationRow(LicenseNotificationDto dto)
    {
        Id = dto.Id;
        // Missing fields fall back to placeholders so the tense fix and the bindings never receive
        // null.
        Titulo = dto.Titulo ?? "(sin título)";
        Mensaje = dto.Mensaje ?? string.Empty;
        Tipo = dto.Tipo ?? string.Empty;
        Canal = dto.Canal ?? string.Empty;
        FechaEnvio = dto.FechaEnvio;
        Leida = dto.Leida;
        // FechaVencimiento is set only when the message has a recognised expiry date; otherwise it
        // stays null and the text is shown as sent.
        if (LicenseTense.TryFix(Titulo, Mensaje, out var newTitulo, out var newMensaje, out var fecha))
        {
            Titulo = newTitulo;
            Mensaje = newMensaje;
            FechaVencimiento = fecha;
        }
    }

    /// <summary>
    /// EsNoLeida is computed from Leida, so bindings must be told when Leida changes.
    /// </summary>
    partial void OnLeidaChanged(bool value)
    {
        OnPropertyChanged(nameof(EsNoLeida));
    }
}
