using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Confirmation
{
    /// <summary>
    /// Interaction logic for Confirmation.xaml
    /// </summary>
    public partial class Confirmation : Window
    {
        Action ConfrimationCallback;

        public Confirmation(string title, string confimationMessage, Action confrimationCallback)
        {
            ConfrimationCallback = confrimationCallback;
            InitializeComponent();
            Title = title;
            confimationMessageTextBox.Text = confimationMessage;
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is bool?; reading .Value needs a non-null state, which a two-state
            // checkbox keeps.
            if (confirmCheckBox.IsChecked.Value == true)
            {
                // Process Device Select
                // The callback runs while this dialog is still open; the dialog closes only after
                // the callback returns.
                ConfrimationCallback.Invoke();
                // Close Window
                Close();
            }
            else
            {
                MessageBox.Show("Please confirm before continuing!", "Confirmation Required", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
