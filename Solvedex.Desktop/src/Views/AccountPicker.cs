using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views;

/// <summary>
/// Buscador de cuenta (o de centro de costo, presupuesto…): un cuadro donde se escribe el código o
/// parte del nombre y una lista desplegable con las opciones que coinciden. <see cref="Code"/> es
/// el código elegido; lo escrito que no coincide con ninguna opción queda como código tal cual.
/// </summary>
public class AccountPicker : UserControl
{
    private const int MaxShown = 50;

    public static readonly DependencyProperty OptionsProperty = DependencyProperty.Register(
        nameof(Options), typeof(IReadOnlyList<CatalogOption>), typeof(AccountPicker),
        new PropertyMetadata(Array.Empty<CatalogOption>(), (d, _) => ((AccountPicker)d).ShowCode()));

    public static readonly DependencyProperty CodeProperty = DependencyProperty.Register(
        nameof(Code), typeof(string), typeof(AccountPicker),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCodeChanged));

    private readonly TextBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _placeholder = new() { Foreground = Brushes.Gray, IsHitTestVisible = false, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ListBox _list = new() { MaxHeight = 260, DisplayMemberPath = nameof(CatalogOption.Label) };
    private readonly Popup _popup;
    private bool _showing;

    public event EventHandler? CodeChanged;

    public AccountPicker()
    {
        Focusable = true;
        _popup = new Popup { PlacementTarget = _box, Placement = PlacementMode.Bottom, StaysOpen = false, Child = _list };
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        grid.Children.Add(_popup);
        Content = grid;

        _box.TextChanged += (_, _) =>
        {
            _placeholder.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!_showing && _box.IsKeyboardFocused)
                Filter();
        };
        _box.PreviewKeyDown += Box_PreviewKeyDown;
        _list.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (_list.SelectedItem is CatalogOption option)
                Pick(option);
        };
        // Leaving the picker (but not into its own list) fixes what was typed.
        LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus is not DependencyObject next || (!IsAncestorOf(next) && !_list.IsAncestorOf(next)))
                CommitPending();
        };
    }

    public IReadOnlyList<CatalogOption> Options
    {
        get => (IReadOnlyList<CatalogOption>)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    /// <summary>Texto gris que se ve mientras el cuadro está vacío.</summary>
    public string Placeholder
    {
        get => _placeholder.Text;
        set => _placeholder.Text = value;
    }

    public void SetCode(string code) => Code = code;

    /// <summary>
    /// Fija como código lo que quedó escrito: la opción resaltada de la lista, la que tiene ese
    /// código o la única que coincide; si no hay ninguna, el texto tal cual.
    /// </summary>
    public void CommitPending()
    {
        var text = _box.Text.Trim();
        var current = Find(Code);
        if (text == (current?.Label ?? Code))
        {
            _popup.IsOpen = false;
            return;
        }
        var pick = _popup.IsOpen && _list.SelectedItem is CatalogOption highlighted ? highlighted
            : Find(text) ?? (Matches(text).Take(2).ToList() is [var only] ? only : null);
        _popup.IsOpen = false;
        Code = pick?.Code ?? text;
        ShowCode();
    }

    public void FocusAndSelectAll()
    {
        _box.Focus();
        _box.SelectAll();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Focus given to the control itself goes to its search box.
        if (ReferenceEquals(e.NewFocus, this))
            _box.Focus();
    }

    private static void OnCodeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (AccountPicker)d;
        picker.ShowCode();
        picker.CodeChanged?.Invoke(picker, EventArgs.Empty);
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down or Key.Up when _popup.IsOpen && _list.Items.Count > 0:
                var step = e.Key == Key.Down ? 1 : -1;
                _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + step, 0, _list.Items.Count - 1);
                _list.ScrollIntoView(_list.SelectedItem);
                e.Handled = true;
                break;
            case Key.Down:
                Filter();
                e.Handled = true;
                break;
            case Key.Escape when _popup.IsOpen:
                _popup.IsOpen = false;
                ShowCode();
                e.Handled = true;
                break;
            case Key.Enter when _popup.IsOpen:
                // Enter leaves the key for the window (grid navigation, default button) after picking.
                CommitPending();
                break;
        }
    }

    private void Pick(CatalogOption option)
    {
        _popup.IsOpen = false;
        Code = option.Code;
        ShowCode();
        _box.Focus();
        _box.SelectAll();
    }

    private void Filter()
    {
        var shown = Matches(_box.Text.Trim()).Take(MaxShown).ToList();
        _list.ItemsSource = shown;
        _list.SelectedIndex = shown.Count > 0 ? 0 : -1;
        _popup.MinWidth = _box.ActualWidth;
        _popup.IsOpen = shown.Count > 0;
    }

    private IEnumerable<CatalogOption> Matches(string text)
        => text.Length == 0
            ? Options ?? []
            : (Options ?? []).Where(o => o.Code.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                                 || o.Label.Contains(text, StringComparison.OrdinalIgnoreCase));

    private CatalogOption? Find(string code)
        => string.IsNullOrEmpty(code) ? null : (Options ?? []).FirstOrDefault(o => string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>Muestra en el cuadro la etiqueta de la opción del código actual, o el código solo.</summary>
    private void ShowCode()
    {
        _showing = true;
        _box.Text = Find(Code)?.Label ?? Code ?? string.Empty;
        _showing = false;
    }
}
