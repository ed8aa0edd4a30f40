/*
 * Hosts a slide-style guide whose content and navigation live in a GuiaViewModel created here as
 * the DataContext. Keys and clicks on the image only run that view model's commands (next,
 * previous, start) or close the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Solvedex.Desktop.ViewModels;

namespace Solvedex.Desktop.Views
{
    public partial class GuiaWindow : Window
    {
        public GuiaWindow()
        {
            InitializeComponent();

            DataContext = new GuiaViewModel();

            var area = SystemParameters.WorkArea;
            // Width is 90% of the work area, capped at 1500 and never below MinWidth: a 1920-wide
            // area gives 1728, capped to 1500, while a 1280-wide area gives 1152.
            Width = Math.Max(MinWidth, Math.Min(1500, area.Width * 0.9));
            Height = Math.Max(MinHeight, area.Height * 0.9);
        }

        /// <summary>
        /// The cast relies on DataContext still being the view model set in the constructor;
        /// replacing it would make every handler throw.
        /// </summary>
        private GuiaViewModel ViewModel => (GuiaViewModel)DataContext;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // No interceptar mientras se escribe en un campo de texto.
            if (e.OriginalSource is System.Windows.Controls.TextBox)
                return;

            // Space on a focused button is left alone so the button still gets it as a click,
            // instead of it also advancing the slide.
            if (e.Key == Key.Space && e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
                return;

            switch (e.Key)
            {
                case Key.Space:
                case Key.PageDown:
                case Key.Right:
                    ViewModel.SiguienteCommand.Execute(null);
                    // Marking the key handled in the preview stage stops it from reaching the
                    // focused element.
                    e.Handled = true;
                    break;
                case Key.Back:
                case Key.PageUp:
                case Key.Left:
                    ViewModel.AnteriorCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Home:
                    ViewModel.InicioCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        private void Imagen_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Comportamiento de "pase de diapositivas": al hacer clic en la
            // imagen se va a la diapositiva siguiente.
            ViewModel.SiguienteCommand.Execute(null);
        }
    }
}
