/*
 * Connects the main window's buttons and menus to two jobs: reporting device tests to the portal,
 * and loading map files. Each test report is a JSON POST from a background thread, with results
 * shown back on the UI thread. A map file is read and checked for size. With no connection it is
 * shown offline; otherwise it is sent to the device by FlashMaphWrite on a BackgroundWorker, and
 * the setup table is then read back. PauseDeviceConnectionThread stays set from file selection
 * until that write ends or the open is abandoned. ProcessTableLimits reads the device's limit
 * table in groups of three bytes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Settings;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;


using System.Net;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Security;



namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Test Direct


        /// <summary>
        /// Sends the Talvatra test completion for the connected device to the portal. It ends with
        /// a success or error dialog. The UI work goes through Dispatcher.Invoke, so the method can
        /// run off the UI thread.
        /// </summary>
        public void PerformCompleteTalvaTraTask()
        {
            try
            {
                using (var client = new WebClient())
                {

                    dynamic sendObject = new System.Dynamic.ExpandoObject();
                    sendObject.deviceID = ConnectedDeviceDetails.DeviceID;
                    sendObject.memberID = SessionMember.MemberID;
                    // The version parts are joined with no separator after the change set. For
                    // example, ReleaseVersion 2, ChangeSetNo 15 and DevelopmentNo 3 give "V2.153".
                    sendObject.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

                    string jsonText = JsonConvert.SerializeObject(sendObject);

                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                    // UploadString blocks until the portal replies. A WebException from a failed
                    // request falls to the catch below, which shows the generic error and logs the
                    // exception.
                    var responseData = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/completeTalvaTraTest"), "POST", jsonText);

                    ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(responseData);

                    this.Dispatcher.Invoke(new Action(() =>
                    {

                        // On success the device details are fetched again, so the window reflects
                        // the new test state. SetScreenAccess runs only after the user closes the
                        // success dialog.
                        if (resultData.Success)
                        {
                            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);
                            MessageBox.Show(Application.Current.MainWindow, "Device marked as tested at Talvatra successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            SetScreenAccess();
                        }
                        else
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }

                    }));

                }
            }
            catch (Exception e)
            {
                // Runs on the UI thread because this method may be executing on a worker thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured completing test for the device. Error: " + e.ToString());
            }

        }



        #endregion

        #region Dealer test

        /// <summary>
        /// Asks for confirmation first, passing PerformCompleteDealer to the dialog as the action
        /// to run. The dialog is modal and owned by this window.
        /// </summary>
        private void dealerTestButton_Click(object sender, RoutedEventArgs e)
        {
            string header = "Confrimation";
            string confirmText = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";
            Controls.Confirmation.Confirmation confirmation = new Controls.Confirmation.Confirmation(header, confirmText, PerformCompleteDealer);
            confirmation.Owner = this;
            confirmation.ShowDialog();

        }

        /// <summary>
        /// Shows the wait panel and then runs the portal call on a BackgroundWorker, so the window
        /// stays responsive. WorkerCompleted handles the end of the work.
        /// </summary>
        private void PerformCompleteDealer()
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Completing Dealer test...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                // WorkerReportsProgress is set, but no progress is reported by this work.
                BackgroundWorker completeTestWorker = new BackgroundWorker
                {
                    WorkerReportsProgress = true
                };
                completeTestWorker.DoWork += new DoWorkEventHandler((obj, e) =>
                {
                    PerformCompleteDealerTask();
                });

                completeTestWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                completeTestWorker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured completing the dealer test for the device. Error: " + e.ToString());
            }
        }

        /// <summary>
        /// Same flow as PerformCompleteTalvaTraTask, but it posts to the dealer-test endpoint and
        /// shows dealer wording on success.
        /// </summary>
        public void PerformCompleteDealerTask()
        {
            try
            {
                using (var client = new WebClient())
                {

                    dynamic sendObject = new System.Dynamic.ExpandoObject();
                    sendObject.deviceID = ConnectedDeviceDetails.DeviceID;
                    sendObject.memberID = SessionMember.MemberID;
                    sendObject.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

                    string jsonText = JsonConvert.SerializeObject(sendObject);


                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("apikey", appAPIKey);
                    client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                    // A non-success HTTP status makes WebClient throw, which ends in the generic
                    // error dialog below rather than the Reason message.
                    var responseData = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/completeDealerTest"), "POST", jsonText);

                    ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(responseData);

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {
                            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);
                            MessageBox.Show(Application.Current.MainWindow, "Device marked as tested by dealer successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            SetScreenAccess();
                        }
                        else
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured completing test for the device. Error: " + e.ToString());
            }

        }

        #endregion

        #region File Menu Events

        /// <summary>
        /// Disables the button while OpenUnitFile runs. The button is re-enabled after the
        /// try/catch, so it comes back even if opening throws.
        /// </summary>
        private void fileOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                fileOpenButton.IsEnabled = false;
                OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured during the file open button click event. Error: " + ex.ToString());
            }

            fileOpenButton.IsEnabled = true;
        }


        /// <summary>
        /// Menu entry for the same open flow. Unlike the toolbar button, it does not disable
        /// itself.
        /// </summary>
        private void menuFileOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured during the menu file open click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Lets the user pick a map file in the last used folder and saves that folder on
        /// acceptance. LoadCompleted is false for the duration and is set back to true afterwards,
        /// including after an error.
        /// </summary>
        public void OpenUnitFile()
        {
            LoadCompleted = false;
            // Polling stays paused while a file is chosen. On cancel or a refused file it resumes
            // here. For an accepted file, FlashMaphWrite resumes it when the write ends.
            PauseDeviceConnectionThread = true;

            try
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Title = "Select a file";

                dlg.Filter = "Files (" + ApplicationBranding.DeviceManagerFileExtensions + ")|" + ApplicationBranding.DeviceManagerFileExtensions;
                dlg.RestoreDirectory = true;

                // The saved folder is used only if it is non-empty and still exists. Otherwise the
                // dialog falls back to its default location.
                var currentPath = ConfigurationMethods.RetrieveSettings(SettingsEnum.MapPath.ToString(), TypeCode.String);

                if (currentPath != null && currentPath.Trim() != "" && Directory.Exists(currentPath))
                {
                    dlg.InitialDirectory = currentPath;
                }

                if (dlg.ShowDialog() == true)
                {

                    // The allowed list comes from the dialog filter: stars are removed and the
                    // list is split on semicolons. For example, "*.map;*.bin" becomes ".map" and
                    // ".bin". The chosen file's extension is lower-cased before the comparison, so
                    // case does not matter.
                    if (ApplicationBranding.DeviceManagerFileExtensions.ToLower().Replace("*", "").Split(';').Contains(Path.GetExtension(dlg.FileName).ToLower()))
                    {
                        ConfigurationMethods.SaveSettings(SettingsEnum.MapPath.ToString(), Path.GetDirectoryName(dlg.FileName));
                        OpenFile(dlg.FileName);
                    }
                    else
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Invalid file selected file. Please try again.", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                        PauseDeviceConnectionThread = false;
                    }

                }
                else
                {
                    PauseDeviceConnectionThread = false;
                }

            }
            catch (Exception e)
            {

                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured opening the selected file. Error: " + e.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the selected file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

            }

            LoadCompleted = true;

        }

        /// <summary>
        /// Wraps OpenMapOfflineOperation so that an exception escaping it is only logged.
        /// </summary>
        public void OpenFile(string path)
        {
            try
            {
                OpenMapOfflineOperation(path);
            }
            catch (Exception e)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured opening file: " + path + ". Error: " + e.ToString());
            }
        }



        /// <summary>
        /// Reads the setup table from the file. It then either shows the table offline or builds a
        /// write buffer and sends it to the device on a worker thread.
        /// </summary>
        public void OpenMapOfflineOperation(string path)
        {
            try
            {

                SetupTableData = GlobalMethods.ReadSetupDataFromFile(path);
                // Files under 1793 bytes are refused. Index 1792 is read below, so a shorter array
                // would be out of range.
                if (SetupTableData.Length < 1793)
                {
                    MessageBox.Show(Application.Current.MainWindow, "The map file is not compatible with the device manager! Please try another file.", "Not compatible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    PauseDeviceConnectionThread = false;
                    return;
                }

                // With no device connected the map is shown offline; the device that connects next
                // is asked what to do with it.
                if (connectionFactory == null)
                {
                    ProcessMapDetails(null, SetupTableData);
                    isMapOpenedOffline = true;
                    PauseDeviceConnectionThread = false;
                    return;
                }

                // The buffer is one byte longer than the file, and file byte i lands at index i+1.
                // For a 1793-byte file the buffer is 1794 bytes, and file byte 1792 sits at index
                // 1793.
                byte[] processData = new byte[SetupTableData.Length + 1];
                SetupTableData.CopyTo(processData, 1);

                // Index 0 holds the leading value 251, ahead of the file data.
                processData[0] = 251;
                // The shifted copy of file byte 1792 is replaced by its value plus 2. For example,
                // 0x10 in the file is sent as 0x12. For 254 or 255 the sum is over 255, so
                // Convert.ToByte throws OverflowException. The outer catch then shows the error,
                // nothing is written and polling resumes.
                processData[1793] = Convert.ToByte(SetupTableData[1792] + 2);

                if (processData != null)
                {
                    try
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                            loadingPleaseWaitPanelText.Text = "Writing file to device...";
                        }));

                        // Polling is still paused from OpenUnitFile. FlashMaphWrite clears the
                        // pause when it finishes.
                        BackgroundWorker connectionLogging = new BackgroundWorker
                        {
                            WorkerReportsProgress = true
                        };
                        connectionLogging.DoWork += new DoWorkEventHandler(delegate (object obj, DoWorkEventArgs e)
                        {
                            FlashMaphWrite(processData);
                        });

                        connectionLogging.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                        connectionLogging.RunWorkerAsync();
                    }
                    catch (Exception e)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            loadingPleaseWaitPanel.Visibility = Visibility.Hidden;
                            loadingPleaseWaitPanelText.Text = "";
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }));
                        activatorMapLoaded = false;
                        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured starting the writing file to the device. Error: " + e.ToString());
                    }

                }
                else
                {
                    activatorMapLoaded = false;
                    MessageBox.Show(Application.Current.MainWindow, "No setup table data in file.", "Missing fields", MessageBoxButton.OK, MessageBoxImage.Hand);
                }


            }
            catch (Exception e)
            {
                activatorMapLoaded = false;
                PauseDeviceConnectionThread = false;
                MessageBox.Show(Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured reading and processing the selected map file. Error: " + e.ToString());
            }
        }

        /// <summary>
        /// Sends the prepared buffer as a CloneWrite command over the serial connection. If the
        /// device echoes the command's first byte, the method reads back the setup table and
        /// refreshes the window from the device.
        /// </summary>
        public void FlashMaphWrite(byte[] mapData)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Saving...";
                }));


                // Polling is paused again here before the 200 ms wait and the serial write, so
                // this pause holds even if the method is entered some other way.
                PauseDeviceConnectionThread = true;
                System.Threading.Thread.Sleep(200);

                var writeCommand = new Command(CommandType.CloneWrite, mapData);
                byte[] requestCheck = connectionFactory.WriteToSerial(writeCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // The write counts as successful only if the reply is non-empty and its first byte
                // equals the first byte of the command data. A null or empty reply, or a different
                // first byte, takes the failure branch.
                if (requestCheck != null && requestCheck.Length > 0 && (requestCheck[0] == writeCommand.CommandData[0]))
                {
                    // The one-second sleep and the setup-table read run on this worker, between
                    // the two UI-thread blocks, so the window keeps responding while they wait.
                    this.Dispatcher.Invoke(new Action(() =>
                    {

                        loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                        statusLabel.Content = "Save was successful.";

                        // The queued command list is emptied once the write succeeds.
                        commands.Clear();
                    }));

                    System.Threading.Thread.Sleep(1000);

                    byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // A null or empty read-back is reported as an error, and the map is not
                        // marked as loaded.
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                SetupTableData = deviceNewSetupData;
                                // Product info is read again from the device, not from the file,
                                // before the product details and setup table are processed.
                                ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                                ProcessProductDetails(ProductInfo);
                                ProcessSetupTable();

                                SetScreenAccess();
                                activatorMapLoaded = true;
                                // ContinueDeviceManagerOpen is called with false, after screen
                                // access and activatorMapLoaded are updated.
                                ContinueDeviceManagerOpen(ProductInfo, false);
                            }));
                            // The success dialog appears after the refresh finishes. The
                            // connection image switches to connected only once the user closes it.
                            MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            SetConnectionImage("connected");
                        }
                        else
                        {
                            activatorMapLoaded = false;
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                        }
                    }));
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        activatorMapLoaded = false;
                        MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        statusLabel.Content = "Save was not successful. Please try again.";
                        SetConnectionImage("pending");
                    }));
                }


            }
            catch (Exception e)
            {
                // Only a log entry is written here. No dialog is shown for exceptions thrown
                // outside the Dispatcher blocks.
                activatorMapLoaded = false;
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured during a major flash process. Error: " + e.ToString());
            }

            // These two lines run after the try/catch, so polling resumes and the connection is
            // marked live whether the write succeeded, failed or threw.
            DeviceConnectionLive = true;
            PauseDeviceConnectionThread = false;

        }


        /// <summary>
        /// Loads a map into the window without using the device. BreakOutOfConnectionLoop is set
        /// and the controls are reset first. The setup data and the product info parsed from
        /// productData then go through the same processing as a device read. The offline path
        /// passes null for productData.
        /// </summary>
        public void ProcessMapDetails(byte[] productData, byte[] setupData)
        {
            try
            {


                BreakOutOfConnectionLoop = true;


                ClearControlsToDefaults();
                SetupTableData = setupData;

                ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(productData);

                ProcessProductDetails(ProductInfo);

                ProcessSetupTable();

                // The image shows disconnected, yet the controller panel is enabled so the offline
                // map can be viewed.
                SetConnectionImage("disconnected");
                deviceControllerPanel.IsEnabled = true;

                // The null check runs after processing, so the warning appears after the screen
                // has been reset and filled.
                if (SetupTableData == null)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No data could be read from file!", "No Data Detected", MessageBoxButton.OK, MessageBoxImage.Hand);
                }


            }
            catch (Exception e)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured reading device manager map file. Error: " + e.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured reading device manager map file!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }





        }


        /// <summary>
        /// Reads the limit table and walks it three bytes at a time: speed limit, odo, then hours.
        /// It returns true when a triple of 250, 250, 250 is found. It returns false with no
        /// connection, with an empty or null reply, or if the bytes run out before that marker.
        /// </summary>
        public bool ProcessTableLimits()
        {
            try
            {

                if (connectionFactory != null)
                {
                    byte[] response = connectionFactory.ReadLimitTable();

                    if (response != null && response.Length > 0)
                    {
                        int speedLimitID = 0;
                        int odoID = 0;
                        int hoursID = 0;
                        bool speedLimitAssigned = false;
                        bool odoAssigned = false;
                        bool hoursAssigned = false;

                        foreach (var b in response)
                        {

                            // A completed triple is passed to ProcessTableLimitDataSet only when
                            // the next byte arrives, at the top of that iteration. The three flags
                            // are then cleared so the next byte starts a new triple.
                            if (speedLimitAssigned && odoAssigned && hoursAssigned)
                            {
                                ProcessTableLimitDataSet(speedLimitID, odoID, hoursID);

                                speedLimitAssigned = false;
                                odoAssigned = false;
                                hoursAssigned = false;
                            }



                            if (!speedLimitAssigned)
                            {
                                speedLimitID = Convert.ToInt32(b);
                                speedLimitAssigned = true;
                            }
                            else if (!odoAssigned)
                            {
                                odoID = Convert.ToInt32(b);
                                odoAssigned = true;
                            }
                            else
                            {
                                hoursID = Convert.ToInt32(b);
                                hoursAssigned = true;
                            }



                            // The marker check sits in the same iteration that completes the
                            // triple. For bytes 10, 20, 30, 250, 250, 250, the first triple is
                            // processed when the first 250 arrives, and the 250 triple ends the
                            // loop with true without being processed.
                            if (hoursAssigned && odoAssigned && speedLimitAssigned && odoID == 250 && hoursID == 250 && speedLimitID == 250)
                            {
                                return true;
                            }

                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                // On an exception the user sees the exception message in a dialog and the method
                // returns false. Unlike the other handlers here, it writes nothing to the log.
                MessageBox.Show(Application.Current.MainWindow, "Error occured reading the command (250) response. Please contact your service provider. Error: " + e.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
        }


        #endregion


    }
}
