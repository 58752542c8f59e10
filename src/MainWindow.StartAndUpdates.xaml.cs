/*
 * Starts the main window once the terms are accepted. It restores and saves the window's size and
 * position through ConfigurationMethods, loads the language resources, checks a web portal for a
 * newer release and lets a firmware file be written to a live device from the keyboard.
 * AcceptTermsCallback leads into StartApplication, which applies saved settings and calls
 * SetupUICallback for the language, colour and Bluetooth values. StartApplication then starts
 * background threads for the internet check, the connection work and, when branding allows
 * updates, CheckForUpdate. One settings store holds the window geometry, the last firmware folder
 * and the terms flag, so values written on closing or after a file pick are read on the next
 * start. Exceptions in these handlers are logged through TuningFactory.LogError and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Shapes;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using System.Windows.Media;
using TuningLibrary.BL.Factories;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using Infragistics.Controls.Interactions;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Drawing;
using TuningLibrary.BL.SharedControls;
using TuningLibrary.BL.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WpfAnimatedGif;
using Convert = System.Convert;
using Label = System.Windows.Controls.Label;
using Image = System.Windows.Controls.Image;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using DeviceManager.WPF.ViewModel;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies UI settings. With bindAll true it loads the language dictionary, the
        /// loading-indicator colour and both Bluetooth values; otherwise it refreshes only the
        /// setting named by propertyName, and a name missing from the switch changes nothing.
        /// </summary>
        public void SetupUICallback(bool bindAll, string propertyName)
        {
            try
            {
                if (bindAll)
                {


                    SetLanguageDictionary();

                    // LoadingIndicatorColor is read as "R,G,B", so "0,122,204" becomes the bytes
                    // 0, 122 and 204. A part above 255 throws OverflowException and fewer than
                    // three parts throws IndexOutOfRangeException; both land in the catch, which
                    // also skips the two Bluetooth lines below.
                    waitAnimationColor.AnimationFill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[0]), Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[1]), Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[2])));

                    // Both Bluetooth values are converted from their stored form here; a value
                    // that isn't a boolean or an integer throws and is logged.
                    ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", System.TypeCode.String));
                    ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", System.TypeCode.String));
                }
                else
                {
                    switch (propertyName)
                    {
                        // Each case re-reads one setting the same way as the bindAll branch, so a
                        // saved change can reach the UI without merging the language dictionary
                        // again.
                        case "LoadingIndicatorColor":
                            waitAnimationColor.AnimationFill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[0]), Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[1]), Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", System.TypeCode.String).Split(',')[2])));
                            break;
                        case "BluetoothDevice":
                            ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", System.TypeCode.String));
                            break;
                        case "BluetoothDeviceDelay":
                            ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", System.TypeCode.String));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Stores the machine name and the accepted-terms flag before startup runs, then shows the
        /// window only after StartApplication returns.
        /// </summary>
        public void AcceptTermsCallback()
        {
            try
            {
                ConfigurationMethods.SaveSettings("MachineName", Environment.MachineName);
                ConfigurationMethods.SaveSettings("TermsAndConditions", "True");
                StartApplication();
                this.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Declining ends the process with exit code 1, so no startup work or thread ever begins.
        /// </summary>
        public void DeclineTermsCallback()
        {
            try
            {
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        #region Basic Interface Methods
        /// <summary>
        /// Restores saved geometry, branding images and screen access, loads the UI settings and
        /// resets the controls. Only then does it start the worker threads, so settings and
        /// controls are in place before any thread runs.
        /// </summary>
        public void StartApplication()
        {
            try
            {
                // Width and Height are restored only for a normal window, and a maximised one
                // fills the screen. Left and Top are restored in both cases.
                if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("WindowMaximised", System.TypeCode.Boolean)))
                {
                    WindowState = System.Windows.WindowState.Normal;
                    this.Width = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowWidth", System.TypeCode.Double));
                    this.Height = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowHeight", System.TypeCode.Double));
                }
                else
                {
                    WindowState = System.Windows.WindowState.Maximized;
                }

                Left = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationX", System.TypeCode.Double));
                Top = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationY", System.TypeCode.Double));

                ImageSource imgSource = SharedDeviceMethods.GetTunerImage(ApplicationBranding.CustomerCode, 0);
                Icon = SharedDeviceMethods.GetTunerIcon(ApplicationBranding.CustomerCode);

                // A null tuner image leaves the device picture as it is; the icon is assigned
                // without such a check.
                if (imgSource != null)
                {
                    devicePictureBox.Source = imgSource;
                }

                SetScreenAccess();

                SetupUICallback(true, "");

                ClearControlsToDefaults();


                // The threads are marked as background so they don't keep the process alive on
                // their own.
                InternetThread = new Thread(CheckInternetConnection);
                InternetThread.IsBackground = true;
                InternetThread.Start();

                ConnectionThread = new Thread(ConnectionDoWork);
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();

                // When updates are not allowed, no update thread starts and the manual check
                // button is hidden; CheckForUpdate also tests AllowUpdates itself.
                if (ApplicationBranding.AllowUpdates)
                {
                    UpdateThread = new Thread(StartCheckForUpdate);
                    UpdateThread.IsBackground = true;
                    UpdateThread.Start();
                }
                else
                {
                    checkUpdate.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the window title from the tuner name, release version, change set, DevelopmentNo
        /// and release date, with "Beta" before the date for beta builds. With TunerName "X",
        /// ReleaseVersion "1.2" and ChangeSetNo 345, the title starts "X Device Manager V1.2.345",
        /// followed by DevelopmentNo.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                FileInfo inf = new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
                DateTime myBuild = inf.LastWriteTime;
                if (IsBeta)
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " Beta " + ReleaseDate;
                }
                else
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo + " " + ReleaseDate;

                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Saves the geometry first so it is stored even if disconnecting throws. It then
        /// disconnects and clears connectionFactory so later code sees no connection.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                SaveWindowsSettings();
                if (connectionFactory != null)
                {
                    connectionFactory.Disconnect();
                    connectionFactory = null;
                }

            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Stores size and position as whole-number text that StartApplication reads back;
        /// Convert.ToInt32 rounds, so a Width of 1024.6 is saved as "1025".
        /// </summary>
        public void SaveWindowsSettings()
        {
            try
            {
                ConfigurationMethods.SaveSettings("WindowWidth", Convert.ToInt32(this.Width).ToString());
                ConfigurationMethods.SaveSettings("WindowHeight", Convert.ToInt32(this.Height).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationX", Convert.ToInt32(Left).ToString());
                ConfigurationMethods.SaveSettings("WindowLocationY", Convert.ToInt32(Top).ToString());
                // The flag is saved as "True" or "False", the text form that Convert.ToBoolean
                // reads back at start.
                if (WindowState == System.Windows.WindowState.Maximized)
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
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Exits with code 0 once the window has closed, which ends every thread still running in
        /// the process.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        //Language functions
        public void SetLanguageDictionary()
        {
            // Reads the Language setting, stores it on the view model and merges the matching
            // dictionary into the window resources. Each call appends another dictionary, and WPF
            // resolves a key from the last merged dictionary that holds it.
            try
            {
                ApplicationDataViewModel.Language = ConfigurationMethods.RetrieveSettings("Language", System.TypeCode.String);
                Resources.MergedDictionaries.Add(GetLanguageDictionary(ApplicationDataViewModel.Language));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                // If reading the setting or loading the dictionary fails, the English dictionary
                // is merged instead so resource lookups still find text.
                ResourceDictionary dict = new ResourceDictionary();
                dict.Source = new Uri(@"..\content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                Resources.MergedDictionaries.Add(dict);
            }
        }

        /// <summary>
        /// Maps a language name to its XAML dictionary without regard to case, so "Russian" and
        /// "RUSSIAN" both pick the Russian file; any other name falls back to English.
        /// </summary>
        public static ResourceDictionary GetLanguageDictionary(string lang)
        {
            try
            {
                ResourceDictionary dict = new ResourceDictionary();
                switch (lang.ToLower())
                {
                    case "english":
                        dict.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                    case "russian":
                        dict.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.Russian.xaml", UriKind.Relative);
                        break;
                    default:
                        dict.Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative);
                        break;
                }

                return dict;
            }
            catch (Exception ex)
            {
                // A null lang throws on ToLower and ends up here, which also returns the English
                // dictionary.
                TuningFactory.LogError(ex.ToString());
                return new ResourceDictionary() { Source = new Uri(@"..\Content\Languages\ApplicationLanguage.English.xaml", UriKind.Relative) };
            }
        }
        #endregion

        #region Connection Methods

        /// <summary>
        /// The button passes true so every outcome, including "up to date", is shown to the user.
        /// </summary>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdate(true);
        }

        /// <summary>
        /// Thread entry point for the startup check. It passes false, so a found update is the only
        /// result that reaches the user.
        /// </summary>
        public void StartCheckForUpdate()
        {
            CheckForUpdate(false);
        }


        /// <summary>
        /// Lists the portal's brand folder, finds this tuner's folder, picks the newest zip for the
        /// current ReleaseVersion and compares its change-set number with ChangeSetNo. If the zip
        /// is newer, it asks on the UI thread whether to download, copies the running configuration
        /// next to the new executable name and exits.
        /// </summary>
        public void CheckForUpdate(bool showMessages)
        {
            try
            {
                //THIS FUNCTION CHECKS IF ANY NEWER VERSIONS AND ASKS IF YOU WOULD LIKE TO DOWNLOAD THEM!
                if (ApplicationBranding.AllowUpdates)
                {
                    string rootDirURL = ApplicationBranding.PortalURL + "/Portal/brand/";
                    string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    // Folder entries are matched against "/" plus the tuner name, so the listing
                    // is expected to return names with a leading slash.
                    List<string> dirDirectories = SharedDeviceMethods.ListDirectoryFolders(rootDirURL, true);
                    if (dirDirectories != null && dirDirectories.Count > 0)
                    {
                        if (dirDirectories.Contains("/" + ApplicationBranding.TunerName))
                        {

                            List<string> dirFiles = SharedDeviceMethods.ListDirectoryFolders(rootDirURL + ApplicationBranding.TunerName, false);
                            // Only entries containing ".zip" stay as candidate releases.
                            dirFiles = dirFiles.FindAll(x => x.Contains(".zip"));

                            if (dirFiles != null && dirFiles.Count > 0)
                            {
                                // the highest change set comes last: a longer number is a higher one
                                string downloadMatch = dirFiles.OrderBy(s => s.Length).ThenBy(s => s, StringComparer.Ordinal).LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));
                                if (downloadMatch != null && downloadMatch.Trim() != "")
                                {
                                    // Strips the extension, the product prefix, the release
                                    // version and the dots, so "X Device Manager V1.2.345.zip"
                                    // with ReleaseVersion "1.2" becomes "345". A remainder that
                                    // isn't an integer makes Convert.ToInt32 throw, which the
                                    // catch logs.
                                    string compareMatch = downloadMatch.Replace(".zip", "").Replace(ApplicationBranding.TunerName + " Device Manager V", "").Replace(ReleaseVersion, "").Replace(".", "");
                                    // Only a change set strictly greater than ChangeSetNo counts
                                    // as newer; an equal one goes to the up-to-date branch.
                                    if (downloadMatch != null && downloadMatch.Trim() != "" && Convert.ToInt32(compareMatch) > ChangeSetNo)
                                    {
                                        // Dispatcher.Invoke runs the prompt and download on the UI
                                        // thread, because this method also runs on UpdateThread
                                        // and WPF windows belong to the UI thread.
                                        Dispatcher.Invoke(new Action(() =>
                                        {
                                            if (System.Windows.MessageBox.Show(Application.Current.MainWindow, "There is a newer version available from the web (" + downloadMatch + "). Do you want to download it from the web?", "Download Confrimation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                            {
                                                string URLToDownload = rootDirURL + ApplicationBranding.TunerName + "/" + downloadMatch;
                                                SolidColorBrush myBrush = new System.Windows.Media.SolidColorBrush();
                                                myBrush.Color = System.Windows.Media.Colors.Green;

                                                TuningLibrary.BL.SharedControls.Download.DownloadDialog downloadDialog = new TuningLibrary.BL.SharedControls.Download.DownloadDialog(URLToDownload, downloadMatch, null, downloadMatch, myBrush);
                                                // A true result from ShowDialog is taken as a
                                                // finished download; any other result leaves this
                                                // version running with nothing copied.
                                                if (downloadDialog.ShowDialog() == true)
                                                {
                                                    currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                                                    string currentExecutable = Directory.GetFiles(currentDirectory, "*.exe").ToList().LastOrDefault(s => s.Contains(ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion));
                                                    // The running executable's .config file is copied to
                                                    // the name the new executable will use, for example
                                                    // "X Device Manager V1.2.345.exe.config", so the
                                                    // saved settings carry over. An existing target is
                                                    // deleted first because File.Copy without overwrite
                                                    // throws when the destination exists.
                                                    string source = AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName + ".config";
                                                    string destination = AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe.config";
                                                    if (File.Exists(destination))
                                                    {
                                                        File.Delete(destination);
                                                    }
                                                    File.Copy(source, destination);

                                                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "Thank you for downloading the latest version. Your configuration has been saved to the latest version." + Environment.NewLine + Environment.NewLine + " Please open the latest version at: " + AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + compareMatch + ".exe)." + Environment.NewLine + Environment.NewLine + "Take Note: If you are using shortcuts, they will have to be recreated from the latest executable!" + Environment.NewLine + Environment.NewLine + "This version will now close.", "Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                                                    // Exits so that the user opens the new executable
                                                    // named in the message.
                                                    Environment.Exit(1);
                                                }
                                            }
                                        }));
                                    }
                                    else
                                    {
                                        // Every no-update branch speaks only when showMessages is
                                        // true, so the background check stays silent.
                                        if (showMessages)
                                        {
                                            System.Windows.MessageBox.Show("Your software is up to date!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                        }
                                    }
                                }
                                else
                                {
                                    if (showMessages)
                                    {
                                        System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }
                            }
                            else
                            {
                                if (showMessages)
                                {
                                    System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }
                        }
                        else
                        {
                            if (showMessages)
                            {
                                System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        if (showMessages)
                        {
                            System.Windows.MessageBox.Show("No updates available! Please ensure you have an active internet connection or try again later!", "Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, and the error box appears only for the button call, so the
                // background thread never shows it.
                TuningFactory.LogError(ex.ToString());
                if (showMessages)
                {
                    System.Windows.MessageBox.Show("An error occured durung the checking for updates process. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }

        /// <summary>
        /// Handles the firmware keys while a device is live and the controller panel is visible.
        /// Shift+F9 picks a file and writes it, and F9 without Shift alone resends the last chosen
        /// file.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // With Alt held, WPF reports Key.System and puts the pressed key in SystemKey, so
                // this compares the key actually pressed.
                Key realKey = e.Key == Key.System ? e.SystemKey : e.Key;

                if (DeviceConnectionLive && deviceControllerPanel.Visibility == System.Windows.Visibility.Visible && realKey == System.Windows.Input.Key.F9 && Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    // the firmware file type comes from the product info, so nothing is done before it is read
                    if (ProductInfo == null || (ConnectedDeviceDetails != null && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 0))
                    {
                        // When device details are present, bit 0 of DeviceFeatures being 0 also
                        // leads here. Returning skips the repeat branch below too, so nothing is
                        // written.
                        return;
                    }


                    // Each hardware release ID selects its own firmware extension, so the dialog
                    // lists only files for the connected hardware. An ID not listed falls back to
                    // "*.ESfirm", the same pattern as EES.
                    string firmwareExtention = "";
                    switch (ProductInfo.CalculatedHardwareReleaseID)
                    {
                        case HardwareReleaseIDs.T1:
                            firmwareExtention = "*.TNfirm";
                            break;
                        case HardwareReleaseIDs.V5:
                            firmwareExtention = "*.VEfirm";
                            break;
                        case HardwareReleaseIDs.M500:
                            firmwareExtention = "*.MMfirm";
                            break;
                        case HardwareReleaseIDs.P950:
                            firmwareExtention = "*.PLfirm";
                            break;
                        case HardwareReleaseIDs.M600:
                            firmwareExtention = "*.MTfirm";
                            break;
                        case HardwareReleaseIDs.MT300:
                            firmwareExtention = "*.EZfirm";
                            break;
                        case HardwareReleaseIDs.MXsport:
                            firmwareExtention = "*.PXfirm";
                            break;
                        case HardwareReleaseIDs.Santiago:
                            firmwareExtention = "*.SAfirm";
                            break;
                        case HardwareReleaseIDs.Panther:
                            firmwareExtention = "*.PBfirm";
                            break;
                        case HardwareReleaseIDs.OZ:
                            firmwareExtention = "*.ORfirm";
                            break;
                        case HardwareReleaseIDs.OTA:
                            firmwareExtention = "*.OTfirm";
                            break;
                        case HardwareReleaseIDs.NE5:
                            firmwareExtention = "*.NEfirm";
                            break;
                        case HardwareReleaseIDs.EEF:
                            firmwareExtention = "*.EFfirm";
                            break;
                        case HardwareReleaseIDs.EES:
                            firmwareExtention = "*.ESfirm";
                            break;
                        case HardwareReleaseIDs.MD500:
                            firmwareExtention = "*.MDfirm";
                            break;
                        case HardwareReleaseIDs.ET:
                            firmwareExtention = "*.ETfirm";
                            break;
                        case HardwareReleaseIDs.ER:
                            firmwareExtention = "*.ERfirm";
                            break;
                        case HardwareReleaseIDs.TC:
                            firmwareExtention = "*.TCfirm";
                            break;
                        case HardwareReleaseIDs.NT9:
                            firmwareExtention = "*.NTfirm";
                            break;
                        case HardwareReleaseIDs.NB9:
                            firmwareExtention = "*.NBfirm";
                            break;
                        case HardwareReleaseIDs.EY:
                            firmwareExtention = "*.EYfirm";
                            break;
                        case HardwareReleaseIDs.EG:
                            firmwareExtention = "*.EGfirm";
                            break;
                        case HardwareReleaseIDs.OG:
                            firmwareExtention = "*.OGfirm";
                            break;
                        case HardwareReleaseIDs.MG:
                            firmwareExtention = "*.MGfirm";
                            break;
                        case HardwareReleaseIDs.EA:
                            firmwareExtention = "*.EAfirm";
                            break;
                        case HardwareReleaseIDs.CA:
                            firmwareExtention = "*.CAfirm";
                            break;
                        case HardwareReleaseIDs.SC:
                            firmwareExtention = "*.SCfirm";
                            break;
                        case HardwareReleaseIDs.BC:
                            firmwareExtention = "*.BCfirm";
                            break;
                        default:
                            firmwareExtention = "*.ESfirm";
                            break;
                    }


                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
                    dialog.Title = "Select a file";
                    // For T1 the filter reads "Firmware files (*.TNfirm)|*.TNfirm": a description,
                    // a bar and the pattern.
                    dialog.Filter = "Firmware files (" + firmwareExtention + ")|" + firmwareExtention;
                    dialog.RestoreDirectory = true;

                    // The last used firmware folder opens first if it still exists; otherwise the
                    // dialog chooses its own start folder.
                    string currentOpenPath = ConfigurationMethods.RetrieveSettings("FirmwarePath", System.TypeCode.String);
                    if (currentOpenPath != null && currentOpenPath.Trim() != "" && Directory.Exists(currentOpenPath))
                    {
                        dialog.InitialDirectory = currentOpenPath;
                    }

                    // The && stops on a cancelled dialog, so the confirmation appears only after a
                    // file is chosen, and both are needed before anything is written.
                    if (dialog.ShowDialog() == true && System.Windows.MessageBox.Show(Application.Current.MainWindow, "You are about to write the file (" + dialog.FileName + ") to the connected device." + Environment.NewLine + Environment.NewLine + "PLEASE DO NOT TURN THE POWER OFF UNTIL THE BOOTLOADER IS FINISHED! CLOSE ALL ALVIVO AND ECU/TCU PROGRAMS THAT MAY INTERFERE WITH THE COMPORT. THEY MAY CORRUPT THE DOWNLOAD ROTINE." + Environment.NewLine + Environment.NewLine + " Are you sure you want to continue?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The chosen file and its folder are remembered so F9 can resend the file
                        // and the next dialog opens in that folder.
                        LastOpenedFirmware = dialog.FileName;
                        ConfigurationMethods.SaveSettings("FirmwarePath", System.IO.Path.GetDirectoryName(dialog.FileName));
                        manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                    }
                }
                else
                {
                    // Reached for F9 with modifiers other than Shift alone, or when the Shift+F9
                    // conditions fail. It needs LastOpenedFirmware, which Shift+F9 sets.
                    if (DeviceConnectionLive && LastOpenedFirmware != null && LastOpenedFirmware.Trim() != "" && deviceControllerPanel.Visibility == System.Windows.Visibility.Visible && realKey == System.Windows.Input.Key.F9)
                    {
                        // The file is checked again because it may have been moved or deleted
                        // since it was chosen.
                        if (File.Exists(LastOpenedFirmware))
                        {
                            manualStartDeviceFirmwareUpload(LastOpenedFirmware, false);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show("The previous selected file does not exists anymore. Please reselect a file and try again!", "No file", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialogs or the upload start is logged, and the key press
                // otherwise has no effect.
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion


    }
}
