/*
 * Window that dispatches the current group of devices, either to the default destination or to a
 * dealer by email, through a callback supplied by its owner. The dispatch button builds a
 * confirmation text that includes the device count. If the dealer option is selected, it first
 * checks that an email address was given. It then opens a modal Confirmation dialog, which calls
 * ProcessSendDevices only when its checkbox is ticked. ProcessSendDevices hides this window and
 * invokes the callback.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.DispatchControl
{
    /// <summary>
    /// Interaction logic for DispatchControl.xaml
    /// </summary>
    public partial class DispatchControl : Window
    {
        Action<string, bool> SendManufacturerDispatchGroup;
        int DeviceCount = 0;

        public DispatchControl(Action<string, bool> sendManufacturerDispatchGroup, int customerCode, int deviceCount)
        {
            InitializeComponent();
            // Load Images
            Icon = (ImageSource)SharedDeviceMethods.GetTunerIcon(customerCode);
            // Logic
            SendManufacturerDispatchGroup = sendManufacturerDispatchGroup;
            DeviceCount = deviceCount;
        }

        private void dispatchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string confrimtionTitle = "Confrimation";
                // This wording is used for every selection other than index 1. For example, with
                // 12 devices the text contains "(Total devices: 12)".
                string confimationMessage = "You are about to dispatch the current group devices to TalvaTra. Please ensure that all devices (Total devices: " + DeviceCount + ") are present in the box and that the printed sheets corresponds with the devices in the box. Are you sure you want to continue?";
                // Index 1 is the dealer option: it requires a non-blank email and swaps in the
                // dealer wording.
                if (dispatchTypeComboBox.SelectedIndex == 1)
                {
                    if (emailAddressTextBox.Text.ToString().Trim() == "")
                    {
                        MessageBox.Show("The dealer email address entered is not valid!", "Invalid Email Address", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        // Returning here means no confirmation dialog opens, so the user can
                        // correct the address first.
                        return;
                    }
                    else
                    {
                        confimationMessage = "You are about to dispatch the current group devices to a dealer. Please ensure that all devices (Total devices: " + DeviceCount + ") are present in the box and that the printed sheets corresponds with the devices in the box. Are you sure you want to continue?";
                    }
                }
                // Load Confirmation Screen
                Confirmation.Confirmation programmerConfrimWindow = new Confirmation.Confirmation(confrimtionTitle, confimationMessage, ProcessSendDevices) { Owner = this };
                // ShowDialog blocks until the confirmation closes. Because ProcessSendDevices runs
                // from inside it, this window is already hidden by the time the call returns.
                programmerConfrimWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured dispatching the manufacturer group of devices. Error: " + ex.ToString());
            }
        }

        public void ProcessSendDevices()
        {
            this.Hide();

            // Index 0 sends an empty address and false; any other index sends the untrimmed email
            // text and true.
            if (dispatchTypeComboBox.SelectedIndex == 0)
            {
                SendManufacturerDispatchGroup.Invoke("", false);
            }
            else
            {
                SendManufacturerDispatchGroup.Invoke(emailAddressTextBox.Text, true);
            }
        }
    }
}
