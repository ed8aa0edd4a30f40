using System.Windows.Input;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Qué teclas NO deben tratarse como una búsqueda mientras se escribe en un combo:
/// navegación, confirmación, cancelación, modificadores y F4 (abrir la lista).
/// </summary>
internal static class ComboSearchKeys
{
    /// <summary>
    /// Las teclas escritas (también Retroceso, Suprimir y Espacio) cambian el filtro;
    /// las de movimiento, confirmación, cancelación, Bloq Mayús, Windows, menú
    /// contextual, F4, los modificadores y Alt+tecla lo dejan como está.
    /// </summary>
    public static bool ChangesText(Key key)
        => key != Key.Tab && key != Key.Enter && key != Key.CapsLock && key != Key.Escape
            && key != Key.PageUp && key != Key.PageDown && key != Key.End && key != Key.Home
            && key != Key.Left && key != Key.Up && key != Key.Right && key != Key.Down
            && key != Key.LWin && key != Key.RWin && key != Key.Apps && key != Key.F4
            && key != Key.LeftShift && key != Key.RightShift && key != Key.LeftCtrl && key != Key.RightCtrl
            && key != Key.LeftAlt && key != Key.RightAlt && key != Key.System;
}
