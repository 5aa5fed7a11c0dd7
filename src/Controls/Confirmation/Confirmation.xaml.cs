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
        /// <summary>
        /// Set just before the callback so a close after confirming is told apart from Cancel or
        /// the title-bar close.
        /// </summary>
        bool confirmationTriggered = false;

        public Confirmation(string title, string confimationMessage, Action confrimationCallback)
        {
            ConfrimationCallback = confrimationCallback;
            InitializeComponent();
            confimationMessageTextBox.Text = confimationMessage;
        }

        /// <summary>
        /// Closed has already fired here, so this Close call comes after the window has shut.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (!confirmationTriggered)
            {
                Close();
            }
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is bool?; reading .Value needs a non-null state, which a two-state
            // checkbox keeps.
            if (confirmCheckBox.IsChecked.Value == true)
            {
                // Process Device Select
                confirmationTriggered = true;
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
