// Stand-in for the maker's library (TuningLibrary): the shared windows the program opens and its
// loading indicator, in their plainest working form.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.SharedControls
{
    /// <summary>A window of buttons in a row under an optional body.</summary>
    public class ButtonWindow : Window
    {
        protected readonly StackPanel Buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        protected readonly DockPanel Body = new DockPanel { Margin = new Thickness(10) };

        protected ButtonWindow(string title)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            DockPanel.SetDock(Buttons, Dock.Bottom);
            Body.Children.Add(Buttons);
            Content = Body;
        }

        protected Button AddButton(string text, Action click, bool enabled = true)
        {
            var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2), IsEnabled = enabled };
            button.Click += (sender, e) => click();
            Buttons.Children.Add(button);
            return button;
        }
    }
}

namespace TuningLibrary.BL.SharedControls.Settings
{
    /// <summary>Shows the settings the program reads; a change is saved and handed to setupUICallback(false, name).</summary>
    public class Settings : ButtonWindow
    {
        private static readonly string[] Names =
        {
            "Language", "LoadingIndicatorColor", "BluetoothDevice", "BluetoothDeviceDelay", "MaxPollErrorCount",
            "DefaultComPortName", "LockCOMPort", "FirmwareFile", "PortalURL", "WifiModuleAddress"
        };

        public Settings(bool showTuning, bool showLogging, bool showGraphs, bool showCalibration, bool showLicence, object sessionManager, Action closeCallback, Action<bool, string> setupUICallback, int customerCode, object owner, string appName)
            : base(appName + " Settings")
        {
            Icon = SharedDeviceMethods.GetTunerIcon(customerCode);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            var boxes = new TextBox[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                var label = new Label { Content = Names[i] };
                boxes[i] = new TextBox { Text = ConfigurationMethods.RetrieveSettings(Names[i], TypeCode.String), Margin = new Thickness(0, 2, 0, 2) };
                Grid.SetRow(label, i);
                Grid.SetRow(boxes[i], i);
                Grid.SetColumn(boxes[i], 1);
                grid.Children.Add(label);
                grid.Children.Add(boxes[i]);
            }
            Body.Children.Add(grid);
            AddButton("Save", () =>
            {
                for (int i = 0; i < Names.Length; i++)
                {
                    if (boxes[i].Text != ConfigurationMethods.RetrieveSettings(Names[i], TypeCode.String))
                    {
                        ConfigurationMethods.SaveSettings(Names[i], boxes[i].Text);
                        setupUICallback(false, Names[i]);
                    }
                }
                Close();
            });
            AddButton("Cancel", Close);
            Closed += (sender, e) => closeCallback();
        }
    }
}

namespace TuningLibrary.BL.SharedControls.TermsAndConditions
{
    /// <summary>Shows the terms; Accept calls accept, Decline or closing without a choice calls decline.</summary>
    public class TermsAndConditions : ButtonWindow
    {
        public TermsAndConditions(Action accept, Action decline, int customerCode)
            : base("Terms and Conditions")
        {
            Icon = SharedDeviceMethods.GetTunerIcon(customerCode);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            using (var reader = new StreamReader(typeof(TermsAndConditions).Assembly.GetManifestResourceStream("TermsAndConditions.txt")))
            {
                Body.Children.Add(new TextBox { Text = reader.ReadToEnd(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Width = 480, Height = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            }
            bool chosen = false;
            AddButton("Accept", () => { chosen = true; Close(); accept(); });
            AddButton("Decline", Close);
            Closed += (sender, e) =>
            {
                if (!chosen)
                {
                    decline();
                }
            };
        }
    }
}

namespace TuningLibrary.BL.SharedControls.UploadDownload
{
    /// <summary>One button a passed action; closing the window without a choice calls close.</summary>
    public class UploadDownload : ButtonWindow
    {
        public UploadDownload(Action<bool, bool> upload, Action download, Action close, Action clone, Action graphsSave, object owner, Action reconnect, bool read250, string language, bool mapChanged, bool allowClone, bool isRead, bool isWrite, bool isCalc)
            : base("Device Connected")
        {
            bool chosen = false;
            Action choose(Action action) => () => { chosen = true; Close(); action(); };
            Body.Children.Add(new TextBlock { Text = "A device is connected. Choose what to do with its map.", Margin = new Thickness(0, 0, 0, 5) });
            AddButton("Read to PC", choose(() => upload(read250, mapChanged)), isRead);
            AddButton("Write to device", choose(download), isWrite);
            if (allowClone)
            {
                AddButton("Clone", choose(clone), isWrite);
            }
            AddButton("Save graphs only", choose(graphsSave), isCalc);
            AddButton("Reconnect", choose(reconnect));
            Closed += (sender, e) =>
            {
                if (!chosen)
                {
                    close();
                }
            };
        }
    }
}

namespace TuningLibrary.BL.SharedControls.Download
{
    /// <summary>Downloads the URL into the program's folder; DialogResult true once the file is there.</summary>
    public class DownloadDialog : ButtonWindow
    {
        private readonly WebClient client = new WebClient();

        public DownloadDialog(string url, string fileName, object owner, string title, Brush progressColour)
            : base(title)
        {
            var progress = new ProgressBar { Width = 360, Height = 20, Foreground = progressColour };
            Body.Children.Add(progress);
            AddButton("Cancel", client.CancelAsync);
            string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            client.DownloadProgressChanged += (sender, e) => progress.Value = e.ProgressPercentage;
            client.DownloadFileCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    TuningFactory.LogError("The download of " + url + " failed. Error: " + e.Error.Message);
                }
                if (IsVisible)
                {
                    DialogResult = e.Error == null && !e.Cancelled && File.Exists(target);
                }
            };
            Loaded += (sender, e) => client.DownloadFileAsync(new Uri(url), target);
            Closing += (sender, e) => client.CancelAsync();
        }
    }
}

namespace TuningLibrary.BL.SharedControls.LoadingIndicator
{
    /// <summary>A running indicator whose colour is AnimationFill.</summary>
    public class LoadingIndicator : ProgressBar
    {
        public static readonly DependencyProperty AnimationFillProperty = DependencyProperty.Register(
            "AnimationFill", typeof(Brush), typeof(LoadingIndicator), new PropertyMetadata(Brushes.Green, (d, e) => ((LoadingIndicator)d).Foreground = (Brush)e.NewValue));

        public LoadingIndicator()
        {
            IsIndeterminate = true;
            Foreground = AnimationFill;
        }

        public Brush AnimationFill
        {
            get { return (Brush)GetValue(AnimationFillProperty); }
            set { SetValue(AnimationFillProperty, value); }
        }
    }
}
