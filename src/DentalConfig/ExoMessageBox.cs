/*
 * Shows the program's message boxes by passing the text, caption and buttons straight to WPF's
 * MessageBox.
 */
using System.Windows;

namespace DentalConfig
{
    /// <summary>
    /// The program's message box.
    /// </summary>
    public static class ExoMessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(text, caption, button);
        }
    }
}
