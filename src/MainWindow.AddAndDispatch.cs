/*
 * Device connection restarts and two portal workflows that share one live device connection. The
 * reconnect methods stop the current link through BreakOutOfConnectionLoop, drop connectionFactory
 * and start a background thread running ConnectionDoWork if none is alive. Adding and dispatching
 * a device each set PauseDeviceConnectionThread, show a wait panel, and run their device and HTTP
 * work on a BackgroundWorker. They send UI changes back through Dispatcher.Invoke and clear the
 * pause flag when the task ends. The batch and dispatch-group handlers feed sessionBatchNo and
 * SessionManGroupData into the dispatch path and the manufacturer group display.
 */
using DeviceManager.WPF.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime;
using System.Threading;
using System.Windows;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF
{
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Handles three cases: a map opened offline, a live connection, or no live connection. Each
    /// case that reconnects uses the same teardown: it signals stop, disconnects, nulls the
    /// factory, and starts a new connection thread only if the old one has ended.
    /// </summary>
    public void ReconnectDeviceAfterMapLoad()
    {
      try
      {
        if (isMapOpenedOffline)
        {
          // The stop flag is raised before Disconnect so the running loop sees the stop request
          // while the factory is being torn down.
          BreakOutOfConnectionLoop = true;
          if (connectionFactory != null)
          {
            connectionFactory.Disconnect();
            DeviceConnectionLive = false;
          }
          connectionFactory = null;
          // The flag is cleared and a new thread is started only when no connection thread is
          // alive. If the old thread is still running, the stop flag stays set and no second
          // thread is started.
          if (ConnectionThread == null || !ConnectionThread.IsAlive)
          {
            // The flag is cleared before Start so the new thread does not begin with the stop
            // request already set.
            BreakOutOfConnectionLoop = false;
            ConnectionThread = new System.Threading.Thread(ConnectionDoWork);
            ConnectionThread.IsBackground = true;
            ConnectionThread.Start();
          }
        }
        else
        {
          if (connectionFactory != null && DeviceConnectionLive)
          {
            BreakOutOfConnectionLoop = true;

            // Leaving a live connection also ends offline-map mode and empties the stored map
            // path.
            isMapOpenedOffline = false;
            mapPathDetail = "";
            SetConnectionImage("disconnected");
            // The connection is rebuilt only while the device controller panel is shown. Otherwise
            // the stop flag stays set and the factory is kept.
            if (deviceControllerPanel.IsVisible)
            {
              if (connectionFactory != null)
              {
                connectionFactory.Disconnect();
              }
              connectionFactory = null;

              if (ConnectionThread == null || !ConnectionThread.IsAlive)
              {
                BreakOutOfConnectionLoop = false;
                ConnectionThread = new System.Threading.Thread(ConnectionDoWork);
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();
              }
            }
          }
          else
          {
            // The connection is not live or there is no factory, so this takes the same
            // teardown-and-restart path as the offline branch.
            BreakOutOfConnectionLoop = true;

            if (connectionFactory != null)
            {
              connectionFactory.Disconnect();
              DeviceConnectionLive = false;
            }
            connectionFactory = null;

            if (ConnectionThread == null || !ConnectionThread.IsAlive)
            {
              BreakOutOfConnectionLoop = false;
              ConnectionThread = new System.Threading.Thread(ConnectionDoWork);
              ConnectionThread.IsBackground = true;
              ConnectionThread.Start();
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Errors are logged and not rethrown, so callers get no signal that the reconnect failed.
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Reconnect error: " + ex.ToString());
      }
    }

    /// <summary>
    /// With a live connection, this only asks the loop to stop and marks the device disconnected;
    /// it starts no thread. Without one, it disposes of any idle factory and starts a fresh
    /// connection thread.
    /// </summary>
    public void ReconnectDevice()
    {
      try
      {
        if (connectionFactory != null && DeviceConnectionLive)
        {
          // The pause flag is cleared before the stop request, so it does not stay set after the
          // device is dropped.
          if (PauseDeviceConnectionThread)
          {
            PauseDeviceConnectionThread = false;
          }

          BreakOutOfConnectionLoop = true;
          // The 100 ms wait gives the connection loop a window to act on the stop flag before the
          // live flag is cleared.
          Thread.Sleep(100);
          DeviceConnectionLive = false;

          SetConnectionImage("disconnected");
        }
        else
        {
          // A factory can exist without a live connection. It is disconnected before being dropped
          // so the device is released.
          if (connectionFactory != null)
          {
            BreakOutOfConnectionLoop = true;
            connectionFactory.Disconnect();
            DeviceConnectionLive = false;
          }
          connectionFactory = null;

          if (ConnectionThread == null || !ConnectionThread.IsAlive)
          {
            BreakOutOfConnectionLoop = false;
            ConnectionThread = new System.Threading.Thread(ConnectionDoWork);
            ConnectionThread.IsBackground = true;
            ConnectionThread.Start();
          }
        }
      }
      catch (Exception ex)
      {
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("Connection error: " + ex.ToString());
      }
    }

    /// <summary>
    /// Shows the wait panel synchronously through the dispatcher, then runs PerformAddDeviceTask on
    /// a worker. WorkerCompleted handles the end of the run. The pause set here is cleared at the
    /// end of PerformAddDeviceTask, not in this method.
    /// </summary>
    private void PerformAddDevice()
    {
      try
      {
        // The flag is set before the worker starts, so the task's own reads through
        // connectionFactory happen while the connection thread is asked to pause.
        PauseDeviceConnectionThread = true;
        this.Dispatcher.Invoke(new Action(() =>
        {
          statusLabel.Content = "Opening Device...";
          loadingPleaseWaitPanel.Visibility = Visibility.Visible;
        }));

        System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker
        {
          WorkerReportsProgress = true
        };
        worker.DoWork += (obj, e) =>
        {
          PerformAddDeviceTask();
        };
        worker.RunWorkerCompleted += WorkerCompleted;
        worker.RunWorkerAsync();
      }
      catch (Exception ex)
      {
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured adding the device to the database. Error: " + ex.ToString());
      }
    }

    /// <summary>
    /// Sends the device's identity to the portal's addDevice endpoint. On success it re-reads
    /// product info from the device, refreshes the portal details and updates the screens on the UI
    /// thread. On failure it shows the portal's message.
    /// </summary>
    public void PerformAddDeviceTask()
    {
      try
      {
        using (var web = new WebClient())
        {
          dynamic SessionData = new System.Dynamic.ExpandoObject();
          // Each serial part is zero-padded to three digits and joined with spaces, highest part
          // first. For example, parts 3..0 of 12, 5, 200 and 7 give "012 005 200 007".
          SessionData.SerialNo = ProductInfo.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfo.DeviceSerialNumber0.ToString().PadLeft(3, '0');
          SessionData.HardwareReleaseTypeID = ProductInfo.CalculatedHardwareReleaseID;
          SessionData.MemberID = SessionMember.MemberID;
          // ChangeSetNo and DevelopmentNo are joined with no separator. For example, release "2",
          // change set 15 and development 3 give "... Device Manager V2.153".
          SessionData.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

          var json = Newtonsoft.Json.JsonConvert.SerializeObject(SessionData);
          web.Headers.Add(HttpRequestHeader.ContentType, "application/json");
          web.Headers.Add("apikey", appAPIKey);
          web.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
          // WebClient.UploadString throws on a failed HTTP status or network error. That exception
          // lands in the catch below, which shows a generic connectivity message.
          var returnedData = web.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/addDevice"), "POST", json);

          var addResult = Newtonsoft.Json.JsonConvert.DeserializeObject<TuningLibrary.BL.Entities.Security.ResponseDTO>(returnedData);

          if (addResult.Success == true)
          {
            // Product info is re-read from the device after a successful add, so ProductInfo and
            // the portal lookup that follows use the device's current data.
            ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
            // This portal lookup runs on the worker thread, which keeps the HTTP call off the UI
            // thread.
            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);

            this.Dispatcher.Invoke(new Action(() =>
            {
              ProcessProductDetails(ProductInfo);
              // Display screens as required
              SetScreenAccess();
              SetConnectionImage("connected");

              // LoadCompleted is set only after the screens and the connection image are updated.
              LoadCompleted = true;
              MessageBox.Show(Application.Current.MainWindow, "The device was added successfully!", "Success?", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
          }
          else
          {
            this.Dispatcher.Invoke(new Action(() =>
            {
              MessageBox.Show(Application.Current.MainWindow, addResult.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }));
          }
        }
      }
      catch (Exception ex)
      {
        // A network, parse or device-read failure anywhere in the task ends here: it is logged and
        // the user sees one generic message.
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured serialising the device. Error: " + ex.ToString());
        this.Dispatcher.Invoke(new Action(() =>
        {
          MessageBox.Show(Application.Current.MainWindow, "An error occured adding the device to the system. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }));
      }

      // This runs after the try/catch, so the connection thread is unpaused on both success and
      // failure.
      PauseDeviceConnectionThread = false;
    }

    public void GetConnectedDeviceDetails(string serialNumber, string boardSerialNo, Int32 hardwareReleaseTypeID)
    {
      try
      {
        // The details are cleared first, so a skipped or failed lookup leaves null rather than
        // details from a previously connected device.
        ConnectedDeviceDetails = null;
        // The portal is not queried for this one serial string, and the details stay null.
        if (serialNumber != "255 255 255 255")
          ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(ApplicationBranding.PortalURL, serialNumber, boardSerialNo, hardwareReleaseTypeID, appAPIKey, appAuthKey);
      }
      catch
      {
        ConnectedDeviceDetails = null;
      }
    }

    private void SetBatchNoButton_Click(object sender, RoutedEventArgs e)
    {
      // Passing false means the callback only stores the batch number and refreshes the group
      // display, without dispatching.
      new Controls.Batch.Batch(this.SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, false)
      {
        Owner = this
      }.ShowDialog();
    }

    private void dispatchDeviceButton_Click(object sender, RoutedEventArgs e)
    {
      // A batch number of "0" means none is set. The dialog opens with dispatch enabled, so
      // choosing a batch continues straight into the dispatch.
      if (sessionBatchNo == "0")
      {
        new Controls.Batch.Batch(this.SetBatchNoAndDispatchToTalvaTra, ApplicationBranding.CustomerCode, sessionBatchNo, true)
        {
          Owner = this
        }.ShowDialog();
      }
      else
      {
        PerformDispatchToTalvaTra();
      }
    }

    /// <summary>
    /// Called back by the batch dialog. The flag chooses between dispatching now and only
    /// refreshing the manufacturer group label.
    /// </summary>
    public void SetBatchNoAndDispatchToTalvaTra(string batchNo, bool dispatchDevice)
    {
      sessionBatchNo = batchNo;
      if (dispatchDevice)
      {
        PerformDispatchToTalvaTra();
      }
      else
      {
        ListManufacturerDispatchGroupData();
      }
    }

    /// <summary>
    /// Works like PerformAddDevice, except the connection pause is set inside the worker task
    /// rather than before it starts.
    /// </summary>
    private void PerformDispatchToTalvaTra()
    {
      try
      {
        this.Dispatcher.Invoke(new Action(() =>
        {
          loadingPleaseWaitPanelText.Text = "Dispatching device...";
          loadingPleaseWaitPanel.Visibility = Visibility.Visible;
        }));

        System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker
        {
          WorkerReportsProgress = true
        };
        worker.DoWork += (obj, e) =>
        {
          PerformDispatchToTalvaTraTask();
        };
        worker.RunWorkerCompleted += WorkerCompleted;
        worker.RunWorkerAsync();
      }
      catch (Exception ex)
      {
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured dispatching the device. Error: " + ex.ToString());
      }
    }

    /// <summary>
    /// Patches the setup table for the hardware release, writes it to the device as a serialisation
    /// command, and checks the reply. Only if the reply matches does it mark the device as
    /// dispatched on the portal with the session batch number.
    /// </summary>
    public void PerformDispatchToTalvaTraTask()
    {
      try
      {
        PauseDeviceConnectionThread = true;
        // The 200 ms wait after setting the pause flag gives the connection loop time to pause
        // before this task uses the device.
        Thread.Sleep(200);

        // A setup table that is already loaded is reused. The device is read only when none is
        // cached.
        if (SetupTableData == null && connectionFactory != null)
        {
          SetupTableData = this.connectionFactory.ReadSetupDataTable();
        }
        // Only release IDs 15, 16 and 17 get fixed values in the same three positions. Any other
        // ID sends the table unchanged.
        switch (ProductInfo.CalculatedHardwareReleaseID)
        {
          case 15:
            SetupTableData[13] = 55;
            SetupTableData[63] = 29;
            SetupTableData[102] = 88;
            break;
          case 16:
            SetupTableData[13] = 59;
            SetupTableData[63] = 201;
            SetupTableData[102] = 187;
            break;
          case 17:
            SetupTableData[13] = 128;
            SetupTableData[63] = 1;
            SetupTableData[102] = 199;
            break;
        }
        // The buffer is one byte longer than the table. The table is copied starting at index 1,
        // index 0 gets a fixed lead byte, and the second-to-last byte is overwritten. For example,
        // a 128-byte table gives a 129-byte buffer whose index 127 replaces table byte 126.
        var SetSetupDataTableData = new byte[SetupTableData.Length + 1];
        SetupTableData.CopyTo(SetSetupDataTableData, 1);
        SetSetupDataTableData[SetSetupDataTableData.Length - 2] = 60;
        SetSetupDataTableData[0] = 251;

        this.Dispatcher.Invoke(new Action(() =>
        {
          loadingPleaseWaitPanelText.Text = "Serialisation device...";
        }));

        TuningLibrary.BL.Entities.Command.Command SetDeviceSerilicationCommand = new TuningLibrary.BL.Entities.Command.Command(TuningLibrary.BL.Enum.Shared.CommandType.DeviceSerialisation, SetSetupDataTableData);

        byte[] ConfirmationDevice = this.connectionFactory.WriteToSerial(SetDeviceSerilicationCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
        // Success needs a non-empty reply whose first byte echoes the command's first data byte. A
        // null or empty reply shows the warning and skips the portal update.
        if (ConfirmationDevice != null && ConfirmationDevice.Length > 0 && ConfirmationDevice[0] == SetDeviceSerilicationCommand.CommandData[0])
        {
          using (var web = new WebClient())
          {
            this.Dispatcher.Invoke(new Action(() =>
            {
              loadingPleaseWaitPanelText.Text = "Updating database...";
            }));

            dynamic SessionData = new System.Dynamic.ExpandoObject();
            // DeviceID comes from the portal details fetched when the device was added or
            // connected.
            SessionData.DeviceID = ConnectedDeviceDetails.DeviceID;
            SessionData.MemberID = SessionMember.MemberID;
            SessionData.BatchNo = sessionBatchNo;
            SessionData.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString();

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(SessionData);
            web.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            web.Headers.Add("apikey", appAPIKey);
            web.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
            var returnedData = web.UploadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/markDeviceAsDispatch"), "POST", json);

            var dispatchResult = Newtonsoft.Json.JsonConvert.DeserializeObject<TuningLibrary.BL.Entities.Security.ResponseDTO>(returnedData);
            if (dispatchResult.Success == true)
            {
              // This block runs on the UI thread, so the GetConnectedDeviceDetails HTTP call
              // inside it also runs there.
              this.Dispatcher.Invoke(new Action(() =>
              {
                loadingPleaseWaitPanelText.Text = "Confirming device data...";
                commands.Clear();
                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);

                // Display screens as required
                SetScreenAccess();
                MessageBox.Show(Application.Current.MainWindow, "The device was marked as accepted!", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                SetConnectionImage("connected");
              }));
            }
            else
            {
              this.Dispatcher.Invoke(new Action(() =>
              {
                MessageBox.Show(Application.Current.MainWindow, dispatchResult.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
              }));
            }
          }
        }
        else
        {
          this.Dispatcher.Invoke(new Action(() =>
          {
            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            SetConnectionImage("connected");
          }));
        }
      }
      catch (Exception ex)
      {
        TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError("An error occured dispatching the device to TalvaTra. Error: " + ex.ToString());
        this.Dispatcher.Invoke(new Action(() =>
        {
          MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the device to TalvaTra. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }));
      }

      // Runs after the try/catch, so the pause is lifted whatever the outcome.
      PauseDeviceConnectionThread = false;
    }

    /// <summary>
    /// Acts only for manufacturer members: it reveals the 22-pixel info row, downloads the group
    /// for the member ID, and sets the group button and label. It writes WPF controls directly, so
    /// it must run on the UI thread.
    /// </summary>
    public void ListManufacturerDispatchGroupData()
    {
      try
      {
        if (this.SessionMember != null)
        {
          if (this.SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer)
          {
            dispatchGroupInfoRow.Height = new GridLength(22);
            using (var web = new WebClient())
            {
              web.Headers.Add(HttpRequestHeader.ContentType, "application/json");
              web.Headers.Add("apikey", appAPIKey);
              web.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
              var returnedData = web.DownloadString(new System.Uri(ApplicationBranding.PortalURL + "/softwarecontroller/listManufacturerDispatchGroupDetails/" + SessionMember.MemberID.ToString()));
              // An empty or whitespace reply counts as no group: the label says "Not detected" and
              // the cached group is dropped.
              if (returnedData != null && returnedData.ToString().Trim() != "")
              {
                SessionManGroupData = Newtonsoft.Json.JsonConvert.DeserializeObject<Entities.ManufacturerDispatchGroup.ManufacturerDispatchGroupDeviceManagerDTO>(returnedData);
                // A group with a null serial list is treated as not detected. An empty list keeps
                // the group but hides the dispatch button.
                if (SessionManGroupData.DeviceSerialNumbers != null)
                {
                  if (SessionManGroupData.DeviceSerialNumbers.Count > 0)
                  {
                    dispatchGroupButton.Visibility = Visibility.Visible;
                  }
                  else
                  {
                    dispatchGroupButton.Visibility = Visibility.Collapsed;
                  }
                  // For example, batch "42", group 7 and three devices give "Batch No: 42, Group
                  // ID: 7, Device Count: 3".
                  if (sessionBatchNo == "0")
                  {
                    dispatchGroupInfoLabel.Content = "Batch No: NOT SET, Group ID: " + SessionManGroupData.ManufacturerDispatchGroupID.ToString() + ", Device Count: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString();
                  }
                  else
                  {
                    dispatchGroupInfoLabel.Content = "Batch No: " + sessionBatchNo.ToString() + ", Group ID: " + SessionManGroupData.ManufacturerDispatchGroupID.ToString() + ", Device Count: " + SessionManGroupData.DeviceSerialNumbers.Count.ToString();
                  }
                }
                else
                {
                  dispatchGroupInfoLabel.Content = "Not detected";
                  SessionManGroupData = null;
                }
              }
              else
              {
                dispatchGroupInfoLabel.Content = "Not detected";
                SessionManGroupData = null;
              }
            }
          }
        }
      }
      catch
      {
        // Any failure clears the cached group but leaves the label and button as they were.
        SessionManGroupData = null;
      }
    }

    /// <summary>
    /// Re-downloads the group first, so the dialog opens only with current data: at least one
    /// device and a manufacturer member. The dialog gets the device count and calls
    /// SendManufacturerDispatchGroup.
    /// </summary>
    private void DispatchGroupButton_Click(object sender, RoutedEventArgs e)
    {
      ListManufacturerDispatchGroupData();
      if (SessionManGroupData != null && SessionManGroupData.DeviceSerialNumbers != null && SessionManGroupData.DeviceSerialNumbers.Count > 0)
        if (this.SessionMember != null)
          if (this.SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer)
          {
            // The dispatch window holds the same confirmation, and chooses where the group goes.
            dispatchWindow = new Controls.DispatchControl.DispatchControl(this.SendManufacturerDispatchGroup, ApplicationBranding.CustomerCode, SessionManGroupData.DeviceSerialNumbers.Count)
            {
              Owner = this
            };
            // ShowDialog blocks this handler until the dispatch window closes.
            dispatchWindow.ShowDialog();
          }
    }
  }
}
