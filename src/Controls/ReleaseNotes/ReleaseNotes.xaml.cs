using System.Reflection;
using System.Windows;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    /// <summary>
    /// Interaction logic for ReleaseNotes.xaml
    /// </summary>
    public partial class ReleaseNotes : Window
    {
        public ReleaseNotes()
        {
            InitializeComponent();
            versionTextBlock.Text = "Device Manager V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }
    }
}
