using System;
using System.Windows;

namespace DeviceManager.WPF.Dialog
{
    /// <summary>
    /// Shows an error with the exception's details under the message.
    /// </summary>
    public static class MsgBox
    {
        public static void Show(Exception ex, string message)
        {
            MessageBox.Show(System.Windows.Application.Current.MainWindow, message + (ex == null ? "" : Environment.NewLine + Environment.NewLine + ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
