/*
 * Manages the window's login session, decides which device actions are shown for the logged-in
 * member and the connected device, and feeds live device readings into the view model. Login and
 * logout, from either the menu or the toolbar buttons, end in SetSessionLoginDetails, which stores
 * the member in SessionMember and then calls SetScreenAccess to rebuild the visible actions.
 * Loading a newly connected device runs ProcessLoadConnectedDeviceDetails on a BackgroundWorker:
 * it reads the limit table (retrying if the user agrees), looks the device up, then runs
 * ProcessSetupTable and SetScreenAccess on the UI thread. Work that may start off the UI thread
 * reaches controls through Dispatcher.Invoke, and the larger methods log exceptions through
 * TuningFactory.LogError instead of rethrowing them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.ViewModel;
using Microsoft.Win32;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;



namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Callbacks

        /// <summary>
        /// Hides the readout panel for a table when its limits are both zero. Table IDs 0 to 14
        /// follow the same order as the bytes of a real-time packet in ProcessRealTimeData, so ID 0
        /// is RPM and ID 14 is the error code. The method only ever collapses a panel and never
        /// makes one visible again. IDs outside 0 to 14 fall to the default case and change
        /// nothing.
        /// </summary>
        public void ProcessTableLimitDataSet(int tableID, int minValue, int maxValue)
        {
            try
            {
                // Dispatcher.Invoke runs the switch on the UI thread and blocks the caller until
                // it finishes, so this callback can be raised from the device thread. Exceptions
                // thrown inside the delegate are rethrown here and end up in the catch below.
                Dispatcher.Invoke(
                    new Action(() =>
                    {
                        switch (tableID)
                        {
                            case 0:
                                // Both bounds must be zero. For example, tableID 0 with limits 0
                                // and 0 collapses rpmDigitalPanel, while limits 0 and 120 leave it
                                // as it is.
                                if (minValue == 0 && maxValue == 0)
                                {
                                    rpmDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 1:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    speedDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 2:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    mapDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 3:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    throttleTPSDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 4:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    lambdaDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 5:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    waterTemperatureDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 6:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    airTemperatureDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 7:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    potDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 8:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    batteryDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 9:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    altitudeDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 10:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    fuelPressureDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 11:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    downSwitchDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 12:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    upSwitchDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 13:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    pedalTPSDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            case 14:
                                if (minValue == 0 && maxValue == 0)
                                {
                                    errorCodeDigitalPanel.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                break;
                            default:
                                break;
                        }
                    })
                   );
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured setting limits. Error: " + ex.ToString());

            }
        }

        /// <summary>
        /// The menu item and the toolbar button both route to the same DoLogin, so login behaves
        /// the same from either control. Logout works the same way through DoLogout.
        /// </summary>
        private void menuLogin_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        private void menuLogout_Click(object sender, RoutedEventArgs e)
        {
            DoLogout();
        }

        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            DoLogout();
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through the normal window closing sequence, so any Closing handlers on
            // this window still run.
            Close();
        }

       

        #endregion

        #region Login, Session Methods



        /// <summary>
        /// Opens the modal login dialog, prefilled with the remembered email address. The dialog
        /// receives SetSessionLoginDetails to call on a successful login and
        /// CloseLoginWindowCallback to call when it closes. One of those two callbacks must clear
        /// loginWindow, or no later login dialog can be opened.
        /// </summary>
        public void DoLogin()
        {
            try
            {
                // While a dialog reference is held, further login clicks do nothing, which stops a
                // second dialog from being stacked on the first.
                if (loginWindow == null)
                {
                    string lastEmailAddress = ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String);

                    if (lastEmailAddress.Contains(","))
                    {
                        lastEmailAddress = lastEmailAddress.Split(',')[0].ToString().Trim();
                    }

                    // The portal URL, customer code and the dictionary for the current view model
                    // language are passed to the dialog when it is built. A language change made
                    // while the dialog is open therefore does not reach it.
                    loginWindow = new Controls.Login.Login(SetSessionLoginDetails, CloseLoginWindowCallback, lastEmailAddress, ApplicationBranding.PortalURL, GetLanguageDictionary(ApplicationDataViewModel.Language), ApplicationBranding.CustomerCode);
                    loginWindow.Owner = this;
                    // ShowDialog blocks here until the dialog closes. A successful login may close
                    // it early from inside SetSessionLoginDetails.
                    loginWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the login window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears the dialog reference when the login window closes, so the guard in DoLogin allows
        /// the next login attempt.
        /// </summary>
        public void CloseLoginWindowCallback()
        {
            try
            {
                loginWindow = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the close login window callback method. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Asks for confirmation and then clears the session. Answering No leaves the session and
        /// the screen untouched.
        /// </summary>
        public void DoLogout()
        {
            try
            {
                if (MessageBox.Show(Application.Current.MainWindow, "You are about to logout. Are you sure you want to continue?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Passing a null member takes the logged-out path of SetSessionLoginDetails,
                    // which resets the user labels and recomputes screen access with no session.
                    // The remembered email setting is only written when a member is present, so
                    // logout leaves it as it was.
                    SetSessionLoginDetails(null, "");

                    // The batch number is reset only after SetScreenAccess has already run for the
                    // logged-out state.
                    sessionBatchNo = "0";
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured logging out. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the visibility of every session- and device-dependent action. It first
        /// collapses all of them and clears the device text boxes, then reveals items based on
        /// SessionMember, ProductInfo and ConnectedDeviceDetails. Because everything is reset
        /// first, each call reflects only the current state and nothing is left over from an
        /// earlier device or login. fileOpenButton and fileMenu are not part of that reset; only
        /// some branches set them, so they otherwise keep whatever state they had before.
        /// </summary>
        public void SetScreenAccess()
        {
            try
            {

                // The whole evaluation runs inside one Dispatcher.Invoke, so it is safe to call
                // from the background loader. When the caller is already on the UI thread, the
                // delegate runs straight away.
                Dispatcher.Invoke(
                   new Action(() =>
                   {
                       setBatchNoButton.Visibility = System.Windows.Visibility.Collapsed;

                       deviceWarningLabel.Visibility = Visibility.Collapsed;

                       dispatchDeviceButton.Visibility = Visibility.Collapsed;

                       dispatchGroupButton.Visibility = Visibility.Collapsed;

                       printBarcodeButton.Visibility = Visibility.Collapsed;

                       assignDeviceButton.Visibility = Visibility.Collapsed;

                       logoutButton.Visibility = Visibility.Collapsed;

                       loginButton.Visibility = Visibility.Visible;

                       uploadFirmwareButton.Visibility = Visibility.Collapsed;

                       activateButton.Visibility = Visibility.Collapsed;

                       eeziRiderTestButton.Visibility = Visibility.Collapsed;

                       dealerTestButton.Visibility = Visibility.Collapsed;

                       acceptButton.Visibility = Visibility.Collapsed;

                       //reset labels
                       deviceStatusTextBox.Text = "";
                       batchNoTextBox.Text = "";
                       boardDateTextBox.Text = "";
                       // A height of zero hides the dispatch group row; only the manufacturer
                       // branch below gives it height again.
                       dispatchGroupInfoRow.Height = new GridLength(0);

                       // Login state is set independently of the device, so the logout button and
                       // the manufacturer's batch controls appear even when no device is
                       // connected.
                       if (SessionMember != null)
                       {
                           logoutButton.Visibility = Visibility.Visible;
                           loginButton.Visibility = Visibility.Collapsed;

                           if (SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer)
                           {
                               // Manufacturer members get their dispatch group data listed and the
                               // 22-pixel info row together with the batch number button.
                               ListManufacturerDispatchGroupData();

                               dispatchGroupInfoRow.Height = new GridLength(22);
                               setBatchNoButton.Visibility = Visibility.Visible;
                           }
                       }


                       // With no ProductInfo, nothing device-related is shown at all. That is the
                       // no-device case: only the login controls are set.
                       if (ProductInfo != null)
                       {
                           // A product release ID of 0 stops all further checks. Setting
                           // BreakOutOfConnectionLoop also signals the connection loop to stop.
                           if (ProductInfo.ProductReleaseID == 0)
                           {
                               deviceWarningLabel.Visibility = Visibility.Visible;
                               deviceWarningLabel.Content = "Product release not initialised! Contact manufacturer!";
                               BreakOutOfConnectionLoop = true;
                           }
                           else if (ConnectedDeviceDetails != null)
                           {
                               // Status, batch number and board date are shown for any device
                               // found on the portal, whoever is logged in.
                               deviceStatusTextBox.Text = ConnectedDeviceDetails.DeviceStatusType.Description;
                               batchNoTextBox.Text = ConnectedDeviceDetails.BatchNo.ToString();

                               // BoardDate is shown by splitting its four digits into "xx/yy" form,
                               // so 1219 becomes "12/19" and 919 (its leading zero lost) "09/19".
                               if (ConnectedDeviceDetails.BoardDate > 0)
                               {
                                   boardDateTextBox.Text = ConnectedDeviceDetails.BoardDate.ToString("0000").Substring(0, 2) + "/" + ConnectedDeviceDetails.BoardDate.ToString("0000").Substring(2, 2);
                               }
                               else
                               {
                                   // Zero or negative board dates are shown as the raw number, for
                                   // example "0", because splitting them into two-digit parts
                                   // would make no sense.
                                   boardDateTextBox.Text = ConnectedDeviceDetails.BoardDate.ToString();
                               }

                               // The branches are tested in this order: company ID 1, then company
                               // IDs above 1, then the User member type. The User branch is
                               // therefore reached only when the company ID is 0 or less.
                               if (SessionMember != null)
                               {
                                   if (SessionMember.CompanyID == 1)
                                   {
                                       // A manufacturer member at company 1 sees only the dispatch
                                       // button, and only for a New device whose batch number is
                                       // still "0". Every other status shows nothing extra for
                                       // this member.
                                       if (SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer)
                                       {
                                           if (ConnectedDeviceDetails.DeviceStatusTypeID == (int)DeviceStatusGroup.New && ConnectedDeviceDetails.BatchNo == "0")
                                           {
                                               dispatchDeviceButton.Visibility = Visibility.Visible;
                                           }
                                       }
                                       else
                                       {
                                           //Manufacturer -  Dispatched, Dealer assigned
                                           //Warranty                             
                                           //Customer                             

                                           switch (ConnectedDeviceDetails.DeviceStatusTypeID)
                                           {
                                               // A dispatched device is handled only when its
                                               // dealer company ID and customer member ID are both
                                               // 1. Otherwise the warning says it went to a dealer.
                                               case (int)DeviceStatusGroup.Dispatched:
                                                   //Manufacturer

                                                   if (ConnectedDeviceDetails.DealerCompanyID == 1 && ConnectedDeviceDetails.CustomerMemberID == 1)
                                                   {
                                                       // Release 7 running program 251 is received straight
                                                       // away. Any other combination instead offers a
                                                       // firmware upload when feature bit 0 is set.
                                                       if (ProductInfo.ProductReleaseID == 7 && ProductInfo.FirmwareProgramNo == 251)
                                                       {
                                                           //receive
                                                           PerformReceiveDevice();
                                                       }

                                                       else
                                                       {
                                                           if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                                           {
                                                               uploadFirmwareButton.Visibility = Visibility.Visible;
                                                           }
                                                       }
                                                   }
                                                   else
                                                   {
                                                       //no access

                                                       deviceWarningLabel.Visibility = Visibility.Visible;
                                                       deviceWarningLabel.Content = "Device was dispatched to Dealer";
                                                   }
                                                   break;
                                               // Handling splits on whether the device runs program
                                               // 252, which the warning below names as the
                                               // activator program.
                                               case (int)DeviceStatusGroup.DealerAssigned:


                                                   //Dealer Assigned, Manufacturer only

                                                   if (ProductInfo.FirmwareProgramNo == 252)
                                                   {
                                                       // Under program 252, the EeziRider test flag decides
                                                       // between the accept/activate actions and the test
                                                       // itself.
                                                       if (ConnectedDeviceDetails.EeziRiderTestCompleted)
                                                       {

                                                           // An all-zero board serial string is treated as no
                                                           // board serial. Only release 13 can then be
                                                           // accepted; any other release is told to load
                                                           // program 252.
                                                           if (ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00")
                                                           {
                                                               // barcode serial 
                                                               if (ProductInfo.ProductReleaseID == 13 && ProductInfo.FirmwareProgramNo == 252)
                                                               {
                                                                   //Accept MK3
                                                                   acceptButton.Visibility = Visibility.Visible;
                                                               }
                                                               else
                                                               {
                                                                   deviceWarningLabel.Visibility = Visibility.Visible;
                                                                   deviceWarningLabel.Content = "Please load the activator program (252) to accept device";
                                                               }
                                                           }
                                                           else
                                                           {
                                                               //Activate


                                                               activateButton.Visibility = Visibility.Visible;

                                                               // In this branch the program number is already 252,
                                                               // so the release 7 / program 251 test cannot match.
                                                               // The upload check therefore depends only on a
                                                               // nonzero calculated board serial.
                                                               if ((ProductInfo.ProductReleaseID == 7 && ProductInfo.FirmwareProgramNo == 251) || ProductInfo.CalculatedBoardSerialNo != "00 00 00 00")
                                                               {
                                                                   if (Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 0) // check for bootloader
                                                                   {
                                                                       deviceWarningLabel.Visibility = Visibility.Visible;
                                                                       deviceWarningLabel.Content = "Bootloader not present";
                                                                   }
                                                                   else
                                                                   {
                                                                       uploadFirmwareButton.Visibility = Visibility.Visible;
                                                                   }
                                                               }
                                                           }
                                                       }
                                                       else
                                                       {
                                                           deviceWarningLabel.Visibility = Visibility.Visible;
                                                           deviceWarningLabel.Content = "Eezirider test is not completed";

                                                           // activatorMapLoaded switches between two states.
                                                           // Either the EeziRider test button is shown and file
                                                           // opening is hidden, or the test is hidden and file
                                                           // opening is offered so a map can be loaded.
                                                           if (activatorMapLoaded)
                                                           {
                                                               eeziRiderTestButton.Visibility = Visibility.Visible;
                                                               fileOpenButton.Visibility = Visibility.Collapsed;
                                                               fileMenu.Visibility = Visibility.Collapsed;
                                                           }
                                                           else
                                                           {
                                                               eeziRiderTestButton.Visibility = Visibility.Collapsed;
                                                               fileOpenButton.Visibility = Visibility.Visible;
                                                               fileMenu.Visibility = Visibility.Visible;
                                                           }
                                                       }
                                                   }
                                                   else
                                                   {

                                                       // Outside program 252, a zero board serial only
                                                       // produces a warning. A nonzero serial allows
                                                       // activation once either the EeziRider test or the
                                                       // dealer test has been completed.
                                                       if (ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00")
                                                       {
                                                           deviceWarningLabel.Visibility = Visibility.Visible;
                                                           deviceWarningLabel.Content = "Activator Program 252 required";
                                                       }
                                                       else
                                                       {
                                                           if (ConnectedDeviceDetails.EeziRiderTestCompleted || ConnectedDeviceDetails.DealerTestCompleted)
                                                           {
                                                               activateButton.Visibility = Visibility.Visible;
                                                           }
                                                       }



                                                       // The bootloader upload offer here does not depend
                                                       // on the board serial or on the test flags.
                                                       if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                                       {
                                                           uploadFirmwareButton.Visibility = Visibility.Visible;
                                                       }
                                                   }
                                                   break;
                                               // Warranty devices can be reassigned and have files
                                               // opened, with a firmware upload when the bootloader
                                               // bit is set.
                                               case (int)DeviceStatusGroup.Warranty:

                                                   assignDeviceButton.Visibility = Visibility.Visible;
                                                   fileOpenButton.Visibility = Visibility.Visible;
                                                   fileMenu.Visibility = Visibility.Visible;

                                                   if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                                   {
                                                       uploadFirmwareButton.Visibility = Visibility.Visible;
                                                   }
                                                   break;
                                           }
                                       }
                                   }
                                   else if (SessionMember.CompanyID > 1) // dealer
                                   {
                                       // Dealers only act on devices whose dealer company matches
                                       // their own company and whose customer member ID is still
                                       // 1. A mismatch shows the "not dispatched to your dealer"
                                       // warning.
                                       switch (ConnectedDeviceDetails.DeviceStatusTypeID)
                                       {
                                           case (int)DeviceStatusGroup.CustomerReceived:

                                               // A device in CustomerReceived status is received
                                               // automatically for the matching dealer; no button
                                               // is shown.
                                               if (ConnectedDeviceDetails.DealerCompany.CompanyID == SessionMember.CompanyID && ConnectedDeviceDetails.CustomerMemberID == 1)
                                               {
                                                   PerformReceiveDevice();
                                               }
                                               else
                                               {
                                                   //no access
                                                   deviceWarningLabel.Visibility = Visibility.Visible;
                                                   deviceWarningLabel.Content = "Device was not dispatched to your dealer details";
                                               }
                                               break;
                                           case (int)DeviceStatusGroup.DealerReceived:
                                               if (ConnectedDeviceDetails.DealerCompany.CompanyID == SessionMember.CompanyID && ConnectedDeviceDetails.CustomerMemberID == 1)
                                               {

                                                   // The dealer must finish the dealer test first; only
                                                   // then does the activate button replace the test
                                                   // button.
                                                   if (!ConnectedDeviceDetails.DealerTestCompleted)
                                                   {
                                                       dealerTestButton.Visibility = Visibility.Visible;
                                                   }

                                                   else
                                                   {
                                                       activateButton.Visibility = Visibility.Visible;
                                                   }
                                               }
                                               else
                                               {
                                                   //no access
                                                   deviceWarningLabel.Visibility = Visibility.Visible;
                                                   deviceWarningLabel.Content = "Device was not dispatched to your dealer details";
                                               }
                                               break;
                                           // Unlike the company 1 warranty case, dealers are not
                                           // given file open here; only assign and, where the
                                           // bootloader bit is set, upload.
                                           case (int)DeviceStatusGroup.Warranty:

                                               assignDeviceButton.Visibility = Visibility.Visible;
                                               if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                               {
                                                   uploadFirmwareButton.Visibility = Visibility.Visible;
                                               }
                                               break;
                                       }
                                   }
                                   else if (SessionMember.MemberTypeID == (int)MemberTypes.User)
                                   {
                                       switch (ConnectedDeviceDetails.DeviceStatusTypeID)
                                       {
                                           // Customers are handled the same way for both received
                                           // states. The device must belong to this member, and
                                           // then it is received and classified in that order.
                                           case (int)DeviceStatusGroup.CustomerReceived:
                                           case (int)DeviceStatusGroup.WarrantyReceived:
                                               if (ConnectedDeviceDetails.CustomerMemberID == SessionMember.MemberID)
                                               {
                                                   PerformReceiveDevice();
                                                   DoDeviceClassification();
                                               }
                                               else
                                               {
                                                   //no access
                                                   deviceWarningLabel.Visibility = Visibility.Visible;
                                                   deviceWarningLabel.Content = "Device was not dispatched to customer";
                                               }
                                               break;
                                           case (int)DeviceStatusGroup.Warranty:

                                               assignDeviceButton.Visibility = Visibility.Visible;
                                               if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                               {
                                                   uploadFirmwareButton.Visibility = Visibility.Visible;
                                               }
                                               break;
                                       }
                                   }
                               }
                               else
                               {
                                   // Without a login, only warranty devices expose actions: file
                                   // open, assign and, with a bootloader, upload.
                                   if (ConnectedDeviceDetails.DeviceStatusTypeID == (int)DeviceStatusGroup.Warranty)
                                   {
                                       fileOpenButton.Visibility = Visibility.Visible;
                                       fileMenu.Visibility = Visibility.Visible;

                                       assignDeviceButton.Visibility = Visibility.Visible;
                                       if (ProductInfo != null && Convert.ToInt32(TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0)) == 1) // check for bootloader
                                       {
                                           uploadFirmwareButton.Visibility = Visibility.Visible;
                                       }
                                   }
                                   else
                                   {
                                       if (ProductInfo != null)
                                       {
                                           // For programs 251 and 252 the user is prompted to log
                                           // in; other programs show no warning.
                                           if (ProductInfo.FirmwareProgramNo == 251 || ProductInfo.FirmwareProgramNo == 252)
                                           {
                                               deviceWarningLabel.Visibility = Visibility.Visible;
                                               deviceWarningLabel.Content = "Please login in to enable further options on the device";
                                           }
                                       }
                                   }
                               }

                               // Print barcode depends only on the raw status ID being above 3 and
                               // ignores who is logged in, so it also appears when no one is
                               // logged in.
                               if (ConnectedDeviceDetails.DeviceStatusTypeID > 3)
                               {
                                   printBarcodeButton.Visibility = Visibility.Visible;
                               }
                           }
                           else
                           {
                               // Reached when ProductInfo has a nonzero release but no portal
                               // record was loaded. That includes the case where the loader
                               // skipped the lookup because a serial byte was 255.
                               deviceWarningLabel.Visibility = System.Windows.Visibility.Visible;
                               deviceWarningLabel.Content = "Device not detected on the portal";
                           }
                       }

                   })
               );
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the screen access. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Stores the session member and refreshes the whole screen. A null member means logged
        /// out. The login dialog calls this on success and DoLogout calls it with null. Labels and
        /// buttons are touched directly, without the dispatcher, so callers must be on the UI
        /// thread.
        /// </summary>
        public void SetSessionLoginDetails(Member memberDetails, string emailAddress)
        {
            try
            {
                SessionMember = memberDetails;

                if (SessionMember != null)
                {
                    // The remembered address is cleared before the new one is saved. A login that
                    // supplies a blank email therefore ends with nothing remembered.
                    ConfigurationMethods.SaveSettings("RememberEmailAddress", "");

                    loggedInUserDetailsLabel.Content = SessionMember.FirstName + " " + SessionMember.LastName;
                    loggedInUserCompanyLabel.Content = SessionMember.CompanyName;
                    logoutButton.Visibility = Visibility.Visible;
                    loginButton.Visibility = Visibility.Collapsed;

                    if (emailAddress != null && emailAddress.ToString().Trim() != "")
                    {
                        ConfigurationMethods.SaveSettings("RememberEmailAddress", emailAddress);
                    }

                    // Closing the dialog from this callback ends its ShowDialog in DoLogin.
                    // Clearing the reference lets a later login open a new dialog.
                    if (loginWindow != null)
                    {
                        loginWindow.Close();
                        loginWindow = null;
                    }

                    // Adds the device automatically when a company 1 manufacturer logs in while a
                    // live device is connected that has product info but no portal record. Because
                    // of this, logging in can register a device the portal did not know.
                    if (DeviceConnectionLive && ProductInfo != null && ConnectedDeviceDetails == null && SessionMember.MemberTypeID == (int)MemberTypes.Manufacturer && SessionMember.CompanyID == 1)
                    {
                        PerformAddDevice();
                    }
                }
                else
                {
                    loggedInUserDetailsLabel.Content = "Not logged in";
                    loggedInUserCompanyLabel.Content = "Not logged in";
                }

                // Screen access is recomputed on both the login and logout paths, after
                // SessionMember has its new value.
                SetScreenAccess();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occure setting the session logged in user details. Error: " + ex.ToString());
            }
        }

        #endregion

        #region Real-time status 

        /// <summary>
        /// Decodes one real-time packet into the view model and refreshes the warning label and
        /// switch lamps. Each of the first 15 bytes is one reading, in the same order as the table
        /// IDs in ProcessTableLimitDataSet. Shorter packets are ignored without any message, and
        /// bytes after the fifteenth are not read.
        /// </summary>
        public void ProcessRealTimeData(byte[] data)
        {
            try
            {
                if (data.Length >= 15)
                {
                    // RPM is sent in hundreds, so a byte of 35 becomes 3500 and the largest value,
                    // 255, becomes 25500.
                    ApplicationDataViewModel.RPM = Convert.ToInt32(data[0]) * 100;
                    ApplicationDataViewModel.Speed = Convert.ToInt32(data[1]);
                    ApplicationDataViewModel.Map = Convert.ToInt32(data[2]);
                    ApplicationDataViewModel.ThrottleTPS = Convert.ToInt32(data[3]);
                    ApplicationDataViewModel.Lambda = Convert.ToInt32(data[4]);
                    ApplicationDataViewModel.WaterTemperature = Convert.ToInt32(data[5]);
                    ApplicationDataViewModel.AirTemperature = Convert.ToInt32(data[6]);
                    ApplicationDataViewModel.POT = Convert.ToInt32(data[7]);
                    // Battery arrives in tenths, so a byte of 125 becomes 12.5.
                    ApplicationDataViewModel.Battery = (Convert.ToDouble(data[8]) / 10); //Divide by 10
                    ApplicationDataViewModel.Altitude = Convert.ToInt32(data[9]);
                    ApplicationDataViewModel.FuelPressure = Convert.ToInt32(data[10]);
                    ApplicationDataViewModel.DownSwitch = Convert.ToInt32(data[11]);
                    ApplicationDataViewModel.UpSwitch = Convert.ToInt32(data[12]);
                    ApplicationDataViewModel.PedalTPS = Convert.ToInt32(data[13]);
                    ApplicationDataViewModel.ErrorCode = Convert.ToInt32(data[14]);

                    // The view model properties are set on the calling thread above. Only direct
                    // control updates are marshalled to the UI thread here.
                    Dispatcher.Invoke(
                   new Action(() =>
                   {
                       // Error codes 253 and 24 each put their own message in the warning label.
                       // Other codes leave the label as it is, so an earlier warning stays visible
                       // after the error clears.
                       if (ApplicationDataViewModel.ErrorCode == 253)
                       {
                           if (deviceWarningLabel.Visibility != Visibility.Visible)
                           {
                               deviceWarningLabel.Visibility = Visibility.Visible;
                           }
                           deviceWarningLabel.Content = "Code space is erased! Contact manufacturer!";
                       }
                       else if (ApplicationDataViewModel.ErrorCode == 24)
                       {
                           if (deviceWarningLabel.Visibility != Visibility.Visible)
                           {
                               deviceWarningLabel.Visibility = Visibility.Visible;
                           }
                           deviceWarningLabel.Content = "Bootloader Not Present!";
                       }


                       // The lamp images are only swapped for switch panels that have not been
                       // collapsed by a zero limit table. Any value above 0 shows the on image. A
                       // new BitmapImage is built for every packet.
                       if (downSwitchDigitalPanel.Visibility != System.Windows.Visibility.Collapsed)
                       {
                           if (ApplicationDataViewModel.DownSwitch > 0)
                           {
                               downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                           }
                           else
                           {
                               downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                           }
                       }
                       if (upSwitchDigitalPanel.Visibility != System.Windows.Visibility.Collapsed)
                       {
                           if (ApplicationDataViewModel.UpSwitch > 0)
                           {
                               upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                           }
                           else
                           {
                               upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                           }
                       }
                   })
               );
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing real time thread data. Error: " + ex.ToString());
            }
        }

        #endregion

        #region Load Connected Device Data

        /// <summary>
        /// Shows the loading panel, then runs ProcessLoadConnectedDeviceDetails on a
        /// BackgroundWorker so the device reads and the portal lookup do not block the UI thread.
        /// The panel is hidden again in WorkerCompleted.
        /// </summary>
        public void LoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                // statusLabel is cleared and the panel shown synchronously, before the worker
                // starts, so the panel is visible for the whole load.
                Dispatcher.Invoke(
                new Action(() =>
                {
                    statusLabel.Content = "";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                })
            );

                BackgroundWorker bw = new BackgroundWorker();
                bw.WorkerReportsProgress = true;

                bw.DoWork += new DoWorkEventHandler(
                delegate(object o, DoWorkEventArgs args)
                {
                    ProcessLoadConnectedDeviceDetails(setupTableData);
                });

                // WorkerCompleted runs after DoWork returns, including the early return when the
                // user declines the retry.
                bw.RunWorkerCompleted += WorkerCompleted;

                bw.RunWorkerAsync();

            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the load connected device details method. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Loads everything for a newly connected device: it resets the controls, applies the
        /// product details, reads the limit table (asking whether to retry on failure), looks the
        /// device up by serial, and finally applies the setup table and screen access.
        /// LoadCompleted is false while this runs. It only becomes true on the normal path, so a
        /// declined retry or an exception leaves it false.
        /// </summary>
        public void ProcessLoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                LoadCompleted = false;
                Dispatcher.Invoke(
                new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                    ClearControlsToDefaults();
                })
            );

                // With no connection factory, all device work is skipped and LoadCompleted still
                // becomes true, leaving the controls at their cleared defaults.
                if (connectionFactory != null)
                {
                    Dispatcher.Invoke(
                   new Action(() =>
                   {
                       SetConnectionImage("connected");

                       if (ProductInfo != null)
                       {
                           ProcessProductDetails(ProductInfo);
                       }
                   })
               );


                    // Only programs 247, 248, 251 and 252 require a valid limit table before the
                    // load continues.
                    if (ProductInfo.FirmwareProgramNo == 247 || ProductInfo.FirmwareProgramNo == 248 || ProductInfo.FirmwareProgramNo == 251 || ProductInfo.FirmwareProgramNo == 252)
                    {
                        bool limitValid = true;

                        // ProcessTableLimits is called again after each Yes answer, so the loop
                        // runs until a read succeeds or the user answers No.
                        while (!ProcessTableLimits())
                        {
                            Dispatcher.Invoke(
                    new Action(() =>
                    {
                        // The message box and both answers run inside Dispatcher.Invoke, so the
                        // Thread.Sleep calls below pause the UI thread for 250 ms.
                        if (MessageBox.Show(Application.Current.MainWindow, "The limit table data string was not read correctly. Do you want to retry?", "Setup Table Error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            // Both answers set BreakOutOfConnectionLoop and clear
                            // PauseDeviceConnectionThread. No then marks the limits invalid so the
                            // loop and the method stop.
                            BreakOutOfConnectionLoop = true;
                            PauseDeviceConnectionThread = false;
                            Thread.Sleep(250);


                            limitValid = false;
                        }
                        else
                        {
                            BreakOutOfConnectionLoop = true;
                            PauseDeviceConnectionThread = false;
                            Thread.Sleep(250);


                            // On Yes, the device is reconnected if the factory has gone. Otherwise
                            // product info is read twice in a row before the next attempt.
                            if (connectionFactory == null)
                            {
                                ReconnectDevice();
                            }
                            else
                            {
                                SharedDeviceMethods.ReadProductInfoData(connectionFactory);
                                SharedDeviceMethods.ReadProductInfoData(connectionFactory);
                            }
                        }

                    })
                );

                            // limitValid is set inside the UI delegate, and Invoke waits for that
                            // delegate to finish, so the value is current by the time it is tested
                            // here.
                            if (!limitValid)
                            {
                                break;
                            }
                        }

                        if (!limitValid)
                        {
                            // Returning here skips the portal lookup, ProcessSetupTable and
                            // SetScreenAccess, and leaves LoadCompleted false.
                            return;
                        }
                    }

                    // The setup table is stored before ProcessSetupTable runs further down.
                    SetupTableData = setupTableData;

                    // Cleared first so the details of a previous device never survive. A skipped
                    // or unsuccessful lookup leaves it null, which SetScreenAccess reports as not
                    // detected on the portal.
                    ConnectedDeviceDetails = null;

                    // A 255 in any of the four serial bytes skips the portal lookup. For example,
                    // serial bytes 12, 34, 255, 7 leave ConnectedDeviceDetails null.
                    if (ProductInfo != null && ProductInfo.DeviceSerialNumber0 != 255 && ProductInfo.DeviceSerialNumber1 != 255 && ProductInfo.DeviceSerialNumber2 != 255 && ProductInfo.DeviceSerialNumber3 != 255)
                    {
                        GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID);
                    }

                    Dispatcher.Invoke(
                   new Action(() =>
                   {
                       // The setup table is processed before SetScreenAccess, and both run in one
                       // UI call. SetScreenAccess's own Invoke therefore runs inline here.
                       ProcessSetupTable();
                       SetScreenAccess();
                   })
               );
                }

                LoadCompleted = true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured loading the connected device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Hides the loading panel however the background load ended, whether it returned early,
        /// finished normally or logged an exception.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(
           new Action(() =>
           {
               loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
           })
       );
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the work completed event. Error: " + ex.ToString());
            }
        }

        #endregion
    }
}
