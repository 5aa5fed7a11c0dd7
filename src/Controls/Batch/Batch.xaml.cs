/*
 * Dialog that asks for a batch number and returns it to its caller through a callback. The
 * constructor fills the box from the current session number, with "0" shown as an empty box, and
 * stores the dispatch flag. The start button checks the entry, hides the window and passes the
 * text and that flag to the callback. Cancel just closes the window.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Batch
{
    public partial class Batch : Window
    {
        Action<string, bool> SetBatchCallback;
        bool DispatchDevice;

        public Batch(Action<string, bool> setBatchCallback, int customerCode, string currentSessionNo, bool dispatchDevice)
        {
            InitializeComponent();
            // Load Images
            Icon = (ImageSource)SharedDeviceMethods.GetTunerIcon(customerCode);
            // Logic
            SetBatchCallback = setBatchCallback;
            DispatchDevice = dispatchDevice;
            // Show current session no
            if (currentSessionNo != "0")
            {
                batchNumberTextBox.Text = currentSessionNo;
            }
            else
            {
                batchNumberTextBox.Text = "";
            }
            // Focus
            batchNumberTextBox.Focus();
        }

        private void startButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Trimming applies only to this check, so " 5" passes and the callback receives it
                // with its spaces.
                if (batchNumberTextBox.Text.Trim() == "" || batchNumberTextBox.Text.Trim() == "0")
                {
                    MessageBox.Show("The batch number entered is not valid!", "Invalid Batch Number", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    // Hide Window
                    this.Hide();
                    // Set Batch No
                    SetBatchCallback.Invoke(batchNumberTextBox.Text, DispatchDevice);
                }
            }
            catch (Exception ex)
            {
                // Show Window
                this.Show();
                // This is also reached when the callback throws, because the callback runs inside
                // the try. The window was already hidden, so it is shown again before the error is
                // logged.
                TuningFactory.LogError("An error occured setting the batch no. Error: " + ex.ToString());
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
