/*
 * Handles the main window's device buttons and shows the connection state of an attached device.
 * Most click handlers log entry, pass a toggle and an async worker to RunCommandAsync, and report
 * failures through MessageBox or showError, preferring the text in the exception's Data["Error"]
 * entry when there is one. displayConnectedDevice checks a freshly read product against the known
 * hardware releases and sets tab and file-control visibility by firmware program number. It then
 * reads the setup and real-time tables through connectionFactory and either reloads through
 * LoadData or keeps the current map. The eeziRider test handler starts a thread that polls
 * hardware status every three seconds, up to 50 times, and reports progress through DialogText.
 * ProductInfo, connectionFactory, BreakOutOfConnectionLoop and ConnectionForm are shared across
 * these methods, and UI changes made from worker code go through Dispatcher.Invoke.
 */
using DeviceManager.WPF.Common;
using DeviceManager.WPF.Dialog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TuningLibrary.BL.Entities.ComboBoxBindItem;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.Common;
using DeviceManager.Common.ProductInformation;
using TuningLibrary.Common.Enumaration;
using static TuningLibrary.Common.ConvertHelper;

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs whenever the window's state changes, for example on maximize or restore, so the
        /// screen panels are resized to the new window size.
        /// </summary>
        void MainWindow_OnStateChanged(object sender, EventArgs e)
        {
            resizeScreenPanelsToWindow();
        }

        #region Events

        /// <summary>
        /// Handles the Click event of the ActivateButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("ActivateButton_Click : Entering");
            try
            {
                // The worker only awaits ActivationToggleAsync, and its lambda parameter is not
                // used; RunCommandAsync receives ActivationToggle through the selector expression.
                await RunCommandAsync(() => this.ActivationToggle, async x => await this.ActivationToggleAsync());

                // The exit line is only logged when the command completes; on an exception the
                // catch logs an error instead.
                DeviceSessionLogger.Instance.Logger.Debug("ActivateButton_Click : Exiting");
            }
            catch (Exception ex)
            {
                DeviceSessionLogger.Instance.Logger.Error("Error on ActivateButton_Click :" + ex.Message, ex);
                // A local function captures ex, so it can be passed as a delegate to this.Invoke
                // below.
                void showSqlError()
                {
                    MsgBox.Show(ex, ex.Message);
                }

                // The inner exception's message is preferred when there is one, so a wrapped
                // database error is still recognised even though the outer message is generic.
                var msg = ex.InnerException == null ? ex.Message : ex.InnerException.Message;

                // This is a substring test on the message text, not a type check. A match is shown
                // with MsgBox through this.Invoke; any other message goes to showError with the
                // outer exception's message.
                if (msg.Contains("SqlException"))
                    this.Invoke(showSqlError);
                else
                    showError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Concatenates the physical address of every non-loopback interface, in the order
        /// GetAllNetworkInterfaces returns them, with no separator. Two adapters with 12 hex digits
        /// each give one 24-character string, and a machine with only a loopback interface gives an
        /// empty string.
        /// </summary>
        public string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            string macAddresses = string.Empty;

            foreach (NetworkInterface adapter in nics)
            {
                // Only the loopback type is skipped. The interface's operational status is not
                // checked, so adapters that are down are included as well.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                else
                {
                    // An interface with no physical address adds an empty string, which leaves the
                    // result unchanged.
                    macAddresses += adapter.GetPhysicalAddress().ToString();
                }
            }

            return macAddresses;
        }

        /// <summary>
        /// Sets the connection image.
        /// </summary>
        /// <param name="condition">The condition.</param>
        private void SetConnectionImage(string condition)
        {
            // Tooltip texts for the connected and disconnected states; the portal-offline tooltip
            // is written inline below.
            string connected = "Connected. Reading Device!";
            string notConnected = "Not Connected";

            // Dispatcher.Invoke runs the switch synchronously on the UI thread, so the method can
            // be called from the connection worker. The caller blocks until the image and buttons
            // are updated.
            Dispatcher.Invoke(new Action(() =>
            {
            // The condition must match one of the three lower-case strings exactly. Any other
            // value, including null, reaches default and leaves the display unchanged.
            switch (condition)
            {
                case "connected":
                    {
                        // A BitmapImage has to be configured between BeginInit and EndInit;
                        // setting UriSource inside that pair is what makes the image load.
                        BitmapImage connectedImage = new BitmapImage();
                        connectedImage.BeginInit();
                        connectedImage.UriSource = SavePath.GetUri(@"..\Images\greenlight.png");
                        connectedImage.EndInit();
                        connectionStatusButtonImage.Stretch = Stretch.Uniform;
                        connectedImage.OutlineColor(Colors.White);
                        connectionStatusButtonImage.Source = connectedImage;
                        connectionStatusButtonImage.ToolTip = connected;
                        connectionStatusButtonImage.ForceCursor = true;
                        // The connected state hides the connect button, while the disconnected and
                        // portal-offline states show it again so the user can reconnect.
                        connectDeviceButton.Visibility = Visibility.Hidden;
                    }
                    break;

                case "disconnected":
                    {
                        BitmapImage connectedImage = new BitmapImage();
                        connectedImage.BeginInit();
                        connectedImage.UriSource = SavePath.GetUri(@"..\Images\redlight.png");
                        connectedImage.EndInit();
                        connectionStatusButtonImage.Stretch = Stretch.Uniform;
                        connectedImage.OutlineColor(Colors.Green);
                        connectionStatusButtonImage.Source = connectedImage;
                        connectionStatusButtonImage.ToolTip = notConnected;
                        connectionStatusButtonImage.ForceCursor = true;
                        connectDeviceButton.Visibility = Visibility.Visible;
                    }
                    break;

                // The portal-offline state uses the orange light with a white outline and keeps
                // the connect button visible.
                case "portal_offline":
                    {
                        BitmapImage connectedImage = new BitmapImage();
                        connectedImage.BeginInit();
                        connectedImage.UriSource = SavePath.GetUri(@"..\Images\orangelight.png");
                        connectedImage.EndInit();
                        connectionStatusButtonImage.Stretch = Stretch.Uniform;
                        connectedImage.OutlineColor(Colors.White);
                        connectionStatusButtonImage.Source = connectedImage;
                        connectionStatusButtonImage.ToolTip = "Portal Offline";
                        connectionStatusButtonImage.ForceCursor = true;
                        connectDeviceButton.Visibility = Visibility.Visible;
                    }
                    break;

                default:
                    break;
            }
            }));
        }

        /// <summary>
        /// Shows the details of a freshly connected device and loads its setup data.
        /// </summary>
        /// <param name="newProductInfo">The product read from the connected device.</param>
        /// <param name="showOnlyDeviceInfo">Whether only the device information may be shown.</param>
        /// <param name="hardwareReleaseTypeList">The known hardware releases.</param>
        private void displayConnectedDevice(Product newProductInfo, bool showOnlyDeviceInfo, List<ComboBoxBindItem> hardwareReleaseTypeList)
        {
            // One predicate, matching on CalculatedHardwareReleaseID, is shared by the Exists
            // check and every later Find call, so all of them look for the same release.
            Predicate<ComboBoxBindItem> matchesHardwareRelease = h => h.ID == newProductInfo.CalculatedHardwareReleaseID;

            // The connected image is shown first. It is switched back to disconnected below when
            // the release is unknown or when only device information may be shown.
            SetConnectionImage("connected");

            // For an unknown release the method warns, sets BreakOutOfConnectionLoop, shows the
            // disconnected state and returns before any table is read.
            if (!hardwareReleaseTypeList.Exists(matchesHardwareRelease))
            {
                MessageBox.Show(Application.Current.MainWindow, "The hardware release (" + newProductInfo.CalculatedHardwareReleaseID.ToString() + ") was not detected. Please contact your manufacturer!", "Invalid Hardware Release", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                BreakOutOfConnectionLoop = true;
                SetConnectionImage("disconnected");
                return;
            }

            // Exists has already found a match, so Find returns an item and its Description can be
            // used in the label.
            connectionStatusLabel.Content = "Device connected : " + hardwareReleaseTypeList.Find(matchesHardwareRelease).Description;

            // This processes the ProductInfo that was held before this call; newProductInfo has
            // not been stored at this point.
            if (ProductInfo != null)
                ProcessProductDetails(ProductInfo);

            // When only device information may be shown, the method shows the tester tab, sets
            // access and marks LoadCompleted. It then shows one of two warnings, drops the
            // connection and returns without reading the setup table.
            if (showOnlyDeviceInfo)
            {
                testerTabPage.Visibility = Visibility.Visible;
                SetScreenAccess();

                // The login button appears only when the warning label is visible and its text is
                // exactly the portal-not-detected message; in every other case it is hidden.
                if (deviceWarningLabel.Content.ToString() == "Device not detected on the portal" && deviceWarningLabel.IsVisible)
                    loginButton.Visibility = Visibility.Visible;
                else
                    loginButton.Visibility = Visibility.Hidden;

                assignDeviceButton.Visibility = Visibility.Hidden;
                statusLabel.Content = "";
                LoadCompleted = true;

                // A non-null ConnectedDeviceDetails selects the details-mismatch message, and a
                // null value selects the not-detected message.
                if (ConnectedDeviceDetails != null)
                    MessageBox.Show(Application.Current.MainWindow, "The device details does not match the details on the portal. Please contact your service provider.", "Device not legal", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    MessageBox.Show(Application.Current.MainWindow, "The device was not detected on the portal. Please contact your service provider. Please ensure that there is an internet connection present!", "Device not legal", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                // The connection is torn down in order: the loop-break flag is set, Disconnect is
                // called if a connection exists, and the field is nulled so later code sees no
                // connection.
                BreakOutOfConnectionLoop = true;
                if (connectionFactory != null)
                    connectionFactory.Disconnect();
                connectionFactory = null;
                SetConnectionImage("disconnected");
                return;
            }

            // The firmware program number decides visibility. 251 shows the tester tab and hides
            // the file controls, while 247 and 248 show all of them. 252 collapses the file
            // controls only when activatorMapLoaded is set, and any other number collapses the
            // tester tab. Hidden keeps the layout space; Collapsed gives it up.
            switch (newProductInfo.FirmwareProgramNo)
            {
                case 251:
                    testerTabPage.Visibility = Visibility.Visible;
                    fileOpenButton.Visibility = Visibility.Hidden;
                    fileMenu.Visibility = Visibility.Hidden;
                    break;

                case 247:
                case 248:
                    testerTabPage.Visibility = Visibility.Visible;
                    fileOpenButton.Visibility = Visibility.Visible;
                    fileMenu.Visibility = Visibility.Visible;
                    break;

                case 252:
                    testerTabPage.Visibility = Visibility.Visible;
                    if (activatorMapLoaded)
                    {
                        fileOpenButton.Visibility = Visibility.Collapsed;
                        fileMenu.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        fileOpenButton.Visibility = Visibility.Visible;
                        fileMenu.Visibility = Visibility.Visible;
                    }
                    break;

                default:
                    testerTabPage.Visibility = Visibility.Collapsed;
                    fileOpenButton.Visibility = Visibility.Visible;
                    fileMenu.Visibility = Visibility.Visible;
                    break;
            }

            // This read runs on the calling thread, not through the Dispatcher. It relies on
            // connectionFactory still being set, which holds here because the path that nulls it
            // returns above.
            byte[] deviceSetupData = connectionFactory.ReadSetupDataTable();

            // A null read asks whether to retry. No sets BreakOutOfConnectionLoop, Yes leaves the
            // flag unchanged, and both answers return at the next check.
            if (deviceSetupData == null)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (MessageBox.Show(Application.Current.MainWindow, "The setup table data string was not read correctly. Do you want to retry?", "Setup Table Error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        BreakOutOfConnectionLoop = true;
                }));
            }

            // An empty array also ends the method here, but without the retry prompt.
            if (deviceSetupData == null || deviceSetupData.Length == 0)
                return;

            // Both later uses of data check it for null before reading the byte at index 9.
            byte[] data = connectionFactory.ReadRealTimeTable(15);

            // With a map opened offline, the label gets an "(Offline Map Opened)" suffix and
            // LoadData is not called. If the controller panel is visible, ProductInfo is replaced
            // by the new product and the label is rewritten without the suffix.
            // ShowUploadDownloadConfirm then gets true as its first argument only when data[9] is
            // 250.
            if (isMapOpenedOffline)
            {
                SetConnectionImage("connected");
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // IsSerial chooses between the serial port name and a fixed network address
                    // for the label text.
                    if (connectionFactory.IsSerial)
                        connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(matchesHardwareRelease).Description + " on " + connectionFactory.SerialPort.PortName + " (Offline Map Opened)";
                    else
                        connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(matchesHardwareRelease).Description + " on 192.168.4.1 (Offline Map Opened)";

                    if (deviceControllerPanel.IsVisible)
                    {
                        ProductInfo = newProductInfo;

                        if (connectionFactory.IsSerial)
                            connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(matchesHardwareRelease).Description + " on " + connectionFactory.SerialPort.PortName;
                        else
                            connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(matchesHardwareRelease).Description + " on 192.168.4.1";

                        if (data != null && data[9] == 250)
                            ShowUploadDownloadConfirm(true, false, true);
                        else
                            ShowUploadDownloadConfirm(false, false, true);
                    }
                }));
                return;
            }

            // When data[9] is 250 and a product is already shown, the serial numbers decide the
            // outcome. The same serial with the same SoftwareVersion only refreshes the display.
            // The same serial with a different version reloads after a warning. A different
            // serial, a hidden panel or no ProductInfo reloads directly.
            if (data != null && data[9] == 250)
            {
                if (deviceControllerPanel.IsVisible && ProductInfo != null)
                {
                    // The serial string joins the four parts from index 3 down to 0 in decimal
                    // with a dot between them, so parts 1,23,4,5 give "1.23.4.5" and 12,3,4,5
                    // give "12.3.4.5". The comparison below depends only on string equality.
                    var newSerialNumber = newProductInfo.DeviceSerialNumber3.ToString() + "." + newProductInfo.DeviceSerialNumber2.ToString() + "." + newProductInfo.DeviceSerialNumber1.ToString() + "." + newProductInfo.DeviceSerialNumber0.ToString();
                    var currentSerialNumber = ProductInfo.DeviceSerialNumber3.ToString() + "." + ProductInfo.DeviceSerialNumber2.ToString() + "." + ProductInfo.DeviceSerialNumber1.ToString() + "." + ProductInfo.DeviceSerialNumber0.ToString();

                    if (newSerialNumber == currentSerialNumber)
                    {
                        // Only SoftwareVersion is compared here; a difference triggers the reload
                        // below.
                        if (newProductInfo.SoftwareVersion != ProductInfo.SoftwareVersion)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // The connection form is closed and its field nulled before the
                                // message box, so later code does not reuse a closed window.
                                if (ConnectionForm != null)
                                {
                                    ConnectionForm.Close();
                                    ConnectionForm = null;
                                }

                                MessageBox.Show(Application.Current.MainWindow, "The program number differs. The current open map will be auto saved and the new settings be loaded.", "Program number differs", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                LoadData(deviceSetupData, null, null);
                            }));
                            return;
                        }

                        // No reload happens here, and ProductInfo keeps the object held before
                        // this call rather than newProductInfo.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            SetConnectionImage("connected");
                            if (ProductInfo != null)
                            {
                                ProcessProductDetails(ProductInfo);
                                SetScreenAccess();
                            }
                        }));
                        return;
                    }
                }

                this.Dispatcher.Invoke(new Action(() =>
                {
                    LoadData(deviceSetupData, null, null);
                }));
                return;
            }

            // This is evaluated before the Invoke. The connection form is closed only when a
            // product was already loaded; on a first connection it stays open while LoadData runs.
            var closeConnectionForm = ProductInfo != null;
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (closeConnectionForm && ConnectionForm != null)
                {
                    ConnectionForm.Close();
                    ConnectionForm = null;
                }

                LoadData(deviceSetupData, null, null);
            }));
        }

        /// <summary>
        /// Handles the Click event of the connectDeviceButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void connectDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("connectDeviceButton_Click : Entering");

            // On screen 7 a connection is refused until OffloadRestPoint holds non-whitespace
            // text.
            if (SelectedScreenNo == 7 && string.IsNullOrWhiteSpace(this.ProductInfoControl.OffloadRestPoint))
            {
                MessageBox.Show("Offload Rest Point must be set before establishing a connection!", "Connect!",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A new MessageBoxResult is None, so for products without the ELX prompt it never
            // equals Cancel and processLoginResponse is skipped.
            MessageBoxResult avoidReadingElx = new MessageBoxResult();

            try
            {
                // For ELX products the user chooses whether to read settings from the ECU. Cancel
                // sets passworldIndex to 254 and OK sets it to 0.
                if(productSelector.SelectedProductContext != null && productSelector.SelectedProductContext.IsEELX_Product())
                {
                    avoidReadingElx = MessageBox.Show("ELX Smart dash board.\nDo you want to read the settings from the ECU?", "ELX product", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if(avoidReadingElx == MessageBoxResult.Cancel)
                        passworldIndex = 254;
                    else
                        passworldIndex = 0;
                }
                else if (productSelector.SelectedProductContext != null && productSelector.SelectedProductContext.IsEELX_StandardCIP_DT_Product())
                {
                    // The Diesel program number only changes the prompt text; both prompts set
                    // passworldIndex the same way.
                    if (productSelector.SelectedProductContext.FirmwareProgramNo == (int)DeviceManager.Common.ProductInformation.ProductNumbers.ELX_DIESEL_CIP_PROGRAM_NUMBER)
                    {
                        avoidReadingElx = MessageBox.Show("Elx Smart Diesel dash board.\nDo you want to read the settings from the ECU?", "Elx Diesel product", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    }
                    else
                    {

                        avoidReadingElx = MessageBox.Show("Elx Smart CIP dash board.\nDo you want to read the settings from the ECU?", "Elx CIP or DT product", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    }
                    if (avoidReadingElx == MessageBoxResult.Cancel)
                        passworldIndex = 254;
                    else
                        passworldIndex = 0;
                }
                else
                    passworldIndex = 0;

                // Cancel on either ELX prompt calls processLoginResponse with null before the
                // connection starts.
                if (avoidReadingElx == MessageBoxResult.Cancel)
                    processLoginResponse(null);

                // connectClick runs on a thread-pool task through Task.Factory.StartNew, so the UI
                // stays responsive. The await completes when connectClick returns.
                await RunCommandAsync(
                    () => this.connectClick,
                    async x => await Task.Factory.StartNew(() => connectClick()));
            }
            catch (Exception ex)
            {
                DeviceSessionLogger.Instance.Logger.Error("Error on connect click :" + ex.Message);
                // An exception that carries an "Error" entry in Data shows that text; any other
                // exception goes to showError with its message.
                if (ex.Data.Contains("Error"))
                {
                    MessageBox.Show(ex.Data["Error"].ToString(), "Application Error!");
                }
                else
                {
                    showError(ex, ex.Message);
                }
            }
            finally
            {
                DeviceSessionLogger.Instance.Logger.Debug("connectDeviceButton_Click : Finished");
            }
        }

        /// <summary>
        /// Handles the Click event of the assignDeviceButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private async void assignDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("assignDeviceButton_Click : entering");

            try
            {
                // There is no catch here. An exception leaves this async void handler after the
                // finally block has logged the finish.
                await RunCommandAsync(() => this.AssignToggle, async x => await this.AssignToggleAsync());
            }
            finally
            {
                DeviceSessionLogger.Instance.Logger.Debug("assignDeviceButton_Click : finished");
            }
        }

        /// <summary>
        /// Handles the Click event of the acceptButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("acceptButton_Click : entering");

                // There is no try block, so the exit line is logged only when the command
                // completes without throwing.
                await RunCommandAsync(() => this.AcceptToggle, async x => await this.AcceptToggleAsync());

            DeviceSessionLogger.Instance.Logger.Debug("acceptButton_Click : exiting");
        }

        /// <summary>
        /// Backing field for DialogText, the text shown in the dialog bar.
        /// </summary>
        private string _DialogText;
        /// <summary>
        /// The setter raises OnPropertyChanged on every assignment, even when the value is
        /// unchanged, so bound text always refreshes.
        /// </summary>
        public string DialogText { get { return _DialogText; } set { _DialogText = value; OnPropertyChanged(); } }

        /// <summary>
        /// Handles the Click event of the eeziRiderTestButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void eeziRiderTestButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("eeziRiderTestButton_Click : Entering");
            try
            {
                // The wait cursor is restored to Arrow only by the polling thread when it
                // finishes.
                this.Cursor = System.Windows.Input.Cursors.Wait;
                DeviceStatusBit deviceEeziRider;
                DeviceStatusBit deviceELX;
                bool eliuOk;
                // The button text serves as the state. The idle text "eeziRider\nTest Mode" starts
                // a test, and any other text takes the cancel branch.
                if (eeziRiderTestButton.Content.ToString() == "eeziRider\nTest Mode")
                {
                    long hardware;
                    // ReadHardware fills deviceEeziRider and deviceELX through their DW fields;
                    // its return value is not checked on this first read.
                    connectionFactory.ReadHardware(out deviceEeziRider.DW,
                                                    out deviceELX.DW,
                                                    out eliuOk,
                                                    out hardware);
                    
                    // The respond code is read, but its result is discarded.
                    connectionFactory.ReadRespondCode();

                    if (deviceEeziRider.bits.eeziRiderModeSelect == 0)  //Test mode not active
                    {
                        eeziRiderTestButton.Content = "Cancel\nTest Mode";
                        DialogText = "eeziRider test mode active.  Ensure engine is off.  Connect test leads and press the start button.";
                        DialogBar.Visibility = Visibility.Visible;

                        // The poller keeps going while the button text, read through
                        // Dispatcher.Invoke, is not the idle text and count is above zero. At 3
                        // seconds per poll, 50 polls take about 150 seconds plus read time.
                        Thread readCapturingStatusTH = new Thread(delegate ()
                        {
                            // errorCounter counts consecutive failed reads and is reset to 0 by
                            // every successful read.
                            int count = 50;
                            int errorCounter = 0;
                            while (this.Dispatcher.Invoke(new Func<string>(() => eeziRiderTestButton.Content.ToString())) != "eeziRider\nTest Mode" && count > 0)
                            {
                                try
                                {
                                    Thread.Sleep(3000);
                                    this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                    {
                                        // Each poll rewrites the button text and shows the
                                        // remaining count, for example "Timeout 50 before test
                                        // active..." on the first poll.
                                        eeziRiderTestButton.Content = "Cancel\nTest Mode";
                                        DialogText = "Timeout " + count + " before test active...";
                                    })));
                                    var hwStatus = connectionFactory.ReadHardware(out deviceEeziRider.DW,
                                                                                out deviceELX.DW,
                                                                                out eliuOk,
                                                                                out hardware);
                                    if (hwStatus)
                                    {
                                        errorCounter = 0;
                                        // The capturing bit is checked first. If it is clear, a
                                        // mode bit of 0 ends the test: the dialog is cleared and
                                        // hidden, the idle button text is restored, and the loop
                                        // breaks.
                                        if (deviceEeziRider.bits.capturingInputsModeSelect == 1)
                                        {
                                            this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                            {
                                                DialogText = "Capturing data for rider training. Please drive on race ready track!";
                                            })));
                                        }
                                        else if (deviceEeziRider.bits.eeziRiderModeSelect == 0)
                                        {
                                            this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                            {
                                                DialogText = "";
                                                DialogBar.Visibility = Visibility.Hidden;
                                                eeziRiderTestButton.Content = "eeziRider\nTest Mode";
                                            })));
                                            break;
                                        }
                                        else
                                        {
                                            this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                            {
                                                DialogText = "Waiting Capturing data for rider training.";
                                            })));
                                        }
                                    }
                                    else
                                    {
                                        errorCounter++;
                                        this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                        {
                                            DialogText = "Error contacting the ECU, Please wait!...";
                                        })));

                                        // Six consecutive failed reads show two error boxes,
                                        // close the main window and end the polling.
                                        if (errorCounter > 5)
                                        {
                                            this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                            {
                                                MessageBox.Show("Stand Alone Error contacting the ECU", "Equipment Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                MessageBox.Show("Autotune Error contacting the ECU", "Equipment Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                                this.Close();
                                            })));
                                            break;
                                        }
                                    }

                                    // A poll that throws counts against the 50 polls as well,
                                    // in the catch below.
                                    count--;
                                }
                                catch (Exception ex)
                                {
                                    DeviceSessionLogger.Instance.Logger.Error("Error waiting for capturing process. ", ex);
                                    count--;
                                }
                            }

                            // The cursor is reset however the loop ends: by timeout, by the mode
                            // bit, by the error limit or by a change of button text.
                            this.Dispatcher.Invoke((Delegate)(new Action(() =>
                            {
                                this.Cursor = System.Windows.Input.Cursors.Arrow;
                            })));

                            // Both breaks skip the decrement, so count reaches 0 only after all 50
                            // polls are used; only then is the timeout message shown and the
                            // button reset.
                            if (count == 0)
                            {
                                this.Dispatcher.Invoke((Delegate)(new Action(() =>
                                {
                                    MessageBox.Show(Application.Current.MainWindow, "Session timed out, try again.", "Watchdog Timeout", MessageBoxButton.OK, MessageBoxImage.Information);
                                    eeziRiderTestButton.Content = "eeziRider\nTest Mode";
                                    DialogBar.Visibility = Visibility.Hidden;
                                    DialogText = "";
                                })));
                            }
                        });
                        // The UI thread sleeps half a second before the poller starts; its first
                        // hardware read then comes three seconds later.
                        Thread.Sleep(500);
                        readCapturingStatusTH.Start();

                        int result;
                        byte productNumber = 0;
                        // With no ProductInfo, productNumber stays 0 and goes through the same
                        // comparison.
                        if (ProductInfo != null)
                        {
                            productNumber = ProductInfo.CalculatedProductNumber;
                        }

                        // StartTest gets 76 for AUTO_TUN_1 and 72 for every other product number;
                        // its result is stored but not used afterwards.
                        if (productNumber == (int)DeviceManager.Common.ProductInformation.ProductNumbers.AUTO_TUN_1)
                        {
                            result = connectionFactory.StartTest(76);
                        }
                        else
                        {
                            result = connectionFactory.StartTest(72);
                        }
                    }
                }
                else
                {
                    // Clearing readFlag ends the test mode's reading; the loop below awaits one
                    // second at a time, so the UI thread stays free to complete the telemetry
                    // worker. Live values in test mode come from the connection loop, so it is
                    // idle here.
                    readFlag = false;

                    // The dispatcher call comes from the UI thread itself, so the text is set
                    // synchronously before the wait begins.
                    this.Dispatcher.Invoke((Delegate)(new Action(() =>
                    {
                        DialogText = "Canceling test mode please wait...";
                    })));

                    while (readTelemBackground.IsBusy == true)  //Stand Alone Background thread is busy
                    {
                        await Task.Delay(1000);
                    }
                    
                    // The button text is not changed here. The poller restores it when it reads a
                    // mode bit of 0 or runs out of polls.
                    this.Dispatcher.Invoke((Delegate)(new Action(() =>
                    {
                        DialogText = "Test mode canceled";
                        DialogBar.Visibility = Visibility.Hidden;
                    })));

                }
            }
            catch (Exception ex)
            {
                // The message includes the stack trace and is both logged and shown to the user.
                var err = string.Format("Error on eeziRider Test Button Click \n{0}\n{1}", ex.Message, ex.StackTrace);
                DeviceSessionLogger.Instance.Logger.Error(err);
                MessageBox.Show(err);
            }
            finally
            {
                DeviceSessionLogger.Instance.Logger.Debug("eeziRiderTestButton_Click : Exiting");
            }
        }

        /// <summary>
        /// Type 0 enables and shows the upload image and hides the download image, and type 1 does
        /// the reverse. Any other value changes nothing. Each call loads a new BitmapImage from the
        /// images folder.
        /// </summary>
        private void SetGifTypeSource(int type)
        {
            switch (type)
            {
                case 0:
                    {
                        olddownloadButtonImage.IsEnabled = false;
                        oldUploadButtonImage.IsEnabled = true;
                        olddownloadButtonImage.Visibility = System.Windows.Visibility.Hidden;
                        oldUploadButtonImage.Visibility = System.Windows.Visibility.Visible;
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = SavePath.GetUri(@"..\Images\upload_v2.jpg");
                        image.EndInit();
                        oldUploadButtonImage.Source = image;
                    }
                    break;

                case 1:
                    {
                        olddownloadButtonImage.IsEnabled = true;
                        oldUploadButtonImage.IsEnabled = false;
                        olddownloadButtonImage.Visibility = System.Windows.Visibility.Visible;
                        oldUploadButtonImage.Visibility = System.Windows.Visibility.Hidden;
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.UriSource = SavePath.GetUri(@"..\Images\download_v2.jpg");
                        image.EndInit();
                        olddownloadButtonImage.Source = image;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Handles the Click event of the downloadButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void downloadButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("downloadButton_Click : Entering");

            // CloseScreens runs before the try block, so an exception it throws is not handled by
            // this catch.
            CloseScreens();

            try
            {
               await RunCommandAsync(() => this.DownloadToggle, async x => await DownloadToggleAsync());
            }
            catch (Exception ex)
            {
                // The message is shown through this.Invoke. The return inside the catch still lets
                // the finally block run.
                this.Invoke(() => {
                    if (ex.Data.Contains("Error"))
                    {
                        MessageBox.Show(ex.Data["Error"].ToString(), "Application Error!");
                    }
                    else
                    {
                        MessageBox.Show($"Error reading device.\n{ex.Message}", "Exception!");
                    }
                });
                return;
            }
            finally
            {
                DeviceSessionLogger.Instance.Logger.Debug("downloadButton_Click : Exiting");
                // The panels are resized and the cursor reset whether the download succeeded or
                // failed.
                this.resizeScreenPanelsToWindow();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Handles the Click event of the uploadButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void uploadButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("uploadButton_Click : Entering");

            // As with download, the screens are closed before the try block.
            CloseScreens();

            try
            {
                await RunCommandAsync(() => this.UploadToggle, async x => await UploadToggleAsync());
            }
            catch(Exception ex)
            {
                DeviceSessionLogger.Instance.Logger.Error("Error on Upload Button :" + ex.Message, ex);
                if (ex.Data.Contains("Error"))
                {
                    MessageBox.Show(ex.Data["Error"].ToString(), "Application Error!");
                }
                else
                {
                    showError(ex, ex.Message);
                }
                // The status text is set to "Save Failed!" only after the error has been shown.
                setProgressStatusText("Save Failed!");
            }
            finally
            {
                // The variable map read state is restarted in the finally block, so it runs after
                // success and after failure.
                startVariableMapReadState();
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                DeviceSessionLogger.Instance.Logger.Debug("uploadButton_Click : Exiting");
            }
        }

        /// <summary>
        /// Handles the Click event of the printBarcodeButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void printBarcodeButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("printBarcodeButton_Click : Entering");

            try
            {
                // The print is delegated to PrintBarcodeToggleAsync; errors are reported the same
                // way as in the other handlers.
                await RunCommandAsync(() => this.PrintBarcodeToggle, async x => await this.PrintBarcodeToggleAsync());
            }
            catch (Exception ex)
            {
                DeviceSessionLogger.Instance.Logger.Error("Error on Print Barcode Button :" + ex.Message, ex);
                if (ex.Data.Contains("Error"))
                {
                    MessageBox.Show(ex.Data["Error"].ToString(), "Application Error!");
                }
                else
                {
                    showError(ex, ex.Message);
                }
            }
            finally
            {
                DeviceSessionLogger.Instance.Logger.Debug("printBarcodeButton_Click Exiting");
            }
        }

        /// <summary>
        /// Handles the Click event of the uploadFirmwareButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private async void uploadFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceSessionLogger.Instance.Logger.Debug("uploadFirmwareButton_Click : Entering");

            try
            {
                var productNumber = this.ProductContext.CalculatedProgramNumber;
                // isTuneECU decides both the rest-point check below and which write method
                // WriteFirmware calls.
                var isTuneECU = productNumber == (short)ProductNumbers.TUNE_ECU || productNumber == (short)ProductNumbers.EELX_TUNE_ECU;

                // Here only an exactly empty rest point blocks the upgrade; the connect handler
                // also rejects whitespace.
                if (this.ProductInfoControl.OffloadRestPoint == string.Empty && isTuneECU == true)
                {
                    MessageBox.Show("Offload Rest Point must be set before establishing a connection!", "Firmware Upgrade!",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The upgrade continues only when NoticeMapChanged returns true; otherwise only
                // the finally block runs.
                if (eventManager.NoticeMapChanged(this, ProductInfo) == true)
                {
                    // Setting this to false regardless as the button is disabled when doing this anyway
                    setReadMapVersionState(false);

                    // The write runs synchronously inside this local function, and its result is
                    // wrapped in an already completed task. Tune ECU products write offload data;
                    // all other products use WriteIntoECU.
                    Task<int> WriteFirmware()
                    {
                        var failureReason = isTuneECU
                            ? this.connectionFactory.WriteOffLoadData(true)
                            : this.connectionFactory.WriteIntoECU();

                        return Task.FromResult(failureReason);
                    }

                    // Task.Run moves both the RunCommandAsync call and the device write off the UI
                    // thread while the handler awaits the result.
                    var failureReasonFromWriteEcu = await Task.Run(() => this.RunCommandAsync(() => this.UploadToggle, async x => await WriteFirmware()));

                    if (failureReasonFromWriteEcu == 0)  //Success
                    {
                        if (failureReasonFromWriteEcu.Data.Contains("UploadSuccessful") == true)
                        {
                            bool upgradeResult = Convert.ToBoolean(failureReasonFromWriteEcu.Data["UploadSuccessful"]);
                            if (upgradeResult == true)
                            {
                                setProgressStatusText("Firmware Upgraded");
                                MessageBox.Show(this, "Firmware successfully upgraded!", "Upgrade Firmware", MessageBoxButton.OK, MessageBoxImage.Information);
                                showGuide();
                            }
                            else
                            {
                                setProgressStatusText("Failed Firmware Upgrade!");
                                // The failure box is shown before the showError call, so two
                                // messages appear.
                                MessageBox.Show(Application.Current.MainWindow, "Upgrading the firmware failed", "Failed Upgrading the firmware", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                showError(null, "Firmware upgrading has failed");
                            }
                        }
                    }

                    if (failureReasonFromWriteEcu != 0)
                    {
                        if (failureReasonFromWriteEcu.Data["Error"] != null)
                        {
                            // Nonzero results are cast to UploadError. Each handled case shows its
                            // own message, resets the progress bar to 0, sets a failure status and
                            // returns.
                            switch ((UploadError)failureReasonFromWriteEcu)
                            {
                                case UploadError.MissMatchedDevice:
                                    {
                                        ProductInfo = newProductInfo;
                                        connectionFactory.isANewAUSUpload = false;
                                    }
                                    break;

                                case UploadError.DeviceProgramNotSet:
                                    {
                                        MessageBox.Show(this, "Please set the program number in the settings first!", "Program Number Not Set", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                        setProgressBarValue(0);
                                        setProgressStatusText("Please set the program in firmware!");
                                        // A missing program number also opens the settings screen
                                        // so it can be set.
                                        showSettings();
                                        return;
                                    }

                                case UploadError.ConnectionFailure:
                                    {
                                        MessageBox.Show(this, "An application error has occurred whilst communicating to the device. Communication has become corrupted from the application.\nPlease check your connection or \nClose and restart the application!", "Communication Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                        setProgressBarValue(0);
                                        setProgressStatusText("Failed to Upgrade Firmware!");
                                        return;
                                    }
                                case UploadError.HexFileFailure:
                                    {
                                        MessageBox.Show(this, "You did select the correct hex file. Please try again", "Hex File Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                        setProgressBarValue(0);
                                        setProgressStatusText("Failed to Upgrade Firmware!");
                                        return;
                                    }
                                case UploadError.ConnectionFailureDeviceBusy:
                                    {
                                        MessageBox.Show(this, "The device or another process is busy. Please wait or try again", "Other Process Busy", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                        setProgressBarValue(0);
                                        setProgressStatusText("Failed to Upgrade Firmware!");
                                        return;
                                    }

                                default:
                                    {
                                        MessageBox.Show(this, "Generic error writing into the device. Please retry!", "Generic Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                        setProgressBarValue(0);
                                        setProgressStatusText("Failed to Upgrade Firmware!");
                                        return;
                                    }
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, "Generic error writing into the device. Please retry!", "Generic Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            setProgressBarValue(0);
                            setProgressStatusText("Failed to Upgrade Firmware!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DeviceSessionLogger.Instance.Logger.Error("Error on Upload Firmware Button :" + ex.Message, ex);
                if (ex.Data.Contains("Error"))
                {
                    MessageBox.Show(ex.Data["Error"].ToString(), "Application Error!");
                }
                else
                {
                    showError(ex, ex.Message);
                }
            }
            finally
            {
                // clearButtonClicks runs in the finally block after success, failure or an early
                // return.
                clearButtonClicks();
                DeviceSessionLogger.Instance.Logger.Debug("uploadFirmwareButton_Click : Exiting");
            }
        }

        #endregion Events

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Invoke runs SetInternetStatus on the UI thread, whichever thread raises the tick.
            this.Dispatcher.Invoke((Action)(() =>
            {
                this.SetInternetStatus();
            }));
        }

        private void ConnectWithOfflineMapCopy()
        {
            // The file name combines the program number and the software version, so program 247
            // with version 3 looks for "Disconnected_247_3.cal" in OfflineUploadPath.
            var version = this.ProductContext.FirmwareProgramNo.ToString() + "_" + this.ProductContext.SoftwareVersion.ToString();
            var synchPath = SavePath.OfflineUploadPath + "\\Disconnected_" + version + ".cal";
            // The connection is made only when the local file sync is Latest and the file exists;
            // otherwise the method does nothing. The file itself is not opened here.
            if (fileLocalSync.SyncState == LocalFileSyncState.Latest && File.Exists(synchPath))
            {
                DeviceSessionLogger.Instance.Logger.Info("Local copy of map found!");
                // The current cursor is saved so the finally block can restore it, rather than
                // forcing Arrow.
                var cursor = this.Cursor;
                try
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    setProgressStatusText("Connecting to Device...");
                    var unitTypeChanged = false;
                    // The returned connection is not used. The call relies on ProductInfo being
                    // set, and eeziRiderWizardIsInstalled is updated through its out argument.
                    var connection = connectionFactory.Connect(ProductInfo.CalculatedHardwareReleaseID,
                                                            out unitTypeChanged,
                                                            out eeziRiderWizardIsInstalled);
                    // The parameter volatility is set, then there is a 50 ms pause before the
                    // device status is read.
                    connectionFactory.SetVolatilitySPARAM();
                    DelayHelper.Delay(new TimeSpan(0, 0, 0, 0, 50));

                    var productInfoAndStatus = connectionFactory.ReadDeviceStatus(this.ProductContext.SoftwareVersion);

                    // ProductInfo and ECUStatusWrapper are replaced only when the tuple and both
                    // of its items are non-null; otherwise the previous values are kept.
                    if (productInfoAndStatus != null &&
                        productInfoAndStatus.Item1 != null &&
                        productInfoAndStatus.Item2 != null)
                    {
                        ProductInfo = productInfoAndStatus.Item1;
                        ECUStatusWrapper = productInfoAndStatus.Item2;
                    }
                }
                catch (Exception ex)
                {
                    DeviceSessionLogger.Instance.Logger.Error(ex.Message);
                    showError(ex, ex.Message);
                }
                finally
                {
                    // The cursor is restored after an exception as well as on success.
                    this.Cursor = cursor;
                    // The progress text is cleared after both success and failure.
                    setProgressStatusText("");
                }
            }
        }
    }
}
