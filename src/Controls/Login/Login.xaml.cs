/*
 * Merges the optional language dictionary, then builds the window with the remembered email filled
 * in. Login checks both fields, disables the button and posts the credentials on a background
 * worker. On completion a null response, a failed response or a successful one leads to a
 * localized error or to onLoggedIn with the Member read from the response message. The window
 * never closes itself, and onClosed fires however it is closed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using Newtonsoft.Json;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Login
{
    /// <summary>
    /// Logs a member in on the portal and hands the member back; the caller closes the window.
    /// </summary>
    public partial class Login : Window
    {
        #region Fields
        private readonly Action<Member, string> onLoggedIn;
        private readonly Action onClosed;
        private readonly string portalURL;
        #endregion

        #region Constructor
        public Login(Action<Member, string> onLoggedIn, Action onClosed, string rememberEmailAddress, string portalURL, ResourceDictionary languageDictionary, int customerCode)
        {
            this.onLoggedIn = onLoggedIn;
            this.onClosed = onClosed;
            this.portalURL = portalURL;
            if (languageDictionary != null)
            {
                // Added before InitializeComponent so the strings the markup looks up while
                // loading are already present.
                Resources.MergedDictionaries.Add(languageDictionary);
            }
            InitializeComponent();
            emailAddressTextBox.Text = rememberEmailAddress;
            try
            {
                Icon = SharedDeviceMethods.GetTunerIcon(customerCode);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        #region Login
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string emailAddress = emailAddressTextBox.Text.Trim();
            string password = passwordBox.Password;
            // The email is trimmed but the password is taken exactly as typed, so a password of
            // spaces passes this check.
            if (emailAddress == "" || password == "")
            {
                ShowError((string)FindResource("LoginMissingDetails"));
                return;
            }

            // Blocks a second request while one is running; the completion handler re-enables it
            // whatever the outcome.
            loginButton.IsEnabled = false;
            errorTextBlock.Visibility = Visibility.Collapsed;
            BackgroundWorker loginWorker = new BackgroundWorker();
            // PostLogin catches its own exceptions, so args.Error stays null and Result holds
            // either a response or null, which makes the cast below hold.
            loginWorker.DoWork += (s, args) => args.Result = PostLogin(emailAddress, password);
            loginWorker.RunWorkerCompleted += (s, args) =>
            {
                loginButton.IsEnabled = true;
                ResponseDTO result = (ResponseDTO)args.Result;
                if (result == null)
                {
                    ShowError((string)FindResource("LoginPortalUnavailable"));
                }
                else if (!result.Success)
                {
                    // The portal's own message follows the localized prefix.
                    ShowError(FindResource("LoginFailed") + " " + result.Message);
                }
                else
                {
                    try
                    {
                        // On success the response message carries the member as JSON. A parse
                        // failure, or an exception from the callback, is logged and shown as the
                        // portal being unavailable.
                        onLoggedIn(JsonConvert.DeserializeObject<Member>(result.Message), emailAddress);
                    }
                    catch (Exception ex)
                    {
                        TuningFactory.LogError(ex.ToString());
                        ShowError((string)FindResource("LoginPortalUnavailable"));
                    }
                }
            };
            loginWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Posts the credentials to the portal's login; null when the portal can't be reached.
        /// </summary>
        private ResponseDTO PostLogin(string emailAddress, string password)
        {
            try
            {
                string loginJSON = JsonConvert.SerializeObject(new { EmailAddress = emailAddress, Password = password });
                // The body is a JSON object with EmailAddress and Password fields, posted to the
                // portal's login path.
                HttpWebRequest request = WebRequest.Create(portalURL + "/softwarecontroller/login") as HttpWebRequest;
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(loginJSON);
                }
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // A non-success HTTP status makes GetResponse throw a WebException, caught
                    // below, so that also returns null.
                    return JsonConvert.DeserializeObject<ResponseDTO>(streamReader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                return null;
            }
        }

        private void ShowError(string message)
        {
            errorTextBlock.Text = message;
            errorTextBlock.Visibility = Visibility.Visible;
        }
        #endregion

        #region Closing
        private void Window_Closed(object sender, EventArgs e)
        {
            // Also fires when the caller closes the window after a successful login.
            onClosed?.Invoke();
        }
        #endregion
    }
}
