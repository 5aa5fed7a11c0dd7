/*
 * Drives four device workflows from the main window: dispatching the session's device group,
 * saving the setup table back to the device, marking a device as received, and completing a test
 * after confirmation. Each workflow shows the loading panel through Dispatcher.Invoke, does its
 * slow work in a BackgroundWorker handled on completion by WorkerCompleted, and sends results back
 * to the UI thread through Dispatcher.Invoke. The portal calls post JSON with the member ID and a
 * software details string, then act on the Success flag of the returned ResponseDTO.
 * SendManufacturerDispatchGroup passes the destination to its task through the dispatchDestination
 * field, and the setup table save pauses the device connection thread through
 * PauseDeviceConnectionThread.
 */
#region Includes

using System;
using System.Threading;
using System.Net.Http;
using System.Windows;
using System.Dynamic;
using System.Net;
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Printing;


using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TuningLibrary.BL;
using TuningLibrary.BL.Enum;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Portal;



using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Controls.Confirmation;
using DeviceManager.WPF.Controls.DispatchControl;

#endregion

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        #region Dispatch Device Methods
        
        /// <summary>
        /// Builds a printable report of the session group's serial numbers and asks the user to
        /// print it. The portal is only contacted after the print dialog returns true, so
        /// cancelling prints nothing and dispatches nothing. With toDealer true, a null
        /// dealerEmailAddress throws on Trim and ends in the catch below.
        /// </summary>
        private void SendManufacturerDispatchGroup(string dealerEmailAddress, bool toDealer)
        {
            try
            {
                // The background task reads this field, not a parameter, so it must be set before
                // the worker starts. When toDealer is false the address is ignored and an empty
                // string is stored.
                this.dispatchDestination = toDealer ? dealerEmailAddress.Trim() : "";

                #region Backgroundworker Started

                // Dispatcher.Invoke waits until the UI thread has applied the change, and when the
                // caller is already on the UI thread it runs inline.
                Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Dispatching group...";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                #endregion

                #region Print Dispatch Order

                FlowDocument flowDocument = new FlowDocument();

                // The pack URI loads the logo from the application assembly's resources, not from
                // disk.
                var imageSource = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/ReportLogo.png"));

                System.Windows.Controls.Image image = new System.Windows.Controls.Image { Source = imageSource, Width = 250d };

                BlockUIContainer blockImage = new BlockUIContainer(image);

                flowDocument.Blocks.Add(blockImage);

                flowDocument.Blocks.Add(new Paragraph(new Run("The follow device serial numbers must included in this dispatch order to TalvaTra:")));

                // Numbering starts at 1, so three serials print as "1. a", "2. b" and "3. c".
                int i = 1;

                // An empty list still produces a report, ending with "Total Devices: 0".
                foreach (string serialNumber in this.SessionManGroupData.DeviceSerialNumbers)
                {
                    flowDocument.Blocks.Add(new Paragraph(new Run(i.ToString() + ". " + serialNumber.ToString())));

                    i++;
                }

                flowDocument.Blocks.Add(new Paragraph(new Run("==========================================================================")));

                flowDocument.Blocks.Add(new Paragraph(new Run("Total Devices: " + this.SessionManGroupData.DeviceSerialNumbers.Count.ToString())));

                flowDocument.Blocks.Add(new Paragraph(new Run("Member (Serialiser): " + this.SessionMember.FirstName + " " + this.SessionMember.LastName)));

                flowDocument.FontFamily = new System.Windows.Media.FontFamily("Calibri");
                flowDocument.TextAlignment = TextAlignment.Left;
                flowDocument.FontSize = 10d;
                flowDocument.Name = "FlowDoc";

                flowDocument.PagePadding = new Thickness(25d, 25d, 25d, 25d);

                IDocumentPaginatorSource document = flowDocument;

                PrintDialog printDialog = new PrintDialog();

                if (printDialog.ShowDialog() == true)
                {
                    // A4 is written into the print ticket after the user confirms, so it replaces
                    // any paper size picked in the dialog.
                    printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);

                    flowDocument.PagePadding = new Thickness(25d, 25d, 25d, 25d);
                    flowDocument.ColumnGap = 0;
                    // A FlowDocument lays out several columns on a wide page by default. Setting
                    // the column width to the printable width keeps the report in a single column.
                    flowDocument.ColumnWidth = printDialog.PrintableAreaWidth;

                    // Printing runs synchronously on this thread, so the document has been handed
                    // to the printer before the dispatch post is started. "Printing..." is the job
                    // description shown in the print queue.
                    printDialog.PrintDocument(document.DocumentPaginator, "Printing...");

                    // The portal post runs off the calling thread. Exceptions inside the task are
                    // caught by the task itself, not by the catch in this method.
                    BackgroundWorker thread = new BackgroundWorker() { WorkerReportsProgress = true };

                    thread.DoWork += (obj, e) =>
                    {
                        #region BackgroundWorker Begun

                        this.SendManufacturerDispatchGroupTask();

                        #endregion
                    };

                    // The same WorkerCompleted handler is shared by every worker in this file.
                    thread.RunWorkerCompleted += WorkerCompleted;

                    thread.RunWorkerAsync();
                }
                else
                {
                    // Cancel path: the user is told that printing is required for dispatch, and
                    // the panel is hidden because no worker will run.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        #region Backgroundworker Started

                        MessageBox.Show(Application.Current.MainWindow, "The group was not dispatched. Please print the report to dispatch the selected group!", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);

                        this.loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;

                        #endregion
                    }));
                }

                #endregion
            }
            catch (System.Exception ex)
            {
                #region Exception

                // Covers failures while building or printing the report, and a null dealer
                // address. The panel is hidden here because no worker was started.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the group.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                    this.loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));

                // ex.ToString() logs the stack trace as well as the message.
                TuningFactory.LogError("An error occured dispatching the device. Error: " + ex.ToString());

                #endregion
            }
        }

        /// <summary>
        /// Runs on the worker thread. It posts the member ID, the destination stored by
        /// SendManufacturerDispatchGroup and the software details to the portal. On success it
        /// refreshes the dispatch list, the connected device details and the menu access. On
        /// failure it shows dispatchWindow again with the server's reason. All UI work goes through
        /// Dispatcher.Invoke because this code is not on the UI thread.
        /// </summary>
        public void SendManufacturerDispatchGroupTask()
        {
            try
            {
                using (WebClient request = new WebClient())
                {
                    #region Establish Web Request

                    //Make the request data
                    dynamic requestData = new ExpandoObject();
                    requestData.memberID = this.SessionMember.MemberID;
                    // "" sends the group to the manufacturer, an e-mail address to that dealer.
                    requestData.dealerEmailAddress = this.dispatchDestination;
                    // The change set and development numbers are joined with no separator. For
                    // example, TunerName "T", ReleaseVersion "2.1", ChangeSetNo 45 and
                    // DevelopmentNo 3 give "T Device Manager V2.1.453".
                    requestData.softwareDetails = this.ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

                    // Each property assigned to the ExpandoObject becomes a JSON field with the
                    // same name, for example
                    // {"memberID":...,"dealerEmailAddress":"","softwareDetails":"..."}.
                    string jsonData = JsonConvert.SerializeObject(requestData);

                    //Specify the content type and charset
                    request.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                    //Set the authorization header
                    request.Headers.Add("apikey", appAPIKey);
                    // appAuthKey is sent as it stands after the "Basic " prefix, and the API key
                    // goes in its own header.
                    request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                    //Post the JSON to the API
                    string responseData = request.UploadString(this.ApplicationBranding.PortalURL + "/softwarecontroller/sendManufacturerDispatchGroup", "POST", jsonData);

                    //Deserialize the JSON to display
                    TuningLibrary.BL.Entities.Security.ResponseDTO resultData = JsonConvert.DeserializeObject<TuningLibrary.BL.Entities.Security.ResponseDTO>(responseData);

                    #endregion

                    #region Backgroundworker Completed

                    // The response is parsed on the worker thread, and only the UI reaction is
                    // marshalled.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {
                            #region Success

                            MessageBox.Show(Application.Current.MainWindow, "The group was successfully marked as dispatched.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                            this.ListManufacturerDispatchGroupData();

                            // The connected device details are re-read only when ProductInfo is
                            // set, so a dispatch with no device attached skips this refresh.
                            if (ProductInfo != null)
                            {
                                this.GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);
                            }

                            //Set the device testing menu items
                            this.SetScreenAccess();

                            #endregion
                        }
                        else
                        {
                            #region Error

                            // The dispatch window is shown again so the user can retry, before the
                            // error naming the server's Message appears.
                            this.dispatchWindow.Show();

                            MessageBox.Show(Application.Current.MainWindow, "The was not dispathed successfully. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                            #endregion
                        }
                    }));

                    #endregion
                }
            }
            catch (System.Exception ex)
            {
                #region Exception

                // WebClient throws a WebException on a non-success HTTP status, and such errors
                // land here along with JSON parse failures. On this path dispatchWindow is not
                // shown again.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the group.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                TuningFactory.LogError("An error occured dispatching the group. Error: " + ex.ToString());

                #endregion
            }
        }

        #endregion

        #region Save Device Graphs Only Methods

        /// <summary>
        /// Sets the pause flag, then sleeps 250 ms on the calling thread before starting the
        /// worker, so the connection thread has that interval to see the flag before serial writes
        /// begin. If the worker starts, DeviceOnlyGraphsSaveOperation resets the flag.
        /// </summary>
        public void DeviceOnlyGraphsSave()
        {
            try
            {
                this.PauseDeviceConnectionThread = true;

                Thread.Sleep(250);

                #region Backgroundworker Started

                Dispatcher.Invoke(new Action(() =>
                {
                    this.statusLabel.Content = "Saving device graphs only...";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                #endregion

                #region Backgroundworker Ran

                BackgroundWorker thread = new BackgroundWorker();

                thread.DoWork += (obj, e) =>
                {
                    #region BackgroundWorker Begun

                    DeviceOnlyGraphsSaveOperation();

                    #endregion
                };

                thread.RunWorkerCompleted += WorkerCompleted;

                thread.RunWorkerAsync();

                #endregion
            }
            catch (System.Exception ex)
            {
                // The flag is reset here only when setting up the worker fails. Only ex.Message is
                // logged, not the stack trace.
                this.PauseDeviceConnectionThread = false;

                #region Exception

                TuningFactory.LogError("An error occured during the device only graphs save methods. Error: " + ex.Message);

                #endregion
            }
        }

        /// <summary>
        /// Runs on the worker thread. It decodes SetupTableData, clears the three password fields,
        /// serializes the table again, replaces its first byte and sends it as a FlashWrite
        /// command. If connectionFactory is null, nothing is written and only the pause flag is
        /// reset.
        /// </summary>
        public void DeviceOnlyGraphsSaveOperation()
        {
            try
            {
                #region Backup

                #region Backgroundworker Started

                Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Creating backup file...";
                }));

                #endregion

                #endregion

                if (this.connectionFactory != null)
                {
                    #region Save (Setup)
                    
                    // The flag is set again here with its own 200 ms wait, so this method also
                    // pauses the connection thread when it is called without DeviceOnlyGraphsSave.
                    this.PauseDeviceConnectionThread = true;

                    Thread.Sleep(200);

                    #region Backgroundworker Started

                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.loadingPleaseWaitPanelText.Text = "Saving to device...";
                    }));

                    #endregion

                    // SetupTableData must hold bytes that ReadSetupTableFromByte can decode; a
                    // failure ends in the catch, which resumes the connection thread.
                    SetupTable setup = DeviceMethods.ReadSetupTableFromByte(this.SetupTableData);

                    // All three password fields are zero in the table written to the device.
                    setup.Password1 = 0;
                    setup.Password2 = 0;
                    setup.Password3 = 0;

                    byte[] tableData = DeviceMethods.CreateSetupTableByteArray(setup, false);

                    // The first byte is set to 0xF6 before sending, and the reply check below
                    // compares against this byte through command.CommandData[0].
                    tableData[0] = 0xF6;

                    Command command = new Command(CommandType.FlashWrite, tableData);

                    // WriteToSerial gets the Bluetooth device and delay from the view model and
                    // returns the device's reply bytes.
                    byte[] returnData = this.connectionFactory.WriteToSerial(command, this.ApplicationDataViewModel.BluetoothDevice, this.ApplicationDataViewModel.BluetoothDeviceDelay);

                    // Success means a non-empty reply whose first byte echoes the sent first byte.
                    // For example, a reply starting 0xF6 passes, while null, empty or any other
                    // first byte counts as failure.
                    if (returnData != null && returnData.Length != 0 && returnData[0] == command.CommandData[0])
                    {
                        #region Backgroundworker Completed

                        Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                            this.statusLabel.Content = "Save was successful.";

                            this.SetConnectionImage("connected");
                        }));

                        #endregion

                        // Pending commands are cleared only after a confirmed write. On failure
                        // they are kept.
                        this.commands.Clear();
                    }
                    else
                    {
                        #region Backgroundworker Completed

                        Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                            this.statusLabel.Content = "Save was not successful.";

                            this.SetConnectionImage("pending");
                        }));

                        #endregion
                    }
                    
                    #region Backgroundworker Started

                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.loadingPleaseWaitPanelText.Text = "Updating display...";
                    }));

                    #endregion

                    #region Backgroundworker Started

                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.loadingPleaseWaitPanelText.Text = "Completing...";
                    }));

                    #endregion
                    
                    #endregion
                }

                // The connection thread is resumed here, and also in the catch below, whether or
                // not there was a connection to save to.
                this.PauseDeviceConnectionThread = false;
            }
            catch (System.Exception ex)
            {
                // Resumes the connection thread and hides the loading panel on failure, so the
                // device connection is not left paused after an exception.
                this.PauseDeviceConnectionThread = false;

                #region Exception

                TuningFactory.LogError("An error occured device only graphs save. Error: " + ex.ToString());

                #endregion

                Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
        }

        #endregion

        #region Perform Receive Device Methods

        /// <summary>
        /// Shows the panel and runs PerformReceiveDeviceTask on a worker. A failure while starting
        /// the worker is only logged.
        /// </summary>
        private void PerformReceiveDevice()
        {
            try
            {
                #region Backgroundworker Started

                Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Receiving device...";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                #endregion

                BackgroundWorker thread = new BackgroundWorker() { WorkerReportsProgress = true };

                thread.DoWork += (obj, e) =>
                {
                    #region BackgroundWorker Begun

                    this.PerformReceiveDeviceTask();

                    #endregion
                };

                thread.RunWorkerCompleted += WorkerCompleted;

                thread.RunWorkerAsync();
            }
            catch (System.Exception ex)
            {
                #region Exception

                TuningFactory.LogError("An error occured receiving the device. Error: " + ex.ToString());

                #endregion
            }
        }
        
        /// <summary>
        /// Posts the connected device ID, the member ID and the software details to the receive
        /// endpoint. On success the server's Message is passed to GetConnectedDeviceDetails as the
        /// board serial, in place of ProductInfo's calculated board serial, and then menu access is
        /// reset.
        /// </summary>
        public void PerformReceiveDeviceTask()
        {
            try
            {
                using (WebClient request = new WebClient())
                {
                    #region Establish Web Request

                    //Make the request data
                    dynamic requestData = new ExpandoObject();
                    // ConnectedDeviceDetails must be set. If it is null, the
                    // NullReferenceException ends in the catch, which shows the generic error.
                    requestData.deviceID = this.ConnectedDeviceDetails.DeviceID;
                    requestData.memberID = this.SessionMember.MemberID;
                    requestData.softwareDetails = this.ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

                    string jsonData = JsonConvert.SerializeObject(requestData);

                    //Specify the content type and charset
                    request.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                    //Set the authorization header
                    request.Headers.Add("apikey", appAPIKey);
                    request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                    //Post the JSON to the API
                    string responseData = request.UploadString(this.ApplicationBranding.PortalURL + "/softwarecontroller/receiveDevice", "POST", jsonData);

                    //Deserialize the JSON to display
                    TuningLibrary.BL.Entities.Security.ResponseDTO resultData = JsonConvert.DeserializeObject<TuningLibrary.BL.Entities.Security.ResponseDTO>(responseData);

                    #endregion

                    #region Backgroundworker Completed

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {
                            #region Success

                            // Unlike the dispatch path, ProductInfo is not checked for null before
                            // it is used here.
                            this.GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, resultData.Message, ProductInfo.CalculatedHardwareReleaseID);

                            //Set the device testing menu items
                            this.SetScreenAccess();

                            #endregion
                        }
                        else
                        {
                            #region Error

                            MessageBox.Show(Application.Current.MainWindow, "The device was not marked as received. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                            #endregion
                        }
                    }));

                    #endregion
                }
            }
            catch (System.Exception ex)
            {
                #region Exception

                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured receiving the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                TuningFactory.LogError("An error occured receiving the device. Error: " + ex.ToString());

                #endregion
            }
        }
        
        #endregion

        #region Complete TalvaTra Test Methods

        /// <summary>
        /// Opens a modal confirmation dialog, and the test is completed only through the callback
        /// passed to it.
        /// </summary>
        private void talvaTraTestButton_Click(object sender, RoutedEventArgs e)
        {
            #region Confirmation Screen

            string title = "Confrimation";
            string message = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";

            // PerformCompleteTalvaTra runs only if the user confirms in the dialog. ShowDialog
            // blocks until the dialog is closed.
            DeviceManager.WPF.Controls.Confirmation.Confirmation dialog = new DeviceManager.WPF.Controls.Confirmation.Confirmation(title, message, this.PerformCompleteTalvaTra);

            // Setting Owner keeps the dialog above the main window and ties it to that window.
            dialog.Owner = this;

            dialog.ShowDialog();

            #endregion
        }

        /// <summary>
        /// Runs as the confirmation callback, on the thread that calls it. It shows the panel and
        /// starts PerformCompleteTalvaTraTask on a worker, following the same pattern as
        /// PerformReceiveDevice.
        /// </summary>
        private void PerformCompleteTalvaTra()
        {
            try
            {
                #region Backgroundworker Started

                Dispatcher.Invoke(new Action(() =>
                {
                    this.loadingPleaseWaitPanelText.Text = "Completing TalvaTra test...";
                    this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                #endregion

                BackgroundWorker thread = new BackgroundWorker() { WorkerReportsProgress = true };

                thread.DoWork += (obj, e) =>
                {
                    #region BackgroundWorker Begun

                    this.PerformCompleteTalvaTraTask();

                    #endregion
                };

                thread.RunWorkerCompleted += WorkerCompleted;

                thread.RunWorkerAsync();
            }
            catch (System.Exception ex)
            {
                #region Exception

                // As in PerformReceiveDevice, a failure to start the worker is logged without a
                // message box.
                TuningFactory.LogError("An error occured completing the talvatra test for the device. Error: " + ex.ToString());

                #endregion
            }
        }


        #endregion
    }
}
