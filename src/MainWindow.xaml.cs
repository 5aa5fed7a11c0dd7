/*
 * Runs the device connection loop on a background thread, together with the upload and download
 * steps that share its connection with the WPF window. ConnectionDoWork repeats one pass at a time
 * and picks a mode from shared state on each pass. If BreakOutOfConnectionLoop or
 * ClosingApplication is set, it stops and cleans up. If connectionFactory is null, it scans ports
 * for a device. Otherwise it polls the connected device's real-time table and sends queued
 * commands. The loop and the upload and download methods both read and write connectionFactory,
 * ProductInfo, commands, PollCounter, DeviceConnectionLive and PauseDeviceConnectionThread.
 * UploadConfirm, DownloadConfirm and FlashWrite set the pause flag before they use
 * connectionFactory and clear it when they finish, so the loop stays idle meanwhile.
 * ShowUploadDownloadConfirm passes these methods to a modal dialog as its callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TuningLibrary.BL.Enum.Shared;
using DeviceManager.WPF.Entities.SetupTable;
using TuningLibrary.BL.Factories.Tuning;
using DeviceManager.WPF.Methods;
using TuningLibrary.BL.Entities.Base;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.SharedControls.UploadDownload;
using TuningLibrary.BL.Methods;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using System.Security.Policy;
using TuningLibrary.BL.Entities.Branding;
using DeviceManager.WPF.ViewModel;
using System.Globalization;
using Microsoft.VisualBasic;
using System.Drawing.Drawing2D;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Methods

        #region Device Methods


        #region Device Connection

        public void ConnectionDoWork()
        {
            // The inner try handles the failure of one pass. Anything that reaches this outer
            // catch ends the loop and the method without logging, so no further scanning or
            // polling happens.
            try
            {
                // Set so that the version string joined with "." at the version check parses with
                // "." as the decimal point, whatever the user's regional settings are.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                // Each pass picks exactly one mode. The only way out of this loop is the break in
                // the stop branch, apart from an exception reaching the outer catch. The breaks
                // further down leave only the port scan.
                while (true)
                {
                    // An exception in one pass goes to the catch at the bottom, which disconnects,
                    // waits 200 ms and lets the loop carry on with the next pass.
                    try
                    {
                        // While paused, the loop only sleeps in 200 ms steps and leaves
                        // connectionFactory alone. Upload and download set the pause so that their
                        // reads and writes on the same link are not interleaved with polling.
                        if (!PauseDeviceConnectionThread)
                        {
                            #region Break / Close
                            // Stop mode. Either the shutdown flag or a break request closes the
                            // link and ends the thread. This branch is checked before the others,
                            // so it wins even while a device is connected.
                            if (BreakOutOfConnectionLoop || ClosingApplication)
                            {
                                //Close any open connection factories
                                if (connectionFactory != null)
                                {
                                    // The link is closed and the field nulled so that nothing
                                    // reuses the closed factory. The timestamp written here is the
                                    // one the scan compares when it decides whether to release the
                                    // port lock after 5 seconds.
                                    connectionFactory.Disconnect();
                                    connectionFactory = null;
                                    lastActiveConnectionTime = System.DateTime.Now;
                                }

                                //Set to false per default
                                DeviceConnectionLive = false;
                                // The device record is cleared together with the live flag, so
                                // that a later connection does not see the old device's database
                                // details.
                                ConnectedDeviceDetails = null;
                                // The flag is cleared before the loop exits so that a new run of
                                // this method does not stop on its first pass.
                                BreakOutOfConnectionLoop = false;

                                ResetRealtimeValues();
                                SetConnectionImage("disconnected");

                                //Closing application
                                break;

                            }
                            #endregion

                            #region Connect
                            else if (connectionFactory == null) //CONNECTING
                            {
                                // Connect mode. The product info is kept per scan. It is filled
                                // only by a port that answers with a product table.
                                Product newProductInfo = null;
                                // The serial port names are read afresh on every scan, so ports
                                // added since the last pass are included.
                                List<string> listOfComPortsToScan = SerialPort.GetPortNames().ToList();
                                List<string> finalComPortsToScan = new List<string>();
                                // DefaultComPortName holds the last port that answered.
                                // LockCOMPort limits the scan to that port alone.
                                string comPortName = ConfigurationMethods.RetrieveSettings("DefaultComPortName", TypeCode.String);
                                bool lockCom = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean));

                                // Builds the scan order. Suppose the ports are COM1, COM3 and COM5
                                // and COM3 is saved. Unlocked, the order is COM3, COM1, COM5.
                                // Locked, it is COM3 only. If the port is locked and COM3 is
                                // absent, the list is empty, nothing is opened, and the scan just
                                // sleeps 200 ms.
                                if (comPortName != null && comPortName != "")
                                {
                                    // The lock is released when it is set, more than 5 seconds
                                    // have passed since the last active connection, and resetComs
                                    // is true. The setting is saved as false so that the check
                                    // below opens the scan to every port.
                                    if (lockCom && System.DateTime.Now > lastActiveConnectionTime.AddSeconds(5) && resetComs)
                                    {
                                        lockCom = false;
                                        ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                                    }

                                    // The saved port goes first, but only if it is present right
                                    // now.
                                    if (listOfComPortsToScan.Contains(comPortName))
                                    {
                                        finalComPortsToScan.Add(comPortName);
                                    }

                                    // This reads the saved setting again instead of the local
                                    // lockCom. After the release above, both are false and the
                                    // other ports are added after the saved one.
                                    if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean)))
                                    {
                                        foreach (string comport in listOfComPortsToScan)
                                        {
                                            if (comport != comPortName)
                                            {
                                                finalComPortsToScan.Add(comport);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // With no saved port name, every port is tried in the order
                                    // the system lists them.
                                    finalComPortsToScan = listOfComPortsToScan;
                                }

                                // Each port is tried in turn. A break leaves the scan with a
                                // connected device, and a continue goes on to the next port.
                                foreach (string comportName in finalComPortsToScan)
                                {
                                    // BeginInvoke posts the label update without waiting, at idle
                                    // priority, so the scan does not stall on the UI. Each pass of
                                    // the foreach has its own comportName, so every posted update
                                    // shows the port it was queued for.
                                    statusLabel.Dispatcher.BeginInvoke(
                                        DispatcherPriority.ApplicationIdle,
                                           new Action(
                                             delegate ()
                                             {
                                                 statusLabel.Content = ("Scanning " + comportName);
                                             })
                                           );

                                    ConnectionFactory cf = null;

                                    // Any name that contains "COM", in any case, is opened as a
                                    // serial port. Any other name is tried at the fixed network
                                    // host and port below.
                                    if (comportName.ToString().ToUpper().Contains("COM"))
                                    {
                                        cf = new ConnectionFactory(comportName);

                                        // If the serial port did not open, the factory is
                                        // disconnected and set to null. The null makes the cf
                                        // check below take the else branch for this port.
                                        if (cf.SerialPort == null || cf.SerialPort.IsOpen == false)
                                        {
                                            SetConnectionImage("disconnected");

                                            if (cf != null)
                                            {
                                                cf.Disconnect();
                                                cf = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // This is the network path. A socket that did not connect
                                        // is handled the same way as a serial port that did not
                                        // open.
                                        cf = new ConnectionFactory("192.168.4.1", 8882);

                                        if (cf.Socket == null || cf.Socket.Connected == false)
                                        {
                                            SetConnectionImage("disconnected");

                                            if (cf != null)
                                            {
                                                cf.Disconnect();
                                                cf = null;
                                            }
                                        }
                                    }

                                    // The link is open. Reading the product table is what tells a
                                    // real device apart from any port that happens to open.
                                    if (cf != null)
                                    {
                                        //Use connection factory to get productTable
                                        byte[] productTableData = null;
                                        // Reads the raw product table bytes and parses them. A
                                        // null parse result means no usable answer, and the code
                                        // then closes this port at the end of the block.
                                        productTableData = SharedDeviceMethods.ReadProductInfoData(cf);
                                        newProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(productTableData);

                                        // Invoke waits until the UI thread has cleared the
                                        // "Scanning" text, so the label is empty before any dialog
                                        // below is shown.
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            statusLabel.Content = "";
                                        }));

                                        // The record is cleared before the database lookup, so
                                        // that a record left from an earlier device cannot be read
                                        // if the lookup does not set a new one.
                                        ConnectedDeviceDetails = null;

                                        //We got a good response, do device specific operations
                                        if (newProductInfo != null)
                                        {
                                            // The port that answered is saved in upper case as the
                                            // new default, so the next scan tries it first.
                                            if (cf.IsSerial)
                                            {
                                                if (comPortName != cf.SerialPort.PortName.ToUpper())
                                                {
                                                    ConfigurationMethods.SaveSettings("DefaultComPortName", cf.SerialPort.PortName.ToUpper());
                                                    comPortName = cf.SerialPort.PortName.ToUpper();
                                                }
                                            }
                                            else
                                            {
                                                // On the network path, the fixed host name is saved
                                                // as the default in place of a port name.
                                                if (comPortName != "192.168.4.1")
                                                {
                                                    ConfigurationMethods.SaveSettings("DefaultComPortName", "192.168.4.1");
                                                    comPortName = "192.168.4.1";
                                                }
                                            }

                                            // A port that answered is locked in, so later scans
                                            // try only that port until the lock is released by the
                                            // 5-second rule above.
                                            if (!lockCom)
                                            {
                                                ConfigurationMethods.SaveSettings("LockCOMPort", "true");
                                                lockCom = true;
                                            }

                                            // Joins the software and protocol numbers with a "."
                                            // and reads the result as a double. Software 3 with
                                            // protocol 2 gives "3.2", which is 3.2. Protocol 10
                                            // gives "3.10", which is 3.1. The result must equal
                                            // ReleaseVersion read as a double, or the device is
                                            // refused.
                                            double newProductVersion = Convert.ToDouble(newProductInfo.SoftwareVersion.ToString() + "." + newProductInfo.ProtocolVersion.ToString());

                                            if (newProductVersion != Convert.ToDouble(ReleaseVersion))
                                            {
                                                this.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "The software V" + ReleaseVersion + " is not compatible with the Device Manager version V" + newProductVersion.ToString("N1") + ". Please open the correct version. The version can be downloaded from our website.", "Software/Device versions incompatible", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                }));

                                                // Setting this flag makes the connection thread stop
                                                // on its next pass instead of scanning again. The
                                                // refused device's port is closed.
                                                BreakOutOfConnectionLoop = true;
                                                cf.Disconnect();
                                                SetConnectionImage("disconnected");

                                                // This continue moves to the next port of the same
                                                // scan. Any remaining ports are still opened and
                                                // read before the outer loop reaches the stop branch
                                                // on its next pass. The refused device is never
                                                // placed in connectionFactory.
                                                continue;
                                            }
                                            else
                                            {
                                                // A compatible device resets resetComs, so the
                                                // 5-second lock release no longer applies, and marks
                                                // the activator map as not loaded for this device.
                                                resetComs = false;
                                                activatorMapLoaded = false;

                                                //Get Database Details for Connected Device
                                                GetConnectedDeviceDetails(newProductInfo.CalculatedSerialNo, newProductInfo.CalculatedBoardSerialNo, newProductInfo.CalculatedHardwareReleaseID);

                                                // The database record decides first. A blacklisted
                                                // record refuses the device. A record with
                                                // ForceAllowClassification connects it and starts
                                                // classification. Any other record falls through to
                                                // the customer code checks below. With no record,
                                                // either the manufacturer case or the info-only view
                                                // follows, and each of them ends the scan.
                                                if (ConnectedDeviceDetails != null)
                                                {
                                                    if (ConnectedDeviceDetails.Blacklisted)
                                                    {
                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            System.Windows.MessageBox.Show("The device is blacklisted. Perform blacklist operation here if the values is not yet blanked out. Set red label to indicate the device is BL");
                                                        }));

                                                        // A blacklisted device is not opened: as with a
                                                        // refused version, its port is closed and the
                                                        // connection thread stops on its next pass.
                                                        BreakOutOfConnectionLoop = true;
                                                        cf.Disconnect();
                                                        // As with the version refusal, continue moves on to
                                                        // the remaining ports of this scan. The stop flag
                                                        // takes effect at the top of the next pass.
                                                        continue;
                                                    }
                                                    else if (ConnectedDeviceDetails.ForceAllowClassification)
                                                    {
                                                        //Possibly new serial nr so set variables
                                                        connectionFactory = cf;
                                                        // Once cf is stored as connectionFactory, the
                                                        // following passes take the polling branch. The
                                                        // break after this leaves the port scan with the
                                                        // link still open.
                                                        ProductInfo = newProductInfo;
                                                        DeviceConnectionLive = true;

                                                        //Force allowance, device is probable classified already, so just start device
                                                        StartDeviceClassification();

                                                        //Device connection successful
                                                        break;
                                                    }
                                                }
                                                else if (SessionMember != null && SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer && SessionMember.CompanyID == 1 && newProductInfo.FirmwareProgramNo == 251)
                                                {
                                                    // Reached only when there is no database record, the
                                                    // session member is of the manufacturer member type
                                                    // with CompanyID 1, and the firmware program number
                                                    // is 251. The device is connected and then added
                                                    // through PerformAddDevice.
                                                    connectionFactory = cf;
                                                    ProductInfo = newProductInfo;
                                                    DeviceConnectionLive = true;

                                                    PerformAddDevice();

                                                    //Device connection successful
                                                    break;
                                                }
                                                else
                                                {
                                                    // No record and not the manufacturer case. The
                                                    // device is connected, and ContinueDeviceManagerOpen
                                                    // is given true, so only the device information is
                                                    // shown.
                                                    connectionFactory = cf;
                                                    ProductInfo = newProductInfo;

                                                    this.Dispatcher.Invoke(new Action(() =>
                                                    {
                                                        // This runs on the UI thread because
                                                        // ContinueDeviceManagerOpen sets control properties
                                                        // directly. Invoke waits for it to finish before the
                                                        // scan is left.
                                                        ContinueDeviceManagerOpen(newProductInfo, true);
                                                    }));

                                                    //Device connection successful
                                                    break;
                                                }

                                                //Do connection as normal from here
                                                if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode(newProductInfo.CalculatedCustomerCode, ApplicationBranding.CustomerCode))
                                                {
                                                    if (ConnectedDeviceDetails == null)
                                                    {
                                                        connectionFactory = cf;

                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, false);
                                                        }));

                                                        //Device connection successful
                                                        break;
                                                    }
                                                    else if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                    {
                                                        // Both the device's own customer code and the
                                                        // customer code of the record's device type are
                                                        // allowed for this branding, so the full view opens
                                                        // with showOnlyDeviceInfo false.
                                                        // ContinueDeviceManagerOpen sets ProductInfo itself.
                                                        connectionFactory = cf;

                                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                                                        {
                                                            ProductInfo = newProductInfo;
                                                            StartDeviceClassification();
                                                        }
                                                        else
                                                        {
                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                ContinueDeviceManagerOpen(newProductInfo, false);
                                                            }));
                                                        }

                                                        //Device connection successful
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // The device's customer code is allowed, but the
                                                        // record's device type code is not. The device
                                                        // connects and shows device information only.
                                                        connectionFactory = cf;
                                                        ProductInfo = newProductInfo;

                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, true);
                                                        }));

                                                        //Device connection successful
                                                        break;
                                                    }
                                                }
                                                else if (ApplicationBranding.CanRebrand && newProductInfo.CustomerLowByte == 255 && newProductInfo.CustomerHighByte == 255)
                                                {
                                                    // The rebrand case applies when the branding can
                                                    // rebrand and both customer bytes of the device read
                                                    // 255. The record's device type code then decides
                                                    // between the full view and information only, as in
                                                    // the branch above.
                                                    if (ConnectedDeviceDetails != null && SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                    {
                                                        connectionFactory = cf;

                                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                                                        {
                                                            ProductInfo = newProductInfo;
                                                            StartDeviceClassification();
                                                        }
                                                        else
                                                        {
                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                ContinueDeviceManagerOpen(newProductInfo, false);
                                                            }));
                                                        }

                                                        //Device connection successful
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // The device type code in the record is not allowed
                                                        // for this branding, so only device information is
                                                        // shown.
                                                        connectionFactory = cf;
                                                        ProductInfo = newProductInfo;

                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, true);
                                                        }));

                                                        //Device connection successful
                                                        break;
                                                    }
                                                }
                                                else if (ConnectedDeviceDetails != null)
                                                {
                                                    // The device's own customer code is not allowed and
                                                    // the rebrand case does not apply. The record's
                                                    // device type customer code alone decides which view
                                                    // opens.
                                                    if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode((int)ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                    {
                                                        connectionFactory = cf;

                                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification)
                                                        {
                                                            ProductInfo = newProductInfo;
                                                            StartDeviceClassification();
                                                        }
                                                        else
                                                        {
                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                ContinueDeviceManagerOpen(newProductInfo, false);
                                                            }));
                                                        }

                                                        //Device connection successful
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Neither the device's code nor the record's type
                                                        // code is allowed, so the device connects with
                                                        // device information only.
                                                        connectionFactory = cf;
                                                        ProductInfo = newProductInfo;

                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, true);
                                                        }));

                                                        //Device connection successful
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    connectionFactory = cf;
                                                    ProductInfo = newProductInfo;

                                                    this.Dispatcher.Invoke(new Action(() =>
                                                    {
                                                        ContinueDeviceManagerOpen(newProductInfo, true);
                                                    }));

                                                    //Device connection successful
                                                    break;
                                                }
                                            }
                                        }

                                        // This point is reached only when the product table could
                                        // not be parsed, because every other path above ends with
                                        // break or continue. The port is closed and the scan moves
                                        // to the next one.
                                        if (cf != null)
                                        {
                                            cf.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        // The link did not open at all. The short sleep spaces out
                                        // the attempts across ports.
                                        SetConnectionImage("disconnected");

                                        if (cf != null)
                                        {
                                            cf.Disconnect();
                                        }

                                        System.Threading.Thread.Sleep(200);
                                    }
                                }

                                // A 200 ms pause between full scans, so that a scan with no device
                                // found does not spin.
                                System.Threading.Thread.Sleep(200);
                            }
                            #endregion

                            #region Poll
                            else //Polling
                            {
                                // Polling mode. Reads start only once LoadCompleted is set.
                                if (LoadCompleted)
                                {
                                    //Poll for realtime values here
                                    byte[] realTimeTableData = connectionFactory.ReadRealTimeTable(15);

                                    //No RealTimeData
                                    if (realTimeTableData == null || realTimeTableData.Length == 0)
                                    {
                                        // PollCounter counts the empty reads still allowed. With
                                        // MaxPollErrorCount 3, empty reads take it from 3 to 2, 1
                                        // and 0, each followed by a reopen. The fourth empty read
                                        // in a row, at 0, declares the connection lost.
                                        if (PollCounter <= 0)
                                        {
                                            // The live flag and the UI resets run on the UI
                                            // thread. After that, the factory is disconnected and
                                            // nulled so that the next pass rescans the ports.
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                DeviceConnectionLive = false;
                                                ResetRealtimeValues();
                                                ClearControlsToDefaults();
                                                SetConnectionImage("disconnected");
                                                connectionStatusLabel.Content = "Connection lost!";
                                            }));
                                            if (connectionFactory != null)
                                            {
                                                connectionFactory.Disconnect();
                                            }
                                            connectionFactory = null;
                                        }
                                        else
                                        {
                                            // The count is lowered and the link reopened. A failed
                                            // reopen is ignored, because it simply shows up as
                                            // another empty read on the next pass.
                                            PollCounter--;
                                            System.Threading.Thread.Sleep(1);

                                            if (connectionFactory != null)
                                            {
                                                try
                                                {
                                                    connectionFactory.Reopen();
                                                }
                                                catch
                                                { }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // While a map opened offline is shown, good reads are
                                        // ignored. No timestamp is kept, no commands are sent and
                                        // no real-time values are processed.
                                        if (!isMapOpenedOffline)
                                        {
                                            // Every good read stamps the time that the 5-second
                                            // lock release in the scan compares against.
                                            lastActiveConnectionTime = System.DateTime.Now;

                                            // The tab belongs to the UI thread, so its visibility is read there.
                                            if ((Visibility)this.Dispatcher.Invoke(new Func<Visibility>(() => testerTabPage.Visibility)) == Visibility.Visible)
                                            {
                                                // PollCounter is refilled only here, on a good read
                                                // while the tester tab is visible. While the tab is
                                                // hidden, good reads leave the counter where it is.
                                                PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));

                                                // The queue is created on first use, so the Count
                                                // check below never sees null.
                                                if (commands == null)
                                                {
                                                    commands = new List<Command>();
                                                }

                                                // At most one queued command is sent per pass. While
                                                // commands are waiting, the real-time data read on
                                                // this pass is not processed.
                                                if (commands.Count > 0)
                                                {
                                                    Command cmd = commands.ElementAt(0);

                                                    // For a flash write, the status label shows
                                                    // "Saving..." before the write, which can take a
                                                    // while.
                                                    if (cmd.Type == CommandType.FlashWrite)
                                                    {
                                                        this.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            statusLabel.Content = "Saving...";
                                                        }));
                                                    }

                                                    // Sends the head command and waits for the reply,
                                                    // using the Bluetooth setting and delay from the
                                                    // view model.
                                                    byte[] returnData = connectionFactory.WriteToSerial(cmd, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                                                    // A write counts as successful when the first reply
                                                    // byte echoes the first byte of the command data. A
                                                    // null or empty reply is a failure.
                                                    if (returnData != null && returnData.Length > 0 && returnData[0] == commands.ElementAt(0).CommandData[0])
                                                    {
                                                        if (cmd.Type == CommandType.FlashWrite)
                                                        {
                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                statusLabel.Content = "Save was successful!";
                                                            }));

                                                            SetConnectionImage("connected");
                                                        }
                                                        else
                                                        {
                                                            SetConnectionImage("pending");
                                                        }

                                                        // The command is removed from the head only after it
                                                        // succeeds, so the next pass sends the next command.
                                                        commands.RemoveAt(0);
                                                    }
                                                    else
                                                    {
                                                        // Failed flash writes are dropped, not retried. The
                                                        // user is asked to save again.
                                                        if (cmd.Type == CommandType.FlashWrite)
                                                        {
                                                            commands.RemoveAt(0);

                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                statusLabel.Content = "Save was not successful. Please try again.";
                                                            }));
                                                        }
                                                        else
                                                        {
                                                            // Any other failed command is taken from the head
                                                            // and put back at the tail after 200 ms with Tries
                                                            // raised by one. For example, a queue of A then B
                                                            // becomes B then A when A fails, so later commands
                                                            // are not held up.
                                                            SetConnectionImage("connected");

                                                            this.Dispatcher.Invoke(new Action(() =>
                                                            {
                                                                statusLabel.Content = "Write was not successful. Retrying...";
                                                            }));
                                                            commands.RemoveAt(0);
                                                            cmd.Tries++;

                                                            // Once a command's Tries passes 10, the whole queue
                                                            // is dropped and the stop flag is set, so the next
                                                            // pass disconnects and ends the loop.
                                                            if (cmd.Tries > 10)
                                                            {
                                                                commands = new List<Command>();
                                                                BreakOutOfConnectionLoop = true;
                                                                ResetRealtimeValues();
                                                                SetConnectionImage("disconnected");

                                                                // The warning runs on the application's dispatcher,
                                                                // which Invoke waits on, so the loop holds until the
                                                                // user closes the message.
                                                                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                                                {
                                                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The write operation to the device was not successful after 10 tries. The device will now be disconnected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                                }));
                                                            }
                                                            else
                                                            {
                                                                System.Threading.Thread.Sleep(200);
                                                                commands.Add(cmd);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Real-time values are processed only on passes with
                                                    // no queued command.
                                                    ProcessRealTimeData(realTimeTableData);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            #endregion
                        }

                        else
                        {
                            // Paused passes only wait, which keeps the thread cheap while upload
                            // or download own the link.
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                    catch (Exception)
                    {
                        // The factory is disconnected but the field is left set. The next pass
                        // therefore takes the polling branch again, where empty reads count down
                        // PollCounter and reopen the link, instead of rescanning.
                        if (connectionFactory != null)
                        {
                            connectionFactory.Disconnect();
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Must run on the UI thread, since it sets control visibility directly. The connection
        /// loop calls it through Dispatcher.Invoke. It switches the window to the connected device
        /// and passes showOnlyDeviceInfo through to displayConnectedDevice.
        /// </summary>
        public void ContinueDeviceManagerOpen(Product newProductInfo, bool showOnlyDeviceInfo)
        {
            try
            {
                // The file open button and the file menu are hidden while a device is connected.
                fileOpenButton.Visibility = Visibility.Hidden;

                fileMenu.Visibility = Visibility.Hidden;

                //Start polling
                ProductInfo = newProductInfo;
                // Setting the live flag here keeps the window's state in line with the loop, which
                // has already stored connectionFactory before calling this method.
                DeviceConnectionLive = true;

                CheckInternetConnection();

                // Refills the empty-read allowance so that polling starts with the full
                // MaxPollErrorCount.
                PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));
                // The hardware release types are listed for the branding's customer code and
                // handed to the display step.
                HardwareReleaseTypeList hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);
                // The product is also kept in the newProductInfo field, separately from
                // ProductInfo.
                this.newProductInfo = newProductInfo;
                displayConnectedDevice(newProductInfo, showOnlyDeviceInfo, hardwareReleaseTypeList);

                // This method already runs on the UI thread, so this Invoke runs its delegate at
                // once.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "";
                }));
            }
            catch (Exception ex)
            {
                // A failure here is only logged. The connection loop has already stored
                // connectionFactory and left its scan, so it goes on polling.
                TuningFactory.LogError("An error occured processing the device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Passed to the upload/download dialog as its close action. It stops the connection loop
        /// and then ends the thread.
        /// </summary>
        public void CloseApplicationConnectionDialog()
        {
            try
            {
                // The flag makes the loop's stop branch disconnect and exit. The 200 ms wait gives
                // it a pass in which to do so.
                BreakOutOfConnectionLoop = true;

                //Wait until thread closed
                System.Threading.Thread.Sleep(200);

                // The image shows disconnected at once, without waiting for the loop.
                SetConnectionImage("disconnected");

                // Abort ends the thread if it has not left the loop in time. The second wait lets
                // the abort take effect before the reference is dropped.
                if (ConnectionThread != null)
                {
                    ConnectionThread.Abort();

                    //Wait until thread closed
                    System.Threading.Thread.Sleep(200);

                    // With the reference cleared, later code sees no running connection thread.
                    ConnectionThread = null;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and also shown to the user, because this runs from a dialog
                // action.
                TuningFactory.LogError("An error occured closing the tuning window after the connection was lost. Error: " + ex.ToString());
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured closing the tuning window after the connection was lost.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        //Device Connection End

        //File

        #region Upload / Download

        public void ShowUploadDownloadConfirm(bool read250, bool mapChanged, bool allowClone)
        {
            // Shows the modal upload/download dialog. It does nothing unless the device controller
            // panel is visible.
            try
            {
                if (deviceControllerPanel.IsVisible)
                {
                    // Invoke runs the block on the UI thread. ShowDialog is modal, so the caller
                    // waits until the dialog closes.
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        // An earlier dialog that is still referenced is closed first, so only one
                        // is open at a time.
                        if (ConfirmUpDownDialog != null)
                        {
                            ConfirmUpDownDialog.Close();
                            ConfirmUpDownDialog = null;
                        }

                        bool isRead = true;
                        bool isWrite = true;
                        bool isCalc = true;

                        // For firmware program numbers 247, 248, 251 and 252, the read, write and
                        // calc flags given to the dialog are all false.
                        if (ProductInfo.FirmwareProgramNo == 247 ||
                            ProductInfo.FirmwareProgramNo == 248 ||
                            ProductInfo.FirmwareProgramNo == 251 ||
                            ProductInfo.FirmwareProgramNo == 252)
                        {
                            isRead = false;
                            isWrite = false;
                            isCalc = false;
                        }

                        // The callbacks and flags are passed by position, so their order must
                        // match the dialog constructor. The sixth slot is given null.
                        ConfirmUpDownDialog = new TuningLibrary.BL.SharedControls.UploadDownload.UploadDownload(
                            new System.Action<bool, bool>(UploadConfirm),
                            new System.Action(DownloadConfirm),
                            new System.Action(CloseApplicationConnectionDialog),
                            new System.Action(CloneDevice),
                            new System.Action(DeviceOnlyGraphsSave),
                            null,
                            new System.Action(ReconnectDeviceAfterMapLoad),
                            read250,
                            ApplicationDataViewModel.Language,
                            mapChanged,
                            allowClone,
                            isRead,
                            isWrite,
                            isCalc
                       );

                        // Making the window the owner keeps the dialog above it.
                        ConfirmUpDownDialog.Owner = this;
                        ConfirmUpDownDialog.ShowDialog();
                    }));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, and nothing is shown to the user.
                TuningFactory.LogError("Error occured showing the upload download dialog." + "Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Reads the device's setup table onto the PC, which the status text calls an upload to the
        /// PC, and loads it into the window.
        /// </summary>
        public void UploadConfirm(bool read250, bool mapChanged)
        {
            try
            {
                // The pause keeps the connection loop off the link during the read. Replacing the
                // queue drops any commands not yet sent.
                PauseDeviceConnectionThread = true;
                commands = new List<Command>();

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // The image becomes "connected" when read250 or mapChanged is set, and
                    // "pending" otherwise.
                    if (read250)
                    {
                        SetConnectionImage("connected");
                    }
                    else if (mapChanged)
                    {
                        SetConnectionImage("connected");
                    }
                    else
                    {
                        SetConnectionImage("pending");
                    }

                    statusLabel.Content = "Uploading to pc...";
                }));

                // Product details are processed before the setup table is read.
                if (ProductInfo != null)
                {
                    ProcessProductDetails(ProductInfo);
                }

                // A null or empty read ends in the error message below and nothing is loaded.
                byte[] setupData = connectionFactory.ReadSetupDataTable();

                if (setupData != null && setupData.Length > 0)
                {
                    HardwareReleaseTypeList hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);

                    // Loading from the device replaces any map that was opened offline, so polling
                    // handles real-time data and commands again.
                    if (isMapOpenedOffline)
                    {
                        isMapOpenedOffline = false;
                    }

                    // The setup data is loaded into the controls on the UI thread, and only while
                    // the device panel is visible.
                    if (deviceControllerPanel.IsVisible)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            LoadConnectedDeviceDetails(setupData);
                        }));
                    }

                    // The dialog reference is cleared so that ShowUploadDownloadConfirm does not
                    // close it a second time.
                    ConfirmUpDownDialog = null;

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        statusLabel.Content = "Upload to pc complete!";
                    }));
                }
                else
                {
                    // Shown when the device returned no setup data.
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured loading the new data to the PC. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only. The lines after the try still run.
                TuningFactory.LogError("An error occured uploading the map to the pc. Error: " + ex.ToString());
            }

            // These run after the try and catch, so polling resumes with the device marked live
            // whether the read worked or not.
            DeviceConnectionLive = true;

            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Writes the window's setup data from the PC to the device. It sets controls directly, so
        /// it is meant to run on the UI thread.
        /// </summary>
        public void DownloadConfirm()
        {

            try
            {
                //Stop device connection thread
                PauseDeviceConnectionThread = true;

                // This is the default write type. A device that still holds a serial number
                // switches it to a clone write below.
                CommandType cmdType = CommandType.FlashWrite;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Saving...";
                }));

                if (ProductInfo != null)
                {
                    // The product table is read fresh from the device and compared with the
                    // ProductInfo the window is using.
                    Product currentDeviceProduct = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                    Product newProductTable = ProductInfo;

                    // A different product release stops the download completely. A different
                    // program number only asks the user to confirm. Either way of stopping resumes
                    // polling.
                    if (currentDeviceProduct.ProductReleaseID != newProductTable.ProductReleaseID)
                    {
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, "The product release does not match. Data will not be downloaded to device!", "Product Release", MessageBoxButton.OK, MessageBoxImage.Error);
                        PauseDeviceConnectionThread = false;
                        return;
                    }

                    if (currentDeviceProduct.FirmwareProgramNo != newProductTable.FirmwareProgramNo)
                    {
                        if (System.Windows.MessageBox.Show(Application.Current.MainWindow, "The program number differs. Please ensure all settings is correct when you save after the upload is complete. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                        {
                            PauseDeviceConnectionThread = false;
                            return;
                        }
                    }

                    // Product details are processed only after both checks pass.
                    ProcessProductDetails(ProductInfo);
                }

                //Get current device values
                byte[] setupData = connectionFactory.ReadSetupDataTable();

                // Joins the decimal text of three setup bytes. The bytes 0, 0, 0 give "000", and
                // 1, 2, 3 give "123". Any other text counts as a locked device.
                string serialNo = setupData[236].ToString() + setupData[237].ToString() + setupData[238].ToString();

                // A locked device needs the user's consent. If the user declines, the download is
                // cancelled and polling resumes.
                if (serialNo != "000")
                {
                    if (System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device is still locked. If you continue all maps will be overwritten with the uploading map. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        PauseDeviceConnectionThread = false;
                        return;
                    }
                    else
                    {
                        // With consent, the write is sent as a clone write in place of a flash
                        // write.
                        cmdType = CommandType.CloneWrite;
                    }
                }

                // The wait panel stays shown while the write runs on a BackgroundWorker, so the UI
                // thread stays free to serve FlashWrite's Invoke calls.
                loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                // FlashWrite runs on the worker and clears the pause when it ends. WorkerCompleted
                // is raised after that. On this path the pause stays set until then.
                BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };

                bw.DoWork += (obj, e) =>
                {
                    FlashWrite(cmdType);
                };
                bw.RunWorkerCompleted += WorkerCompleted;
                bw.RunWorkerAsync();
                // The image is set as soon as the worker starts, not when the write finishes.
                SetConnectionImage("connected");
                ConfirmUpDownDialog = null;


            }
            catch (Exception ex)
            {
                // A failure before the worker starts clears the pause here, since FlashWrite will
                // not run to clear it.
                PauseDeviceConnectionThread = false;
                statusLabel.Content = "Save was not successful. Please try again.";

                TuningFactory.LogError("Error occured uploading the map to the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes the setup table as one command of the given type and then reloads the device's
        /// state. It runs off the UI thread and reaches controls only through Invoke.
        /// </summary>
        public void FlashWrite(CommandType cmdType)
        {
            try
            {
                // The wait panel text changes to "Saving..." for the write.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Saving...";
                }));

                // Pausing here as well covers callers that did not pause the loop first.
                PauseDeviceConnectionThread = true;

                // The 200 ms wait matches the loop's paused sleep, giving a pass already under way
                // time to finish before this thread writes.
                System.Threading.Thread.Sleep(200);
                // The setup table comes from the window's SetupTableData and is rebuilt into bytes
                // after the changes below.
                SetupTable setupTable = DeviceMethods.ReadSetupTableFromByte(SetupTableData);

                // The copy written to the device carries all three password fields as 0.
                setupTable.Password1 = 0;
                setupTable.Password2 = 0;
                setupTable.Password3 = 0;

                byte[] setupTableData = DeviceMethods.CreateSetupTableByteArray(setupTable, false);
                // The whole setup table goes as one command of cmdType, sent directly rather than
                // through the polling queue.
                Command setupTableCommand = new Command(cmdType, setupTableData);
                byte[] returnData = connectionFactory.WriteToSerial(setupTableCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // Success uses the same echo rule as the polling loop: the first reply byte must
                // equal the first byte of the command data.
                if (returnData != null && returnData.Length > 0 && returnData[0] == setupTableCommand.CommandData[0])
                {
                    // Clearing the queue on the UI thread drops commands queued before the save,
                    // so the loop does not resend them afterwards.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                        statusLabel.Content = "Save was successful.";
                        commands.Clear();
                    }));
                    // Sets a deadline one minute after the successful write.
                    DateTime checkTime = DateTime.Now.AddMinutes(1);

                    // After a save, this waits up to one minute for the device to answer a
                    // product table read, retrying every 250 ms. It then reads the setup table
                    // whether or not an answer came. Both run on this worker, not the UI thread.
                    while (DateTime.Now < checkTime)
                    {
                        byte[] readTime = connectionFactory.ReadProductTable();

                        if (readTime != null && readTime.Length > 0)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250);
                    }

                    // The device's new setup table is read after the wait loop ends, whether or
                    // not the product table answered.
                    byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();

                    // All reloading and messages run on the UI thread. The nested Invoke inside it
                    // runs its delegate at once on that same thread.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                // ProductInfo is read from the device again only when one is
                                // already set, and then processed.
                                if (ProductInfo != null)
                                {
                                    ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                                    ProcessProductDetails(ProductInfo);
                                }

                                // The controls are reloaded from the new setup data, and screen
                                // access is set again after the reload.
                                LoadConnectedDeviceDetails(deviceNewSetupData);
                                SetScreenAccess();
                            }));

                            // The serialisation and classification messages apply whenever cmdType
                            // is one of those types. A flash or clone write gets a message only
                            // when the map was opened offline.
                            if (cmdType == CommandType.DeviceSerialisation)
                            {
                                System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was serialised successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.DeviceClassification)
                            {
                                System.Windows.MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.FlashWrite && isMapOpenedOffline)
                            {
                                System.Windows.MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.CloneWrite && isMapOpenedOffline)
                            {
                                System.Windows.MessageBox.Show(Application.Current.MainWindow, "The map was cloned successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }

                            SetConnectionImage("connected");
                        }
                        else
                        {
                            // Shown when the device gave no setup data after the write.
                            System.Windows.MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        // Runs in both cases. The offline flag is cleared only after the messages
                        // above have read it, and the map path is emptied with it.
                        SetConnectionImage("connected");
                        isMapOpenedOffline = false;
                        mapPathDetail = "";
                    }));
                }
                else
                {
                    // A rejected write leaves the device state unchanged. The user is warned, and
                    // the image is set to "pending".
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again or if this message continues to show, increase the flash write interval time in your settings!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        statusLabel.Content = "Save was not successful. Please try again.";
                        SetConnectionImage("pending");
                    }));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only. The lines after the try still run.
                TuningFactory.LogError("An error occured during a major flash process. Error: " + ex.ToString());
            }

            // Always runs, so the loop resumes polling with the device marked live, whichever way
            // the write ended.
            DeviceConnectionLive = true;

            PauseDeviceConnectionThread = false;

        }

        #endregion

        #endregion

    }
}
