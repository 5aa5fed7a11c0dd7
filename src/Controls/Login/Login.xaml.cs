/*
 * Collects an email address and password, posts them as JSON to the portal's login endpoint, and
 * hands the returned Member and email back through the constructor's session callback. On any
 * failure the session callback receives null and an empty email, and a localized warning is shown.
 * However the window closes, the close callback runs last, after any session callback.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using Newtonsoft.Json;

namespace DeviceManager.WPF.Controls.Login
{
    public partial class Login : Window
    {
        /// <summary>
        /// Receives the logged-in member and the email used; called with null and an empty string
        /// when login fails.
        /// </summary>
        Action<Member, string> SetSessionLoginMemberDetails;
        Action CloseLoginWindowCallback;
        string PortalURL;

        public Login(Action<Member, string> setSessionLoginMemberDetails, Action closeLoginWindowCallback, string rememberMeEmailAddress, string portalURL, ResourceDictionary language, int customerCode)
        {
            InitializeComponent();
            // Merging the language dictionary lets FindResource resolve the invalid-login strings
            // in the error path.
            this.Resources.MergedDictionaries.Add(language);
            Icon = SharedDeviceMethods.GetTunerIcon(customerCode);
            PortalURL = portalURL;
            SetSessionLoginMemberDetails = setSessionLoginMemberDetails;
            CloseLoginWindowCallback = closeLoginWindowCallback;
            // With a remembered email, the address is prefilled and focus goes straight to the
            // password box.
            if (rememberMeEmailAddress != null && rememberMeEmailAddress != "")
            {
                emailAddressTextBox.Text = rememberMeEmailAddress;
                passwordTextBox.Focus();
            }
            else
            {
                emailAddressTextBox.Focus();
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var client = new WebClient())
                {
                    dynamic postData = new System.Dynamic.ExpandoObject();
                    postData.EmailAddress = emailAddressTextBox.Text;
                    postData.Password = passwordTextBox.Password;

                    var values = JsonConvert.SerializeObject(postData);
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    // WebClient throws on network errors and non-success HTTP statuses, so those
                    // land in the catch below.
                    var response = client.UploadString(new Uri(PortalURL + "/authcontroller/login"), "POST", values);

                    Member loginDetails = new Member();
                    loginDetails = JsonConvert.DeserializeObject<Member>(response);
                    // A null result, such as a response body of literally null, leaves the window
                    // open with no message.
                    if (loginDetails != null)
                    {
                        SetSessionLoginMemberDetails(loginDetails,emailAddressTextBox.Text);
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                SetSessionLoginMemberDetails(null, "");
                MessageBox.Show((string)this.FindResource("invalidLoginMessage"), (string)this.FindResource("invalidLoginTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                TuningFactory.LogError("An error occured during the login procedure. Error: " + ex.ToString());
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            CloseLoginWindowCallback();
        }
    }
}
