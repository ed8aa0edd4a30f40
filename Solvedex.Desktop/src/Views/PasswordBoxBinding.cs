/*
 * Defines an attached string property, Value, with an empty default; whenever it changes on a
 * PasswordBox, the new value is copied into that box's Password.
 */
using System.Windows;
using System.Windows.Controls;
namespace Solvedex.Desktop.Views {
    public static class PasswordBoxBinding {
        public static readonly System.Windows.DependencyProperty ValueProperty = System.Windows.DependencyProperty.RegisterAttached("Value", typeof(string), typeof(PasswordBoxBinding), new System.Windows.PropertyMetadata((object)string.Empty, new System.Windows.PropertyChangedCallback(OnValueChanged)));
        public static string GetValue(System.Windows.DependencyObject element) {
            return (string)element.GetValue(ValueProperty);
        }
        public static void SetValue(System.Windows.DependencyObject element, string value) {
            element.SetValue(ValueProperty, value);
        }
        private static void OnValueChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) {
            // Only a PasswordBox receiving a string is updated, and the write is skipped when
            // Password already holds that text.
            if (d is System.Windows.Controls.PasswordBox passwordBox && e.NewValue is string current && passwordBox.Password != current) {
                passwordBox.Password = current;
            }
        }
    }
}
