/*
 * Keeps the main window's shared state and the helpers its other parts call. Button commands go
 * through RunCommandAsync, which holds each command's name in runningCommands while it runs, so a
 * second press of the same button gets a busy result instead of a second run; the Toggle
 * properties read that set. Portal posts and setup-table writes run off the UI thread and reach
 * controls only through Dispatcher.Invoke. Writes set PauseDeviceConnectionThread first, which
 * SyncState reports as Transferring, until startVariableMapReadState clears it. Several properties
 * return this window or ProductInfo, so code naming separate panels, selectors and handlers
 * resolves to this one class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using DeviceManager.WPF.Common;
using DeviceManager.WPF.Entities.ManufacturerDispatchGroup;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.SharedControls.Settings;
using TuningLibrary.BL.SharedControls.UploadDownload;
using TuningLibrary.Common;
using TuningLibrary.Common.Enumaration;

namespace DeviceManager.WPF
{
    /// <summary>
    /// The main window's state and the members its pieces share.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region State

        /// <summary>
        /// Bound view model of the live readings; ResetRealtimeValues zeroes them.
        /// </summary>
        private ApplicationViewModel ApplicationDataViewModel;
        /// <summary>
        /// Internal so DeviceController can read it through the main window; null means no
        /// connection, which GetProductInfo and StartFlashWrite check before use.
        /// </summary>
        internal ConnectionFactory connectionFactory;
        private Product ProductInfo;
        private Product newProductInfo;
        private Member SessionMember;
        /// <summary>
        /// Portal record of the connected device; its DeviceID is what PostDeviceActionAsync sends.
        /// </summary>
        private Device ConnectedDeviceDetails;
        private ManufacturerDispatchGroupDeviceManagerDTO SessionManGroupData;
        /// <summary>
        /// Raw setup table last read from the device; null means none is held, and StartFlashWrite
        /// then reads it before writing.
        /// </summary>
        private byte[] SetupTableData;
        private Thread ConnectionThread;
        private Thread UpdateThread;
        private bool BreakOutOfConnectionLoop;
        private bool ClosingApplication;
        private bool DeviceConnectionLive;
        private bool LoadCompleted;
        /// <summary>
        /// Set by StartFlashWrite before a write and cleared by startVariableMapReadState;
        /// SyncState reads it.
        /// </summary>
        private bool PauseDeviceConnectionThread;
        private bool isMapOpenedOffline;
        private bool activatorMapLoaded;
        private bool readFlag;
        private bool eeziRiderWizardIsInstalled;
        private int PollCounter;
        private int passworldIndex;
        private int SelectedScreenNo;
        private ECUStatus ECUStatusWrapper;
        private Settings SettingsForm;
        private Controls.Login.Login loginWindow;
        private UploadDownload ConfirmUpDownDialog;
        private Controls.DispatchControl.DispatchControl dispatchWindow;
        private Window ConnectionForm;

        /// <summary>Where the dispatch window sends the group: a dealer's e-mail address, or "" for the manufacturer.</summary>
        private string dispatchDestination = "";

        /// <summary>
        /// Names of the commands now running; every read and change locks on the set itself, since
        /// the toggles, RunCommandAsync and clearButtonClicks may reach it from different threads.
        /// </summary>
        private readonly HashSet<string> runningCommands = new HashSet<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Joins to this window

        // The product on screen is ProductInfo, and this window is the panel, selector, view and
        // event handler that the pieces name.
        private MainWindow mainView => this;
        private MainWindow productSelector => this;
        private MainWindow ProductInfoControl => this;
        private MainWindow eventManager => this;
        private MainWindow fileLocalSync => this;
        private Product SelectedProductContext => ProductInfo;
        private Product ProductContext => ProductInfo;
        /// <summary>
        /// Reads the text box at each use, so like any WPF control it must be read on the UI
        /// thread.
        /// </summary>
        private string OffloadRestPoint => offloadRestPointTextBox.Text;

        /// <summary>The offline map copy is in step with the device unless a transfer holds the connection.</summary>
        private LocalFileSyncState SyncState => PauseDeviceConnectionThread ? LocalFileSyncState.Transferring : LocalFileSyncState.Latest;

        /// <summary>
        /// Calling it reconnects the device through ReconnectDevice.
        /// </summary>
        private Action connectClick => ReconnectDevice;

        // A command is running while its name is held by RunCommandAsync.
        public bool ActivationToggle => IsRunning(nameof(ActivationToggle));
        /// <summary>
        /// nameof gives the property's own name, the same string RunCommandAsync takes from a
        /// lambda such as () =&gt; AssignToggle, so each toggle is true exactly while its command
        /// runs.
        /// </summary>
        public bool AssignToggle => IsRunning(nameof(AssignToggle));
        public bool AcceptToggle => IsRunning(nameof(AcceptToggle));
        public bool DownloadToggle => IsRunning(nameof(DownloadToggle));
        public bool UploadToggle => IsRunning(nameof(UploadToggle));
        public bool PrintBarcodeToggle => IsRunning(nameof(PrintBarcodeToggle));

        /// <summary>
        /// The test mode's telemetry worker, which the test-mode cancel waits on; nothing starts it,
        /// as live values in test mode come from the connection loop while the tester tab shows.
        /// </summary>
        private readonly BackgroundWorker readTelemBackground = new BackgroundWorker();

        #endregion

        #region Commands

        private bool IsRunning(string command)
        {
            lock (runningCommands)
            {
                return runningCommands.Contains(command);
            }
        }

        /// <summary>
        /// Runs the action unless the command its first lambda names is running already; a second
        /// run meanwhile does nothing and answers ConnectionFailureDeviceBusy.
        /// </summary>
        public async Task<CommandResult> RunCommandAsync(Expression<Func<object>> command, Func<object, Task<int>> action)
        {
            // A lambda returning a bool as object, such as () => UploadToggle, has a Convert node
            // around the member access; unwrapping it leaves the member whose name becomes the
            // key. The lambda must name a field or property, or the cast below throws.
            System.Linq.Expressions.Expression body = command.Body is UnaryExpression conversion ? conversion.Operand : command.Body;
            string name = ((MemberExpression)body).Member.Name;
            lock (runningCommands)
            {
                // Add returns false when the name is already held, so the action is never called
                // and the caller gets ConnectionFailureDeviceBusy at once.
                if (!runningCommands.Add(name))
                {
                    return new CommandResult((int)UploadError.ConnectionFailureDeviceBusy);
                }
            }
            try
            {
                // The action gets the name as its argument and its int becomes the result code; an
                // exception from it passes on to the caller after finally frees the name, so the
                // command can run again.
                return new CommandResult(await action(name));
            }
            finally
            {
                lock (runningCommands)
                {
                    runningCommands.Remove(name);
                }
            }
        }

        /// <summary>
        /// For actions with no code of their own: finishing without an exception counts as 0, a
        /// success result with UploadSuccessful in Data.
        /// </summary>
        public Task<CommandResult> RunCommandAsync(Expression<Func<object>> command, Func<object, Task> action)
        {
            return RunCommandAsync(command, async x =>
            {
                await action(x);
                return 0;
            });
        }

        /// <summary>Ends every command's run and offers the read button again.</summary>
        private void clearButtonClicks()
        {
            lock (runningCommands)
            {
                // Only the names are dropped: actions still running go on, and the same command
                // can start again before they finish.
                runningCommands.Clear();
            }
            setReadMapVersionState(true);
        }

        /// <summary>
        /// The three portal steps differ only in the controller action named in the URL and the
        /// text shown on success.
        /// </summary>
        private Task ActivationToggleAsync()
        {
            return PostDeviceActionAsync("activateDevice", "The device was activated successfully.");
        }

        private Task AssignToggleAsync()
        {
            return PostDeviceActionAsync("assignDevice", "The device was assigned successfully.");
        }

        private Task AcceptToggleAsync()
        {
            return PostDeviceActionAsync("acceptDevice", "The device was accepted successfully.");
        }

        /// <summary>
        /// Posts the connected device's step to the portal, as the tests are completed, then
        /// refreshes the record and the screen access, or shows the portal's reason.
        /// </summary>
        private Task PostDeviceActionAsync(string action, string successMessage)
        {
            // WebClient blocks, so the whole post runs on a pool thread and only the handling of
            // the answer goes back to the dispatcher.
            return Task.Run(() =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        // Json.NET writes the ExpandoObject as a plain JSON object with these
                        // three properties.
                        dynamic sendObject = new ExpandoObject();
                        sendObject.deviceID = ConnectedDeviceDetails.DeviceID;
                        sendObject.memberID = SessionMember.MemberID;
                        // ChangeSetNo and DevelopmentNo are joined with no separator: with
                        // ReleaseVersion 3.1, ChangeSetNo 250 and DevelopmentNo 7 the text ends
                        // "Device Manager V3.1.2507".
                        sendObject.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add("apikey", appAPIKey);
                        client.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                        // POSTs to PortalURL/softwarecontroller/ plus the action; WebClient throws
                        // on an error status or when no answer comes, which the catch below shows.
                        var responseData = client.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/" + action), "POST", JsonConvert.SerializeObject(sendObject));
                        ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(responseData);

                        // Refreshing the record and the screen access and showing the message box
                        // all touch controls, so this waits for the UI thread.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            if (resultData.Success)
                            {
                                // Reloads the device record by the connected product's serial,
                                // board serial and hardware release, so SetScreenAccess works from
                                // the state the portal now holds.
                                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);
                                SetScreenAccess();
                                MessageBox.Show(Application.Current.MainWindow, successMessage, "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                            else
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device was not updated. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }));
                    }
                }
                catch (Exception e)
                {
                    // Every failure, from the network to bad JSON, is logged and shown here, so
                    // the returned task always completes without a fault.
                    this.Dispatcher.Invoke(new Action(() => showError(e, "An error occured updating the device on the portal.")));
                }
            });
        }

        private Task DownloadToggleAsync()
        {
            // Returns a finished task, so RunCommandAsync frees the command's name as soon as
            // DownloadConfirm returns; GIF type 1 is set for a download, 0 for the upload below.
            SetGifTypeSource(1);
            DownloadConfirm();
            return Task.CompletedTask;
        }

        private Task UploadToggleAsync()
        {
            SetGifTypeSource(0);
            UploadConfirm(false, false);
            return Task.CompletedTask;
        }

        /// <summary>Prints the connected device's serial number as a Code 128 barcode with its text.</summary>
        private Task PrintBarcodeToggleAsync()
        {
            string serialNumber = ProductInfo.CalculatedSerialNo;
            // Bars gives one digit per bar or space, each a width in modules, starting with a bar;
            // Encode adds the start, check and stop symbols around the serial.
            string bars = Code128.Bars(Code128.Encode(serialNumber));
            const double moduleWidth = 2d;
            // The canvas width is the sum of all module widths at two units each.
            var barcode = new Canvas { Width = bars.Sum(w => w - '0') * moduleWidth, Height = 60d, Margin = new Thickness(20d, 0d, 20d, 0d), HorizontalAlignment = HorizontalAlignment.Left };
            double x = 0;
            for (int i = 0; i < bars.Length; i++)
            {
                // Widths "2113" draw a 4-unit bar at 0, skip a 2-unit space, draw a 2-unit bar at
                // 6 and end with a 6-unit space, so x reaches 14.
                double width = (bars[i] - '0') * moduleWidth;
                // Even places are bars, odd places the spaces between them.
                if (i % 2 == 0)
                {
                    var bar = new Rectangle { Width = width, Height = barcode.Height, Fill = Brushes.Black };
                    Canvas.SetLeft(bar, x);
                    barcode.Children.Add(bar);
                }
                x += width;
            }

            FlowDocument flowDocument = new FlowDocument();
            flowDocument.Blocks.Add(new BlockUIContainer(barcode));
            flowDocument.Blocks.Add(new Paragraph(new Run(serialNumber)));
            flowDocument.FontFamily = new FontFamily("Calibri");
            flowDocument.FontSize = 10d;

            PrintDialog printDialog = new PrintDialog();
            // ShowDialog returns a nullable bool; anything but true, such as a cancel, prints
            // nothing and leaves the status text as it was.
            if (printDialog.ShowDialog() == true)
            {
                flowDocument.PagePadding = new Thickness(25d, 25d, 25d, 25d);
                flowDocument.ColumnGap = 0;
                // Setting the column width to the printable width keeps the document in one column
                // instead of the flow document's narrower default columns.
                flowDocument.ColumnWidth = printDialog.PrintableAreaWidth;
                printDialog.PrintDocument(((IDocumentPaginatorSource)flowDocument).DocumentPaginator, "Printing barcode...");
                // Set directly, so this method must run on the UI thread, as the print dialog
                // must.
                statusLabel.Content = "Barcode printed.";
            }
            return Task.CompletedTask;
        }

        #endregion

        #region Window helpers

        private void Invoke(Action action)
        {
            // Synchronous: the caller waits until the action has run on the UI thread.
            Dispatcher.Invoke(action);
        }

        private void showError(Exception ex, string message)
        {
            // Logged before the box is shown, as the box blocks until it is closed.
            DeviceSessionLogger.Instance.Logger.Error(message, ex);
            Dialog.MsgBox.Show(ex, message);
        }

        /// <summary>
        /// Called with no argument from a property, the compiler fills in that property's name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// These setters use Dispatcher.Invoke so workers can call them; each waits for the UI
        /// thread to apply the value.
        /// </summary>
        private void setProgressStatusText(string text)
        {
            Dispatcher.Invoke(new Action(() => statusLabel.Content = text));
        }

        private void setProgressBarValue(int value)
        {
            Dispatcher.Invoke(new Action(() => statusProgressBar.Value = value));
        }

        /// <summary>The read (upload to PC) button is offered only while no write holds the device.</summary>
        private void setReadMapVersionState(bool enabled)
        {
            Dispatcher.Invoke(new Action(() => uploadButton.IsEnabled = enabled));
        }

        private void startVariableMapReadState()
        {
            // Undoes StartFlashWrite's pause and offers the read button again.
            PauseDeviceConnectionThread = false;
            setReadMapVersionState(true);
        }

        private void showSettings()
        {
            // Reuses the menu handlers with this window as sender and empty event arguments.
            MenuItem_Settings_Click(this, new RoutedEventArgs());
        }

        private void showGuide()
        {
            menuAbout_Click(this, new RoutedEventArgs());
        }

        private void processLoginResponse(Member member)
        {
            SetSessionLoginDetails(member, "");
        }

        /// <summary>Asks before a write that would overwrite the device's map; true to go on.</summary>
        private bool NoticeMapChanged(Window owner, Product product)
        {
            // Only Yes continues; No returns false.
            return MessageBox.Show(owner, "Upgrading the firmware of device " + product.CalculatedSerialNo + " overwrites the map it holds. Do you want to continue?", "Upgrade Firmware", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>Closes the open device dialogs before an upload or download.</summary>
        private void CloseScreens()
        {
            if (ConnectionForm != null)
            {
                // The fields are set to null after closing so later checks see no open dialog.
                ConnectionForm.Close();
                ConnectionForm = null;
            }
            if (dispatchWindow != null)
            {
                dispatchWindow.Close();
                dispatchWindow = null;
            }
        }

        /// <summary>Fits five digital panels to a row of the window.</summary>
        private void resizeScreenPanelsToWindow()
        {
            // A maximized window's Width still holds its restored size, so the work area width is
            // used instead. At 1280 the item width is (1280 - 60) / 5 = 244; at 600 it would be
            // 108 and is raised to 120.
            double width = WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Width : Width;
            digitalPanelsWrap.ItemWidth = Math.Max(120d, (width - 60d) / 5d);
        }

        private void ResetRealtimeValues()
        {
            // Zeroes all fifteen live readings, so the panels show no stale values.
            ApplicationDataViewModel.RPM = 0;
            ApplicationDataViewModel.Speed = 0;
            ApplicationDataViewModel.Map = 0;
            ApplicationDataViewModel.ThrottleTPS = 0;
            ApplicationDataViewModel.Lambda = 0;
            ApplicationDataViewModel.WaterTemperature = 0;
            ApplicationDataViewModel.AirTemperature = 0;
            ApplicationDataViewModel.POT = 0;
            ApplicationDataViewModel.Battery = 0;
            ApplicationDataViewModel.Altitude = 0;
            ApplicationDataViewModel.FuelPressure = 0;
            ApplicationDataViewModel.DownSwitch = 0;
            ApplicationDataViewModel.UpSwitch = 0;
            ApplicationDataViewModel.PedalTPS = 0;
            ApplicationDataViewModel.ErrorCode = 0;
        }

        /// <summary>Empties what ProcessProductDetails, ProcessSetupTable and SetScreenAccess fill, and drops the held setup table.</summary>
        private void ClearControlsToDefaults()
        {
            foreach (TextBox textBox in new[] { deviceSerialNumberTextBox, boardSerialNumberTextBox, hardwareReleaseTextBox, productReleaseTextBox, creditsTextBox, programRestrictionTextBox, productNumberTextBox, programNumberTextBox, versionTextBox, brandCodeTextBox, deviceHardwareStatusTextBox, flashMemoryTextBox, deviceStatusTextBox, batchNoTextBox, boardDateTextBox })
            {
                textBox.Text = "";
            }
            // Hidden keeps the labels' room in the layout, while the warning is Collapsed and
            // takes no room.
            sponsoredDeviceLabel.Visibility = Visibility.Hidden;
            bootloaderLabel.Visibility = Visibility.Hidden;
            deviceWarningLabel.Visibility = Visibility.Collapsed;
            deviceWarningLabel.Content = "";
            // With no table held, the next StartFlashWrite reads a fresh one from the device.
            SetupTableData = null;
        }

        /// <summary>One check of the portal; unreachable shows the portal offline, reachable the connection's own state.</summary>
        private void CheckInternetConnection()
        {
            try
            {
                var request = WebRequest.Create(ApplicationBranding.PortalURL + "/");
                // Three seconds at most; GetResponse throws on a timeout or an error status, and
                // the using disposes the response at once, as only reaching the portal matters.
                request.Timeout = 3000;
                using (request.GetResponse())
                {
                }
                // The portal answered, so the image shows the device connection's state instead.
                SetConnectionImage(DeviceConnectionLive ? "connected" : "disconnected");
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("The portal could not be reached. Error: " + ex.Message);
                SetConnectionImage("portal_offline");
            }
        }

        private void SetInternetStatus()
        {
            // Runs one synchronous check, so the calling thread can wait up to the request's
            // timeout.
            CheckInternetConnection();
        }

        #endregion

        #region Device writes

        public void StartDeviceClassification()
        {
            // Dispatches to the UI thread and waits, because StartFlashWrite shows the loading
            // panel; DoDeviceClassification and CloneDevice call StartFlashWrite directly and so
            // must run on the UI thread.
            Dispatcher.Invoke(new Action(DoDeviceClassification));
        }

        public void DoDeviceClassification()
        {
            StartFlashWrite(CommandType.DeviceClassification);
        }

        public void CloneDevice()
        {
            StartFlashWrite(CommandType.CloneWrite);
        }

        /// <summary>
        /// Writes the setup table as the command type on a worker behind the loading panel, as
        /// DownloadConfirm does; the table is read from the device when none is held.
        /// </summary>
        private void StartFlashWrite(CommandType cmdType)
        {
            // Paused before the worker starts so SyncState reports Transferring for the whole
            // write; this method does not clear it.
            PauseDeviceConnectionThread = true;
            loadingPleaseWaitPanel.Visibility = Visibility.Visible;
            BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.DoWork += (obj, e) =>
            {
                // Reads the table only when none is held and a connection exists; with neither,
                // FlashWrite is still called while SetupTableData is null.
                if (SetupTableData == null && connectionFactory != null)
                {
                    SetupTableData = connectionFactory.ReadSetupDataTable();
                }
                FlashWrite(cmdType);
            };
            // WorkerCompleted runs on the UI thread after the write; an exception in DoWork
            // arrives there as the event's Error instead of being thrown.
            bw.RunWorkerCompleted += WorkerCompleted;
            bw.RunWorkerAsync();
        }

        /// <summary>The named parameter values (TuneFile, VariantFile) the connected device holds.</summary>
        private Task<Dictionary<string, long>> GetProductInfo(Product product)
        {
            // Copied before Task.Run so the worker uses the connection present at call time.
            var connection = connectionFactory;
            // No product or no connection gives an empty dictionary, so neither key is present.
            return Task.Run(() => product == null || connection == null ? new Dictionary<string, long>() : connection.ReadParameterValues());
        }

        #endregion
    }
}
