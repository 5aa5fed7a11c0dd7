/*
 * Exposes one Application instance to WPF data binding by wrapping each of its properties. Each
 * wrapper forwards reads and, on a write, stores the value only when it differs and then raises
 * PropertyChanged with the property's name. The constructor creates the instance with zeroed
 * readings and English as the language, so bindings have values before any data arrives. Bound
 * views see a change only when it goes through these wrappers; writes made straight to the
 * Application object or its fields are stored but not announced.
 */
using DeviceManager.WPF.View;
using System.ComponentModel;

namespace DeviceManager.WPF.ViewModel
{
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        private Application _Application;
        /// <summary>
        /// Zero matches the field defaults, so the listed zeros only make the starting state
        /// explicit; BluetoothDevice and BluetoothDeviceDelay are not listed and start as false and
        /// 0.
        /// </summary>
        public ApplicationViewModel()
        {
          
            _Application = new Application
            {
                RPM = 0,
                Speed = 0,
                Map = 0,
                ThrottleTPS = 0,
                Lambda = 0,
                WaterTemperature = 0,
                AirTemperature = 0,
                POT = 0,
                Battery = 0,
                Altitude = 0,
                FuelPressure = 0,
                DownSwitch = 0,
                UpSwitch =0,
                PedalTPS = 0,
                ErrorCode =0,
                Language = "English"
            };
        }

        /// <summary>
        /// Replacing the instance raises no notification, so bound views keep old values until a
        /// wrapper setter raises its own name; a null instance makes every wrapper throw
        /// NullReferenceException.
        /// </summary>
        public Application Application
        {
            get { return _Application; }
            set { _Application = value; }
        }

        public string Language
        {
            get { return Application.Language; }
            set
            {
                // String != compares by value and is case-sensitive, so changing "English" to
                // "english" raises a notification, while assigning an equal string does not.
                if(Application.Language != value)
                {
                    Application.Language = value;
                    // The string passed here must match this property's name exactly, or bindings
                    // to it will not refresh.
                    this.RaisePropertyChanged("Language");
                }
            }
        }


        /// <summary>
        /// The same guard holds for every numeric wrapper: with RPM at 0, setting 3000 stores it
        /// and raises "RPM" once, and setting 3000 again does nothing.
        /// </summary>
        public int RPM
        {
            get { return Application.RPM; }
            set
            {
                if (Application.RPM != value)
                {
                    Application.RPM = value;
                    this.RaisePropertyChanged("RPM");
                }
            }
        }

        public int Speed
        {
            get { return Application.Speed; }
            set
            {
                if (Application.Speed != value)
                {
                    Application.Speed = value;
                    this.RaisePropertyChanged("Speed");
                }
            }
        }

        public int Map
        {
            get { return Application.Map; }
            set
            {
                if (Application.Map != value)
                {
                    Application.Map = value;
                    this.RaisePropertyChanged("Map");
                }
            }
        }

        public int ThrottleTPS
        {
            get { return Application.ThrottleTPS; }
            set
            {
                if (Application.ThrottleTPS != value)
                {
                    Application.ThrottleTPS = value;
                    this.RaisePropertyChanged("ThrottleTPS");
                }
            }
        }

        public int Lambda
        {
            get { return Application.Lambda; }
            set
            {
                if (Application.Lambda != value)
                {
                    Application.Lambda = value;
                    this.RaisePropertyChanged("Lambda");
                }
            }
        }

        public int WaterTemperature
        {
            get { return Application.WaterTemperature; }
            set
            {
                if (Application.WaterTemperature != value)
                {
                    Application.WaterTemperature = value;
                    this.RaisePropertyChanged("WaterTemperature");
                }
            }
        }

        public int AirTemperature
        {
            get { return Application.AirTemperature; }
            set
            {
                if (Application.AirTemperature != value)
                {
                    Application.AirTemperature = value;
                    this.RaisePropertyChanged("AirTemperature");
                }
            }
        }

        public int POT
        {
            get { return Application.POT; }
            set
            {
                if (Application.POT != value)
                {
                    Application.POT = value;
                    this.RaisePropertyChanged("POT");
                }
            }
        }

        public double Battery
        {
            get { return Application.Battery; }
            set
            {
                // Battery is compared as a double, so NaN never equals itself and setting NaN
                // raises a notification on every write, even when NaN is already stored.
                if (Application.Battery != value)
                {
                    Application.Battery = value;
                    this.RaisePropertyChanged("Battery");
                }
            }
        }

        public int Altitude
        {
            get { return Application.Altitude; }
            set
            {
                if (Application.Altitude != value)
                {
                    Application.Altitude = value;
                    this.RaisePropertyChanged("Altitude");
                }
            }
        }

        public int FuelPressure
        {
            get { return Application.FuelPressure; }
            set
            {
                if (Application.FuelPressure != value)
                {
                    Application.FuelPressure = value;
                    this.RaisePropertyChanged("FuelPressure");
                }
            }
        }

        public int DownSwitch
        {
            get { return Application.DownSwitch; }
            set
            {
                if (Application.DownSwitch != value)
                {
                    Application.DownSwitch = value;
                    this.RaisePropertyChanged("DownSwitch");
                }
            }
        }

        public int UpSwitch
        {
            get { return Application.UpSwitch; }
            set
            {
                if (Application.UpSwitch != value)
                {
                    Application.UpSwitch = value;
                    this.RaisePropertyChanged("UpSwitch");
                }
            }
        }

        public int PedalTPS
        {
            get { return Application.PedalTPS; }
            set
            {
                if (Application.PedalTPS != value)
                {
                    Application.PedalTPS = value;
                    this.RaisePropertyChanged("PedalTPS");
                }
            }
        }

        public int ErrorCode
        {
            get { return Application.ErrorCode; }
            set
            {
                if (Application.ErrorCode != value)
                {
                    Application.ErrorCode = value;
                    this.RaisePropertyChanged("ErrorCode");
                }
            }
        }

        /// <summary>
        /// BluetoothDevice is a bool, so only a real switch between true and false raises a
        /// notification.
        /// </summary>
        public bool BluetoothDevice
        {
            get { return Application.BluetoothDevice; }
            set
            {
                if (Application.BluetoothDevice != value)
                {
                    Application.BluetoothDevice = value;
                    this.RaisePropertyChanged("BluetoothDevice");
                }
            }
        }

        public int BluetoothDeviceDelay
        {
            get { return Application.BluetoothDeviceDelay; }
            set
            {
                if (Application.BluetoothDeviceDelay != value)
                {
                    Application.BluetoothDeviceDelay = value;
                    this.RaisePropertyChanged("BluetoothDeviceDelay");
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the thread that ran the setter, so writes from a
        /// background thread notify from that thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only the wrapper setters call this, each after the stored value has changed, so handlers
        /// reading the property see the new value.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot leave a null to invoke; with no subscribers the raise is
            // skipped.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
