/*
 * Handles the main window's startup, its menus, showing device details, saving window settings and
 * checking for updates. The constructor sets the invariant culture, may warn about low memory, and
 * loads the XAML. It then either shows the terms dialog or calls StartApplication directly; the
 * dialog's accept callback also calls StartApplication. StartApplication restores the saved window
 * size and position, applies settings through SetupUICallback, and starts the background
 * connection and update threads plus a 30-second dispatcher timer. ProcessProductDetails turns a
 * Product's numeric codes into text through lookup lists. CheckForUpdate compares change-set
 * numbers taken from the portal's zip file names with ChangeSetNo, and can replace the running
 * build.
 */
namespace DeviceManager.WPF
{
    using DeviceManager.WPF.ViewModel;
    using Microsoft.VisualBasic.Devices;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using TuningLibrary.BL.Factories;
    using TuningLibrary.BL.Entities.Branding;
    using TuningLibrary.BL.Factories.ConnectionFactory;
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.Methods;
    using TuningLibrary.BL.Entities.Command;
    using TuningLibrary.BL.SharedControls.Settings;
    using TuningLibrary.BL.Entities.Product;
    using TuningLibrary.BL.SharedControls.TermsAndConditions;
    using Microsoft.Win32;
    using TuningLibrary.BL.Entities.ComboBoxBindItem;

    /// <summary>
    /// Source file for the MainWindow.xaml file.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables

        /// <summary>
        /// Declared variable for the object that defining if the application is in beta.
        /// </summary>
        private bool IsBeta = true;

        /// <summary>
        /// Declared variable for the object that defines the major and minor release versions.
        /// </summary>
        private string ReleaseVersion = "1.0";

        /// <summary>
        /// Declared variable for the object defining the change set to this build.
        /// </summary>
        private int ChangeSetNo = 14;

        /// <summary>
        /// Defines a temporary release detail to push betas so that they have a unique number without change set adjustment.
        /// </summary>
        private string DevelopmentNo = "";

        /// <summary>
        /// Declared variable for the object containing the application branding details.
        /// </summary>
        private Branding ApplicationBranding = new Branding(1);

        /// <summary>
        /// Declared variable for the object that defining the API key details for the auto update service.
        /// </summary>
        private string appAPIKey = "YOUR_API_KEY";

        /// <summary>
        /// Declared variable for the object that defining the auth key details for the auto update service.
        /// </summary>
        private string appAuthKey = "YOUR_AUTH_KEY";

        /// <summary>
        /// Declared variable for the object that defining the release date of this build.
        /// </summary>
        private string ReleaseDate = "2023-03-28 20:00:00";

        /// <summary>
        /// Declared variable defining the list of commands.
        /// </summary>
        public List<Command> commands = new List<Command>();

        /// <summary>
        /// Declared variable defining the map detail path.
        /// </summary>
        private string mapPathDetail = "";

        /// <summary>
        /// Declared variable defining the session batch number.
        /// </summary>
        private string sessionBatchNo = "0";

        /// <summary>
        /// Declared variable defining the start date of the current session.
        /// </summary>
        private DateTime lastActiveConnectionTime = DateTime.Now;

        /// <summary>
        /// Declared variable defining if coms must be reset.
        /// </summary>
        private bool resetComs = true;

        /// <summary>
        /// Declared variable to contain the star and stop balance.
        /// </summary>
        private string strBalance = "";

        /// <summary>
        /// Declared variable defining the application status messages.
        /// </summary>
        private string messageStr = "";

        private string useFirmwareFileName = "";

        #endregion

        #region Product Details

        /// <summary>
        /// Generic method to display all the product details on the screen.
        /// </summary>
        /// <param name="product">The product object that must be displayed.</param>
        public void ProcessProductDetails(Product product)
        {
            // The whole mapping is wrapped so that a failing lookup is only logged. Controls
            // written before the failure keep their new values, and every later control keeps
            // whatever it showed before.
            try
            {
                // A null product returns without touching any control, so the previous device's
                // details stay on screen.
                if (product != null)
                {
                    // The lookup lists are fetched again on each call. Product release
                    // descriptions depend on the language that SetLanguageDictionary stored in the
                    // view model, so that method must run first for the text to be localised.
                    var listProductReleaseTypeItems = TuningFactory.ListProductReleaseTypes(ApplicationDataViewModel.Language);
                    var listFirmwareVersions = TuningFactory.ListFirmwareVersionTypes();

                    // Hardware release types are filtered by the branding customer code, so the
                    // same ID can show different text for different brands.
                    var listHardwareReleaseTypeItems = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);
                    this.deviceSerialNumberTextBox.Text = product.CalculatedSerialNo;
                    this.boardSerialNumberTextBox.Text = product.CalculatedBoardSerialNo;

                    // Find returns null when no entry has the product's ID. The else branch then
                    // shows the raw number instead of a description.
                    var getHardwareRelease = listHardwareReleaseTypeItems.Find(h => h.ID == product.CalculatedHardwareReleaseID);
                    if (getHardwareRelease != null)
                    {
                        this.hardwareReleaseTextBox.Text = getHardwareRelease.Description;
                        // The device image is chosen from the description just written into
                        // hardwareReleaseTextBox, so the text must be set before this call.
                        SharedDeviceMethods.SetDeviceImage(this.ApplicationBranding.CustomerCode, this.hardwareReleaseTextBox.Text, this.devicePictureBox, product.ProductReleaseID);
                    }
                    else
                    {
                        // For example, if hardware release ID 12 has no entry, the box shows "12"
                        // and the device picture is left unchanged.
                        this.hardwareReleaseTextBox.Text = product.CalculatedHardwareReleaseID.ToString();
                    }

                    var getProductRelease = listProductReleaseTypeItems.Find(p => p.ID == product.ProductReleaseID);
                    if (getProductRelease != null)
                    {
                        this.productReleaseTextBox.Text = getProductRelease.Description;
                    }
                    else
                    {
                        // Uses the same fallback as the hardware release: an unknown product
                        // release ID is shown as its number.
                        this.productReleaseTextBox.Text = product.ProductReleaseID.ToString();
                    }

                    this.creditsTextBox.Text = product.Credits.ToString();

                    //Program restrictions
                    if (product.FirmwareNumberLocked > 0)
                    {
                        // Any positive firmware number is shown as a restriction. Zero or a
                        // negative value counts as no restriction.
                        this.programRestrictionTextBox.Text = "Restricted to firmware type " + product.FirmwareNumberLocked.ToString();
                    }
                    else
                    {
                        this.programRestrictionTextBox.Text = "No restrictions";
                    }

                    // Codes 1 to 11 map to named firmware kinds. The text goes into
                    // productNumberTextBox, not programRestrictionTextBox.
                    switch (product.FirmwareTypeLocked)
                    {
                        case 1:
                            this.productNumberTextBox.Text = "Restricted to ECU";
                            break;

                        case 2:
                            this.productNumberTextBox.Text = "Restricted to TCU";
                            break;

                        case 3:
                            this.productNumberTextBox.Text = "Restricted to Cam Control";    
                            break;

                        case 4:
                            this.productNumberTextBox.Text = "Restricted to Throttle by Wire"; 
                            break;

                        case 5:
                            this.productNumberTextBox.Text = "Restricted to Simulator";
                            break;

                        case 6:
                            this.productNumberTextBox.Text = "Restricted to Boost Control";
                            break;

                        case 7:
                            this.productNumberTextBox.Text = "Restricted to Serializer";
                            break;

                        case 8:
                            this.productNumberTextBox.Text = "Restricted to Test Program";
                            break;

                        case 9:
                            this.productNumberTextBox.Text = "Restricted to Recover Program";
                            break;

                        case 10:
                            this.productNumberTextBox.Text = "Restricted to WiFi Module";
                            break;

                        case 11:
                            this.productNumberTextBox.Text = "Restricted to Body Computer";
                            break;

                        default:
                            // Other positive codes, 255 included, are shown as plain numbers. Zero
                            // or a negative value means no restriction.
                            if (product.FirmwareTypeLocked > 0)
                            {
                                this.productNumberTextBox.Text = "Restricted to firmware type " + product.FirmwareTypeLocked.ToString();
                            }
                            else
                            {
                                this.productNumberTextBox.Text = "No restrictions";
                            }
                            break;
                    }

                    //Check if its a custom program
                    if(product.FirmwareTypeLocked > 0 || (product.FirmwareNumberLocked > 0 && this.isMapOpenedOffline == false))
                    {
                        // The label is shown when any type lock is set, or when a number lock is
                        // set and no map was opened offline. Both values at 255 are an exception:
                        // that pair hides the label even though both locks are positive.
                        if(product.FirmwareTypeLocked == 255 && product.FirmwareNumberLocked == 255)
                        {
                            this.sponsoredDeviceLabel.Visibility = System.Windows.Visibility.Hidden;
                        }
                        else
                        {
                            this.sponsoredDeviceLabel.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else
                    {
                        // Reached when neither lock counts, for example when only a number lock is
                        // set while isMapOpenedOffline is true.
                        this.sponsoredDeviceLabel.Visibility = System.Windows.Visibility.Hidden;
                    }

                    // Shows the number with the trimmed name in brackets; for example, 42 and "
                    // Stage1 " give "42 (Stage1)".
                    this.programNumberTextBox.Text = product.FirmwareProgramNo.ToString() + " (" + product.FirmwareName.Trim() + ")";

                    var getSoftwareVersion = listFirmwareVersions.Find(f => f.ID == product.FirmwareVersion);
                    if (getSoftwareVersion != null)
                    {
                        // Builds software.protocol plus the upper-cased version description; for
                        // example, 3, 7 and "b" give "3.7.B". Without a matching description, the
                        // suffix is left off and the result is "3.7".
                        this.versionTextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString() + "." + (getSoftwareVersion.Description).ToString().ToUpper();
                    }
                    else
                    {
                        this.versionTextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString();
                    }

                    this.brandCodeTextBox.Text = (product.CalculatedCustomerCode).ToString();

                    switch (product.DeviceHardwareStatus)
                    {
                        // Codes 0, 1 and 255 all read as the manufacture process stage.
                        case 0:
                        case 1:
                        case 255:
                            this.deviceHardwareStatusTextBox.Text = "Manufacture Process";
                            break;

                        case 2:
                            this.deviceHardwareStatusTextBox.Text = "Manufacture Dispatch";
                            break;

                        case 3:
                            this.deviceHardwareStatusTextBox.Text = "TalvaTra Received";
                            break;

                        case 4:
                            this.deviceHardwareStatusTextBox.Text = "TalvaTra Dispatch";
                            break;

                        case 5:
                            this.deviceHardwareStatusTextBox.Text = "Dealer Received";
                            break;

                        case 6:
                            this.deviceHardwareStatusTextBox.Text = "Dispatched";
                            break;

                        case 7:
                            this.deviceHardwareStatusTextBox.Text = "Active";
                            break;

                        // Any code not listed leaves deviceHardwareStatusTextBox with its previous
                        // text.
                        default:

                            break;
                    }

                    // Bit 0 of DeviceFeatures is the bootloader flag. The label becomes visible
                    // only once a product has been processed.
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceFeatures, 0)) == 0)
                    {
                        bootloaderLabel.Content = "Bootloader not present";
                    }
                    else
                    {
                        bootloaderLabel.Content = "Bootloader present";
                    }
                    this.bootloaderLabel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                // Only logged; the user sees no message, and the fields may be partly updated.
                TuningFactory.LogError("Error occured processing harware release data. Error: " + e.ToString());
            }
        }

        #endregion

        #region Setup Data

        /// <summary>
        /// Generic method to display all the setup data details on the setup screen.
        /// </summary>
        public void ProcessSetupTable()
        {
            try
            {
                // Only element 4 of SetupTableData is shown. If the table is null or has fewer
                // than five entries, the exception is caught and logged, and the text box keeps
                // its old value.
                this.flashMemoryTextBox.Text = SetupTableData[4].ToString();
            }
            catch (Exception e)
            {
                TuningFactory.LogError("Error occured applying setup data to UI. Error: " + e.ToString());
            }
        }

        #endregion

        #region Main menu Handlers

        /// <summary>
        /// Main menu about button click event containing the release notes.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The routed event arguments.</param>
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click creates a new release notes window. Show is not modal, so several can
                // be open at once.
                Controls.ReleaseNotes.ReleaseNotes window = new Controls.ReleaseNotes.ReleaseNotes();
                window.Show();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu about click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Main menu settings click event that opens the settings screen.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The routed event arguments.</param>
        private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The field is non-null while the settings window is open, so a second open is
                // blocked. CloseSettingsFormCallback must reset it, or the menu item does nothing
                // from then on.
                if (this.SettingsForm == null)
                {
                    // The two callbacks let the settings window clear SettingsForm when it closes.
                    // They also let it push each changed setting back by name through
                    // SetupUICallback.
                    this.SettingsForm = new Settings(false, false, false, false, false, null, this.CloseSettingsFormCallback, this.SetupUICallback, ApplicationBranding.CustomerCode, null, "DeviceManager");
                    SettingsForm.Owner = this;
                    // ShowDialog is modal, so this handler does not return until the settings
                    // window closes.
                    SettingsForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the settings window. Error: " + ex.ToString());
                // Unlike most handlers here, this one also tells the user about the failure, not
                // just the log.
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the settings window.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Callback for the close settings event that destroys the settings object.
        /// </summary>
        public void CloseSettingsFormCallback()
        {
            // Resetting the field lets MenuItem_Settings_Click open a fresh settings window next
            // time.
            this.SettingsForm = null;
        }

        #endregion

        #region Initialisation

        /// <summary>
        /// Main window constructor.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // The invariant culture makes later Convert calls on stored settings parse "1.5"
                // the same way on every locale. It is set before any setting is read.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                // The flag is saved only when the warning is shown. On machines with more than
                // 2048 MB, the memory check runs again on every start.
                if (Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("MemoryWarningAccepted", TypeCode.Boolean)) == false)
                {
                    // TotalPhysicalMemory is in bytes, and dividing by 1024 twice gives megabytes.
                    // For example, 2147483648 bytes gives 2048 MB, which still triggers the
                    // warning because the test is inclusive.
                    ulong getPhysicalMemory = ((ulong)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024 / 1024);
                    if (getPhysicalMemory <= (ulong)2048)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Please note that your computer has less than 2048MB of memory. Please note that some features might not work properly.", "Low Memory", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ConfigurationMethods.SaveSettings("MemoryWarningAccepted", "True");
                    }
                }

                // The XAML must be loaded before DataContext is read. If DataContext is not an
                // ApplicationViewModel, the cast throws and the catch below reports a startup
                // error.
                this.InitializeComponent();
                this.ApplicationDataViewModel = (ApplicationViewModel)this.DataContext;

                // Comparing the current machine name with the saved one makes the terms appear
                // again when the settings are moved to another computer.
                string CurrentMachineName = System.Environment.MachineName;
                string SavedMachineName = ConfigurationMethods.RetrieveSettings("MachineName", TypeCode.String);

                if (ApplicationBranding.PromptTermsAndConditions == true)
                {
                    if (Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("TermsAndConditions", TypeCode.Boolean)) == false || CurrentMachineName.Trim() != SavedMachineName.Trim())
                    {
                        var termsWindow = new TermsAndConditions(this.AcceptTermsCallback, this.DeclineTermsCallback, ApplicationBranding.CustomerCode);
                        // The window stays hidden while the modal terms dialog is open.
                        // AcceptTermsCallback starts the application and shows the window;
                        // DeclineTermsCallback ends the process.
                        this.Visibility = Visibility.Hidden;
                        termsWindow.ShowDialog();
                    }
                    else
                    {
                        // Terms were already accepted on this machine, so startup goes ahead
                        // without the dialog.
                        this.StartApplication();
                    }
                }
                else
                {
                    this.StartApplication();
                }
            }
            catch (Exception ex)
            {
                // Startup errors go to a message box only and are not logged, unlike the other
                // handlers.
                MessageBox.Show(Application.Current.MainWindow, "An error occured starting up the application. Please contact your service provider. Error: " + ex.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Setup Callbacks

        /// <summary>
        /// Setup callback method.
        /// </summary>
        /// <param name="bindAll">Boolean object parameter defining if all the propeties must be bind.</param>
        /// <param name="propertyName">String object parameter containing the property name, if only a single bind is requested.</param>
        public void SetupUICallback(bool bindAll, string propertyName)
        {
            try
            {
                // The full bind runs from StartApplication. The settings window passes a single
                // property name when one value changes.
                if (bindAll == true) //Bind all the settings
                {
                    // The language is applied first, so a later failure in this block still leaves
                    // the language set.
                    this.SetLanguageDictionary();

                    // The colour is stored as an "R,G,B" string; for example, "0,128,255" splits
                    // into three bytes. Fewer than three parts, or a part outside 0 to 255,
                    // throws. The catch then skips the Bluetooth settings below as well.
                    this.waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(
                           Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]),
                           Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]),
                           Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])));

                    // Both Bluetooth values are read as strings and converted: "True" or "False"
                    // for the flag, and an integer for the delay.
                    this.ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                    this.ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                }
                else //Bind the single setting parameter only
                {
                    // Property names not listed here are ignored, so a new setting needs its own
                    // case to take effect without a restart.
                    switch (propertyName)
                    {
                        case "LoadingIndicatorColor":
                            this.waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(
                                Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]),
                                Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]),
                                Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])));
                            break;

                        case "BluetoothDevice":
                            this.ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                            break;

                        case "BluetoothDeviceDelay":
                            this.ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged, so a bad stored value leaves the earlier UI state in place.
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        #endregion

        #region Terms & Conditions

        /// <summary>
        /// Terms and condtions on accept call back event.
        /// </summary>
        public void AcceptTermsCallback()
        {
            try
            {
                // The machine name is saved together with the acceptance, so the constructor's
                // check passes on this machine next time.
                ConfigurationMethods.SaveSettings("MachineName", System.Environment.MachineName);
                ConfigurationMethods.SaveSettings("TermsAndConditions", "True");

                // StartApplication runs before the window is shown, so the saved size and position
                // are applied while it is still hidden.
                this.StartApplication();
                this.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Terms and conditions on decline call back event.
        /// </summary>
        public void DeclineTermsCallback()
        {
            try
            {
                // Exit code 1 ends the process at once, so Window_Closing does not run and the
                // window settings are not saved.
                System.Environment.Exit(1);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Starts up the application. This method is called once the initialisation process has completed and accepted.
        /// </summary>
        public void StartApplication()
        {
            try
            {
                // When the window was saved as maximised, only the maximised state is restored
                // here, not the stored width and height.
                if (Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("WindowMaximised", TypeCode.Boolean)) == true)
                {
                    this.WindowState = WindowState.Maximized;
                }
                else
                {
                    this.WindowState = WindowState.Normal;
                    this.Width = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowWidth", TypeCode.Double));
                    this.Height = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowHeight", TypeCode.Double));
                }

                // The position is restored in both cases, from the values SaveWindowsSettings
                // stored as whole numbers.
                this.Left = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationX", TypeCode.Double));
                this.Top = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationY", TypeCode.Double));

                // The branded image replaces the picture only when one exists. The icon is always
                // assigned, even if the result is null.
                ImageSource tunerImage = SharedDeviceMethods.GetTunerImage(ApplicationBranding.CustomerCode);
                 this.Icon = SharedDeviceMethods.GetTunerIcon(ApplicationBranding.CustomerCode);
                if (tunerImage != null)
                {
                    this.devicePictureBox.Source = tunerImage;
                }

                // These steps run on the UI thread before the worker threads start, so the
                // controls are already set to their defaults by then.
                this.SetScreenAccess();
                this.SetupUICallback(true, "");
                this.ClearControlsToDefaults();

                // Background threads do not keep the process alive once the window is gone.
                this.ConnectionThread = new Thread(this.ConnectionDoWork);
                this.ConnectionThread.IsBackground = true;
                this.ConnectionThread.Start();

                // The startup update check runs off the UI thread and with messages turned off.
                // Only its download prompt goes back to the UI thread, through Dispatcher.Invoke.
                this.UpdateThread = new Thread(this.StartCheckForUpdate);
                this.UpdateThread.IsBackground = true;
                this.UpdateThread.Start();

                // A DispatcherTimer ticks on the UI thread, so Timer_Tick can touch controls
                // directly. The timer keeps running even though it is held only in a local
                // variable.
                var portalStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                portalStatusTimer.Tick += this.Timer_Tick;
                portalStatusTimer.Start();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting up the application Method. Please contact your service provider. Error: " + ex.Message.ToString() + ". Inner: " + ex.InnerException + ". Total: " + ex.ToString());
            }
        }

        #endregion

        #region Window Handlers

        /// <summary>
        /// On window loaded event that sets the title of the application and determining if its a beta build.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The routed event arguments.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(Assembly.GetEntryAssembly().Location);
                DateTime lastDateMod = fi.LastWriteTime;

                if (IsBeta == true)
                {
                    // For example, tuner name "T" with "1.0", change set 14 and an empty
                    // DevelopmentNo gives "T Device Manager V1.0.14 Beta " followed by
                    // ReleaseDate. CheckForUpdate looks for the same "T Device Manager V1.0"
                    // prefix in update file names.
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString() + " Beta " + ReleaseDate;
                }
                else
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString() + " " + ReleaseDate;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window loaded event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// On window closing event that saves the window settings and disconnects the device.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The dialog window arguments.</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The flag is set before the settings are saved and the device is disconnected.
                ClosingApplication = true;
                SaveWindowsSettings();
                // The factory is disconnected once and then set to null, so a second closing pass
                // skips the disconnect.
                if (this.connectionFactory != null)
                {
                    this.connectionFactory.Disconnect();
                    this.connectionFactory = null;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window closing event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Saves the windows settings like (Position and size.)
        /// </summary>
        public void SaveWindowsSettings()
        {
            try
            {
                // Sizes and positions are stored as rounded whole numbers. StartApplication reads
                // them back as doubles.
                ConfigurationMethods.SaveSettings("WindowWidth", Convert.ToInt32(this.Width).ToString());
                ConfigurationMethods.SaveSettings("WindowHeight", Convert.ToInt32(this.Height).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationX", Convert.ToInt32(this.Left).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationY", Convert.ToInt32(this.Top).ToString());

                // This flag decides whether StartApplication restores the stored width and height
                // or maximises the window.
                if (this.WindowState == System.Windows.WindowState.Maximized)
                {
                    ConfigurationMethods.SaveSettings("WindowMaximised", "True");
                }
                else
                {
                    ConfigurationMethods.SaveSettings("WindowMaximised", "False");
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured saving the windows settings. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// On window closed event to shut down the application.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The event arguments.</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Exit(0) ends the whole process, including any threads still running, once the
                // window has closed.
                System.Environment.Exit(0);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occired during the window closed event. Error: " + ex.ToString());
            }
        }

        #endregion

        #region Language Methods

        /// <summary>
        /// Method containing the logic for the language file update.
        /// </summary>
        public void SetLanguageDictionary()
        {
            try
            {
                // The stored language is also copied into the view model, where
                // ProcessProductDetails uses it to localise product release names.
                ApplicationDataViewModel.Language = ConfigurationMethods.RetrieveSettings("Language", TypeCode.String);
                // Each call adds another dictionary. When the same key appears more than once, WPF
                // uses the dictionary added last, so the newest language wins.
                this.Resources.MergedDictionaries.Add(MainWindow.GetLanguageDictionary(ApplicationDataViewModel.Language));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the application language. Default language will be used. Error: " + ex.Message.ToString() + ". Inner: " + ex.InnerException + ". Total: " + ex.ToString());
                // If loading fails, the English dictionary is added so that resource lookups still
                // find text.
                ResourceDictionary MyResourceDictionary = new ResourceDictionary();
                MyResourceDictionary.Source = new Uri("..\\content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                this.Resources.MergedDictionaries.Add(MyResourceDictionary);
            }
        }

        /// <summary>
        /// Gets the selected language dictionary file.
        /// </summary>
        /// <param name="lang">The string object containing the language name.</param>
        /// <returns>A resource dictionary file for the selected language.</returns>
        public static ResourceDictionary GetLanguageDictionary(string lang)
        {
            try
            {
                var dict = new ResourceDictionary();
                // The match ignores case, so "Russian" and "RUSSIAN" both select Russian. Any
                // other name falls back to English, and a null name throws and is handled by the
                // catch, which also returns English.
                switch (lang.ToLower())
                {
                    case "english":
                        dict.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;

                    case "russian":
                        dict.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.Russian.xaml", UriKind.Relative);
                        break;

                    default:
                        dict.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                }

                return dict;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the settings window language. Default language will be used. Error: " + ex.Message.ToString() + ". Inner: " + ex.InnerException + ". Total: " + ex.ToString());
                ResourceDictionary MyResourceDictionary = new ResourceDictionary();
                MyResourceDictionary.Source = new Uri("..\\Content\\Languages\\ApplicationLanguage.English.xaml", UriKind.Relative);
                return MyResourceDictionary;
            }
        }

        #endregion

        #region Application Auto Update Check

        /// <summary>
        /// On button click event that checks for updates and shows the result messages.
        /// </summary>
        /// <param name="sender">The method sender object.</param>
        /// <param name="e">The event argument object.</param>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            this.CheckForUpdate(true);
        }

        /// <summary>
        /// Start check for update method that is called from the main startup method. This method calls the check for update method without messages.
        /// </summary>
        public void StartCheckForUpdate()
        {
            this.CheckForUpdate(false);
        }

        /// <summary>
        /// Check's for update on the update web portal.
        /// </summary>
        /// <param name="showMessages">Boolean object defining if messages should be shown when no updates are available.</param>
        public void CheckForUpdate(bool showMessages)
        {
            try
            {
                // Updates are listed under PortalURL + "/Portal/brand/", with one folder per tuner
                // name.
                string rootDirURL = ApplicationBranding.PortalURL + "/Portal/brand/";
                string downloadPath = null;
                string downloadMatch = null;
                string compareMatch = null;
                string currentDirExists = AppDomain.CurrentDomain.BaseDirectory.ToString();

                // AutoUpdate Start //
                List<string> getRootDirs = SharedDeviceMethods.ListDirectoryFolders(rootDirURL, true);
                // A null or empty folder list is treated as no update. A message is shown only
                // when showMessages is true.
                if (getRootDirs != null && getRootDirs.Count > 0)
                {
                    // Folder entries are expected to start with a slash, for example "/T".
                    if (getRootDirs.Contains("/" + ApplicationBranding.TunerName))
                    {
                        List<string> getCorrectDir = SharedDeviceMethods.ListDirectoryFolders(rootDirURL + ApplicationBranding.TunerName, false);
                        // The null-conditional keeps a failed listing as null, and the next check
                        // reports no updates.
                        getCorrectDir = getCorrectDir?.FindAll(x => x.Contains(".zip"));
                        if (getCorrectDir != null && getCorrectDir.Count > 0)
                        {
                            // LastOrDefault takes the last matching zip in listing order, whatever
                            // version it holds.
                            downloadMatch = getCorrectDir.LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));
                            // For example, "T Device Manager V1.0.15.zip" becomes "T Device
                            // Manager V1.0.15", then "1.0.15", then ".15", and finally "15". If
                            // nothing matched, the result is an empty string.
                            compareMatch = (downloadMatch ?? "").Replace(".zip", "").Replace(ApplicationBranding.TunerName + " Device Manager V", "").Replace(ReleaseVersion, "").Replace(".", "");
                            // The null test comes first, so an empty compareMatch is never
                            // converted. For example, "15" is greater than 14, so the user is
                            // asked. Text that is not a number makes Convert throw into the catch.
                            if (downloadMatch != null && downloadMatch.Trim() != "" && Convert.ToInt32(compareMatch) > ChangeSetNo)
                            {
                                // Invoke runs the prompt and download on the UI thread and blocks
                                // this worker until they finish.
                                Dispatcher.Invoke(new System.Action(() =>
                                {
                                    //Prompt the user if they want to download it
                                    if (MessageBox.Show(Application.Current.MainWindow, "There is a newer version available from the web (" + downloadMatch + "). Do you want to download it from the web?", "Download Confrimation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        downloadPath = rootDirURL + ApplicationBranding.TunerName + "/" + downloadMatch;
                                        var color = new SolidColorBrush();
                                        color.Color = System.Windows.Media.Colors.Green;

                                        TuningLibrary.BL.SharedControls.Download.DownloadDialog downloadDialog = new TuningLibrary.BL.SharedControls.Download.DownloadDialog(downloadPath, downloadMatch, null, downloadMatch, color);

                                        var downloadResult = downloadDialog.ShowDialog();
                                        // Only a true dialog result continues; a cancel or failed
                                        // download leaves the running build untouched.
                                        if (downloadResult == true)
                                        {
                                            currentDirExists = AppDomain.CurrentDomain.BaseDirectory.ToString();
                                            var getFinalDownloadPath = Directory.GetFiles(currentDirExists, "*.exe").ToList().LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));

                                            // The running program's config is copied under the new
                                            // executable's config name, so its settings carry
                                            // over. For example, the target is "T Device Manager
                                            // V1.0.15.exe.config".
                                            string currentConfigPath = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + ".config";
                                            string newConfigPath = AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch.ToString() + ".exe.config";

                                            // Any existing target is deleted first, because
                                            // File.Copy without the overwrite flag throws when the
                                            // target already exists.
                                            if (File.Exists(newConfigPath))
                                            {
                                                File.Delete(newConfigPath);
                                            }

                                            File.Copy(currentConfigPath, newConfigPath);

                                            //Prompt the user where to locate the file
                                            MessageBox.Show(Application.Current.MainWindow, "Thank you for downloading the latest version. Your configuration has been saved to the latest version." +
                                                System.Environment.NewLine + System.Environment.NewLine + " Please open the latest version at: " +
                                                    AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch.ToString() + ".exe)." + System.Environment.NewLine +
                                                    System.Environment.NewLine + "Take Note: If you are using shortcuts, they will have to be recreated from the latest executable!" +
                                                    System.Environment.NewLine + System.Environment.NewLine + "This version will now close.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);

                                            // The process ends right after the message, so the
                                            // user has to start the new executable themselves.
                                            System.Environment.Exit(1);
                                        }
                                    }
                                }));
                            }
                            else
                            {
                                // Reached when no zip matches the current release version, or when
                                // its number is not greater than ChangeSetNo.
                                if (showMessages == true)
                                {
                                    MessageBox.Show("Your software is up to date!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                            }
                        }
                        else
                        {
                            if (showMessages == true)
                            {
                                MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        if (showMessages == true)
                        {
                            MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    if (showMessages == true)
                    {
                        MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Always logged. The user is told only when the check was started from the button.
                TuningFactory.LogError("An error occured durung the checking for updates process. Error: " + ex.ToString());
                if (showMessages == true)
                {
                    MessageBox.Show("An error occured durung the checking for updates process. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion
    }
}
