/*
 * Adds an attached Enabled property that lets users type day-month-year dates into a WPF
 * DatePicker. Enabling it sets the picker's language and subscribes to picker events, and the
 * inner template text box is hooked once the template exists. Disabling it unsubscribes both.
 * While the user types, only four-digit years update SelectedDate. Enter, or focus moving to
 * another element, commits with two-digit years also accepted and clears unparseable text. Escape
 * clears both the text and the date.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

namespace Solvedex.Desktop.Converters;

public static class DatePickerTyping
{
    /// <summary>
    /// Every format puts the day before the month. The compact "ddMMyyyy" form is reached only by
    /// 8-character input with no separator, so "05032024" is 5 March 2024.
    /// </summary>
    private static readonly string[] Formats =
    [
        "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy",
        "dd-MM-yyyy", "d-M-yyyy",
        "dd.MM.yyyy", "d.M.yyyy",
        "ddMMyyyy"
    ];

    /// <summary>
    /// The same culture sets the picker's Language and drives TryParseExact, so two-digit years
    /// follow that culture calendar's century rule.
    /// </summary>
    private const string CultureName = "es-MX";

    /// <summary>CultureInfo.GetCultureInfo devuelve la misma instancia cacheada.</summary>
    private static readonly System.Globalization.CultureInfo DayMonthYear =
        System.Globalization.CultureInfo.GetCultureInfo(CultureName);

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(DatePickerTyping),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DatePicker picker)
        {
            return;
        }

        if (e.NewValue is true)
        {
            picker.Language = System.Windows.Markup.XmlLanguage.GetLanguage(CultureName);
            picker.Loaded += Picker_Loaded;
            picker.DateValidationError += Picker_DateValidationError;
            picker.PreviewKeyDown += Picker_PreviewKeyDown;
            // Loaded has already fired for a picker that is loaded, so the text box is hooked now.
            // A later Loaded, such as after re-parenting, hooks it again.
            if (picker.IsLoaded)
            {
                Hook(picker);
            }
        }
        else
        {
            picker.Loaded -= Picker_Loaded;
            picker.DateValidationError -= Picker_DateValidationError;
            picker.PreviewKeyDown -= Picker_PreviewKeyDown;

            var textBox = FindTextBox(picker);
            if (textBox is not null)
            {
                textBox.TextChanged -= TextBox_TextChanged;
                textBox.PreviewLostKeyboardFocus -= TextBox_PreviewLostKeyboardFocus;
            }
        }
    }

    private static void Picker_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DatePicker picker)
        {
            Hook(picker);
        }
    }

    private static void Hook(DatePicker picker)
    {
        // Applying the template first makes PART_TextBox findable before the picker has rendered.
        picker.ApplyTemplate();
        var box = FindTextBox(picker);
        if (box is null)
        {
            return;
        }

        // Removing a handler before adding it keeps a single subscription when Hook runs both here
        // and from a later Loaded.
        box.TextChanged -= TextBox_TextChanged;
        box.TextChanged += TextBox_TextChanged;

        box.PreviewLostKeyboardFocus -= TextBox_PreviewLostKeyboardFocus;
        box.PreviewLostKeyboardFocus += TextBox_PreviewLostKeyboardFocus;
    }

    private static DatePickerTextBox? FindTextBox(DatePicker picker)
        => picker.Template?.FindName("PART_TextBox", picker) as DatePickerTextBox;

    private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The handlers are static and shared, so the owning picker is recovered through
        // TemplatedParent.
        if (sender is not DatePickerTextBox box || box.TemplatedParent is not DatePicker picker)
        {
            return;
        }

        var text = box.Text;

        if (string.IsNullOrWhiteSpace(text))
        {
            if (picker.SelectedDate.HasValue)
            {
                picker.SetCurrentValue(DatePicker.SelectedDateProperty, null);
            }
            return;
        }

        // Two-digit years are refused while typing. Otherwise "05/03/20" would set the year 2020
        // before the user finishes typing "2024".
        if (!TryParse(text, out var parsed, allowShortYear: false))
        {
            return;
        }

        // Skipping an unchanged date stops the picker from rewriting the text under the caret.
        if (picker.SelectedDate?.Date == parsed.Date)
        {
            return;
        }

        // The caret position is read before SelectedDate changes, because the picker may reformat
        // the text.
        var caretIndex = box.CaretIndex;
        var atEnd = caretIndex >= text.Length;

        picker.SetCurrentValue(DatePicker.SelectedDateProperty, parsed);

        // Puts back what the user typed, so "5/3/2024" is not replaced by the picker's formatted
        // text while the box still has focus.
        if (box.IsKeyboardFocused && box.Text != text)
        {
            box.Text = text;
        }

        box.CaretIndex = atEnd ? box.Text.Length : Math.Min(caretIndex, box.Text.Length);
    }

    private static void Commit(DatePicker picker, DatePickerTextBox box)
    {
        var text = box.Text;

        if (string.IsNullOrWhiteSpace(text))
        {
            if (picker.SelectedDate.HasValue)
            {
                picker.SetCurrentValue(DatePicker.SelectedDateProperty, null);
            }
            return;
        }

        // On commit, an impossible date such as "31/02/2024" clears both the date and the text.
        if (!TryParse(text, out var parsed, allowShortYear: true))
        {
            picker.SetCurrentValue(DatePicker.SelectedDateProperty, null);
            box.Text = string.Empty;
            return;
        }

        if (picker.SelectedDate?.Date != parsed.Date)
        {
            picker.SetCurrentValue(DatePicker.SelectedDateProperty, parsed);
        }
    }

    private static void TextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // With no new focus target, as when focus leaves the window, the text is left uncommitted.
        if (e.NewFocus is null)
        {
            return;
        }

        if (sender is not DatePickerTextBox box || box.TemplatedParent is not DatePicker picker)
        {
            return;
        }

        Commit(picker, box);
    }

    private static void Picker_DateValidationError(object sender, DatePickerDateValidationErrorEventArgs e)
    {
        if (sender is not DatePicker picker)
        {
            return;
        }

        // The picker's own parse has failed. Its result is replaced with the custom parse, or with
        // null, and the picker is kept from throwing.
        picker.SetCurrentValue(
            DatePicker.SelectedDateProperty,
            TryParse(e.Text, out var parsed, allowShortYear: true) ? parsed : (DateTime?)null);
        e.ThrowException = false;
    }

    private static void Picker_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DatePicker picker || picker.IsDropDownOpen)
        {
            return;
        }

        var box = FindTextBox(picker);

        if (e.Key == Key.Enter)
        {
            // Only an Enter pressed inside the text box commits.
            if (box is not null && ReferenceEquals(e.OriginalSource, box))
            {
                Commit(picker, box);
            }
            return;
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // With nothing to clear, Escape stays unhandled and can reach outer handlers such as a
        // dialog's cancel.
        if (!picker.SelectedDate.HasValue && string.IsNullOrEmpty(box?.Text))
        {
            return;
        }

        picker.SetCurrentValue(DatePicker.SelectedDateProperty, null);
        if (box is not null && box.Text.Length > 0)
        {
            box.Text = string.Empty;
        }
        e.Handled = true;
    }

    public static bool TryParse(string text, out DateTime date, bool allowShortYear = true)
    {
        date = default;
        var value = (text ?? string.Empty).Trim();
        // Six characters is the shortest accepted form, for example "5/3/24".
        if (value.Length < 6)
        {
            return false;
        }

        if (value.IndexOfAny(['/', '-', '.']) >= 0)
        {
            var parts = value.Split('/', '-', '.');
            // The last piece is the year, so "05/03/2024" gives "2024". Mixed separators such as
            // "05/03-2024" pass this check but fail TryParseExact.
            var year = parts[^1].Trim();
            if (year.Length != 4 && !(allowShortYear && year.Length == 2))
            {
                return false;
            }
        }
        else if (value.Length != 8)
        {
            return false;
        }

        return DateTime.TryParseExact(
            value,
            Formats,
            DayMonthYear,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out date);
    }
}
