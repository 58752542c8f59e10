/*
 * Runs the device-details part of the main window. It handles startup configuration and prompts,
 * decodes live telemetry bytes, loads a newly connected device's product data and setup table into
 * read-only fields, and fetches startup maps. Slow loading runs on a BackgroundWorker, and each
 * control update goes to the UI thread through Dispatcher.Invoke. The order is: show the wait
 * panel, load on the worker, then hide the panel in the completion handler. ProductInfo,
 * SetupTableData, connectionFactory and LoadCompleted are shared state, read and written from both
 * threads. The startup map download hands the chosen file name through a field, from the selection
 * callback to the download completion handler. Most methods catch every exception and log it
 * rather than passing it on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TuningLibrary.BL;
using TuningLibrary.BL.Methods;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.VisualBasic.Devices;
using DeviceManager.WPF.ViewModel;

using System.Windows.Media.Imaging;
using TuningLibrary.BL.Entities.Branding;
using System.Windows.Shapes;
using System.Threading;
using static TuningLibrary.BL.FirmwareTalvaTra.Common;
using Path = System.IO.Path;
using System.Diagnostics;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties
        //Application Version & Release Date
        private string ReleaseVersion = "1.2";
        private int ChangeSetNo = 29;
        private string DevelopmentNo = string.Empty;
        private string appAPIKey = "YOUR_API_KEY";
        private string appAuthKey = "YOUR_AUTH_KEY";
        private string ReleaseDate = "2026-11-05 19:00:00";
        /// <summary>
        /// ApplicationBranding supplies the customer code, tuner name and terms prompt flag read
        /// throughout this window. It is built as a field initializer, so it exists before the
        /// constructor body runs.
        /// </summary>
        private Branding ApplicationBranding = new Branding(4);

        public List<TuningLibrary.BL.Entities.Command.Command> commands = new List<TuningLibrary.BL.Entities.Command.Command>();

        string mapPathDetail = "";

        string sessionBatchNo = "0";
        DateTime lastActiveConnectionTime = DateTime.Now;
        bool resetComs = true;

        DateTime lastPortalConnectionTimeoutLog = DateTime.Now.AddDays(-1);

        string strBalance = "";
        string messageStr = "";

        string useFirmwareFileName = "";

        private readonly Dictionary<string, BitmapImage> cachedImages = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Holds the file name chosen in the startup map selection. OpenStartupMapFile only
        /// receives the download result, so it uses this field to rebuild the local path. Each new
        /// selection overwrites it.
        /// </summary>
        private string selectedStartupMapFile = "";

        #endregion

        #region Application Setup
        public MainWindow()
        {
            try
            {
                // Sets invariant culture on this thread before any settings are read or values
                // formatted. Numbers and dates then format the same way whatever the machine's
                // regional settings, for example 12.5 rather than 12,5.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                // The shared settings for this customer code are written into the exe
                // configuration first. Saving with Modified writes only the entries that changed.
                ConfigurationMethods.CreateSharedSettings(config, ApplicationBranding.CustomerCode);
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                // RefreshSection discards the cached appSettings section, so reads through
                // ConfigurationManager after this point see the values just saved rather than the
                // copy loaded at process start.
                System.Configuration.ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);

                // The memory check runs only until the warning has been shown once. The flag is
                // saved right after the message box, so later launches skip the check.
                if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("MemoryWarningAccepted", TypeCode.Boolean)))
                {
                    ComputerInfo CI = new ComputerInfo();

                    // AvailablePhysicalMemory is in bytes, and dividing twice by 1024 gives
                    // megabytes. For example, 1,610,612,736 bytes / 1024 / 1024 = 1536 MB, which
                    // is at or below 2048 and shows the warning. It measures memory free at this
                    // moment, not the installed total.
                    if ((CI.AvailablePhysicalMemory / 1024 / 1024) <= 2048)
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Please note that your computer has less than 2048MB of memory. Please note that some features might not work properly.", "Low Memory", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        ConfigurationMethods.SaveSettings("MemoryWarningAccepted", "True");
                    }
                }

                // InitializeComponent loads the window's XAML. Controls and the DataContext are
                // only available from here on, so the cast below must come after it.
                InitializeComponent();

                // The explicit cast throws if the DataContext is not an ApplicationViewModel. That
                // exception lands in the outer catch and shows the startup error box.
                ApplicationDataViewModel = (ApplicationViewModel)this.DataContext;

                string machineName = System.Environment.MachineName;
                string configMachineName = ConfigurationMethods.RetrieveSettings("MachineName", TypeCode.String);
                // When the brand requires terms, the dialog appears if they were never accepted,
                // or if the stored machine name differs from this computer's name (both compared
                // after trimming). Settings copied to another PC therefore ask again.
                if (ApplicationBranding.PromptTermsAndConditions == true)
                {
                    if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("TermsAndConditions", TypeCode.Boolean)) || machineName.Trim() != configMachineName.Trim())
                    {
                        TuningLibrary.BL.SharedControls.TermsAndConditions.TermsAndConditions termsAndConditions = new TuningLibrary.BL.SharedControls.TermsAndConditions.TermsAndConditions(AcceptTermsCallback, DeclineTermsCallback, ApplicationBranding.CustomerCode);
                        // The main window is hidden while the modal terms dialog is open.
                        // StartApplication is not called on this path, so what happens next rests
                        // with AcceptTermsCallback or DeclineTermsCallback.
                        this.Visibility = System.Windows.Visibility.Hidden;
                        termsAndConditions.ShowDialog();
                    }
                    else
                    {
                        // Terms were already accepted on this machine, so the application starts
                        // at once.
                        StartApplication();
                    }
                }
                else
                {
                    // Brands without the terms prompt start directly.
                    StartApplication();
                }
            }
            catch (Exception e)
            {
                // Any startup failure only shows a message box with the exception text. Nothing is
                // logged, and the window stays in whatever state it had reached.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured starting up the application. Please contact your service provider. Error: " + e.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
        #region Data Retrieval And Display
        /// <summary>
        /// Decodes one telemetry frame, one byte per value in a fixed order from index 0 to 14.
        /// Frames shorter than 15 bytes are ignored without notice, and bytes past index 14 are not
        /// read. View model properties are set on the caller's thread, and only the direct control
        /// changes go through the dispatcher.
        /// </summary>
        public void ProcessRealTimeData(byte[] data)
        {
            try
            {
                if (data.Length >= 15)
                {
                    // RPM arrives in hundreds, so a byte of 35 becomes 3500; the byte range caps
                    // it at 25500.
                    ApplicationDataViewModel.RPM = Convert.ToInt32(data[0]) * 100;
                    ApplicationDataViewModel.Speed = Convert.ToInt32(data[1]);
                    ApplicationDataViewModel.Map = Convert.ToInt32(data[2]);
                    ApplicationDataViewModel.ThrottleTPS = Convert.ToInt32(data[3]);
                    ApplicationDataViewModel.Lambda = Convert.ToInt32(data[4]);
                    ApplicationDataViewModel.WaterTemperature = Convert.ToInt32(data[5]);
                    ApplicationDataViewModel.AirTemperature = Convert.ToInt32(data[6]);
                    ApplicationDataViewModel.POT = Convert.ToInt32(data[7]);
                    // Battery arrives in tenths of a volt, so a byte of 125 becomes 12.5.
                    ApplicationDataViewModel.Battery = Convert.ToDouble(data[8]) / 10;
                    ApplicationDataViewModel.Altitude = Convert.ToInt32(data[9]);
                    ApplicationDataViewModel.FuelPressure = Convert.ToInt32(data[10]);
                    ApplicationDataViewModel.DownSwitch = Convert.ToInt32(data[11]);
                    ApplicationDataViewModel.UpSwitch = Convert.ToInt32(data[12]);
                    ApplicationDataViewModel.PedalTPS = Convert.ToInt32(data[13]);
                    ApplicationDataViewModel.ErrorCode = Convert.ToInt32(data[14]);
                    // Invoke blocks the caller until the UI thread has run this block. The labels
                    // and images for one frame are therefore set before the method returns.
                    this.Dispatcher.Invoke(new Action(() =>
                    {

                        //****** Show erased code space message if applicable ******/
                        if (ApplicationDataViewModel.ErrorCode == 253)
                        {
                            // Error codes 253 and 24 each show their own message. Any other code
                            // leaves the label as it was, so a message shown earlier stays visible
                            // after the code changes.
                            if (codeSpaceErasedLabel.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            }
                            codeSpaceErasedLabel.Content = "Code space is erased! Contact manufacturer!";
                        }
                        else if (ApplicationDataViewModel.ErrorCode == 24)
                        {
                            if (codeSpaceErasedLabel.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            }
                            codeSpaceErasedLabel.Content = "Bootloader Not Present!";
                        }

                        //****** Digital Inputs On Off ******/
                        if (downSwitchDigitalPanel.Visibility != Visibility.Collapsed)
                        {
                            // Switch images are refreshed only while their panel is not collapsed,
                            // and any non-zero input counts as on. A new BitmapImage is built from
                            // the pack resource on every frame.
                            if (ApplicationDataViewModel.DownSwitch > 0)
                            {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            }
                            else
                            {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }

                        // The up switch follows the same rule as the down switch above.
                        if (upSwitchDigitalPanel.Visibility != Visibility.Collapsed)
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
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null data array, is logged and the frame is
                // dropped.
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Entry point after a connection. It shows the wait panel on the UI thread, then runs
        /// ProcessLoadConnectedDeviceDetails on a BackgroundWorker so serial reads and reconnects
        /// do not freeze the window. WorkerCompleted hides the panel again, and this method returns
        /// as soon as the worker starts.
        /// </summary>
        public void LoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                //Please Wait Loader
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "";
                    // Invoke, not BeginInvoke, makes the panel visible before the worker is
                    // started.
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.DoWork += new System.ComponentModel.DoWorkEventHandler(
                delegate
                {
                    ProcessLoadConnectedDeviceDetails(setupTableData);
                });

                // RunWorkerCompleted fires when DoWork ends, including after an early return. The
                // wait panel is therefore hidden at the end of every load.
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                WorkerCompleted);

                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread. It clears the fields, shows product details, checks the
        /// limits table for selected firmware programs (with reconnect retries), then shows engine
        /// text and fetches device details. It finishes with the setup table and screen access on
        /// the UI thread. LoadCompleted is false for the whole run and is set true only on the
        /// normal path; early returns and exceptions leave it false.
        /// </summary>
        public void ProcessLoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                LoadCompleted = false;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                    // Controls are reset before anything else, so values from a previously
                    // connected device never mix with the new one.
                    ClearControlsToDefaults();
                }));

                // Without a connection factory, nothing beyond the cleared controls is loaded, and
                // LoadCompleted is still set to true.
                if (connectionFactory != null)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        SetConnectionImage("connected");

                        if (ProductInfo != null)
                        {
                            // ProcessProductDetails writes to controls directly, so it has to run
                            // inside this Invoke.
                            ProcessProductDetails(ProductInfo);
                        }
                    }));

                    // The limits table check applies only to these four firmware programs, and
                    // only when setup table data was passed in. Other devices go straight to the
                    // setup table.
                    if (ProductInfo != null && ((ProductInfo.FirmwareProgramNo == (int)FirmwarePrograms.TALVATRA_ECU_v3) ||
                        (ProductInfo.FirmwareProgramNo == (int)FirmwarePrograms.TALVATRA_ECU) ||
                        (ProductInfo.FirmwareProgramNo == (int)FirmwarePrograms.TALVATRA_TCU_v3_5) ||
                        (ProductInfo.FirmwareProgramNo == (int)FirmwarePrograms.TALVATRA_TCU)))
                    {

                        bool readSuccess = true;
                        int tryAttempt = 0;
                        if (setupTableData != null)
                        {
                            // ProcessTableLimits is called before each pass, at most four times
                            // (tryAttempt 0 to 3), and a success at any check ends the loop. Trace
                            // with the controller panel visible and every check failing: attempts
                            // 0, 1 and 2 reconnect the port. At attempt 3 the method sets
                            // BreakOutOfConnectionLoop, shows the error and returns.
                            while (ProcessTableLimits() == false && tryAttempt <= 3)
                            {
                                // readSuccess is cleared at the start of every failed pass and set
                                // true again only after the visible-panel branch. After the loop
                                // it therefore reflects the last pass taken.
                                readSuccess = false;

                                // The panel's visibility is read through the dispatcher because
                                // this worker thread cannot read a control property directly.
                                if (this.Dispatcher.Invoke(() => deviceControllerPanel.IsVisible))
                                {
                                    //If the limits table has not being read 3 times the break out
                                    if (tryAttempt >= 3)
                                    {
                                        BreakOutOfConnectionLoop = true;
                                        Thread.Sleep(250);
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The limit table data string was not read correctly. Please reconnect the device", "Limit Table Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                        }));
                                        return;
                                    }

                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        loadingPleaseWaitPanelText.Text = "Reconnecting device, Please wait...";
                                    }));

                                    if (connectionFactory != null && connectionFactory.SerialPort != null)
                                    {
                                        // The port name is captured before Disconnect so that the
                                        // same port can be reopened.
                                        string serialPortName = connectionFactory.SerialPort.PortName;
                                        connectionFactory.Disconnect();
                                        // Disconnect and a 250 ms pause come before a new factory
                                        // is built on the same port name.
                                        Thread.Sleep(250);

                                        //Rebuild connection
                                        TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory new_connectionFactory = new TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory(serialPortName);
                                        // The new factory replaces the current one only if its
                                        // port is open. Otherwise the old, disconnected factory
                                        // stays in place for the next check.
                                        if (new_connectionFactory.SerialPort != null && new_connectionFactory.SerialPort.IsOpen)
                                        {
                                            connectionFactory = new_connectionFactory;
                                        }
                                    }

                                    readSuccess = true;

                                }
                                else
                                {
                                    // When the controller panel is not visible, there is no
                                    // reconnect: the break flag is set and readSuccess stays false
                                    // for this pass.
                                    BreakOutOfConnectionLoop = true;
                                    Thread.Sleep(250);
                                }

                                // tryAttempt counts every failed pass, whether the panel was
                                // visible or not.
                                tryAttempt++;
                            }

                            if (readSuccess == false)
                            {
                                // Returning here skips the setup table, device details and screen
                                // access, and leaves LoadCompleted false.
                                return;
                            }
                        }
                    }

                    // The setup table is stored even when null or short. The check below and
                    // ProcessSetupTable both test it before indexing.
                    SetupTableData = setupTableData;

                    // The engine text sits at bytes 200 to 214, so at least 215 bytes are needed.
                    // A 214-byte table leaves the box blank.
                    if ((SetupTableData == null) || (SetupTableData.Length < 215))
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            engineTextbox.Text = "";
                        }));
                    }
                    else
                    {
                        //Download Engine Text
                        byte[] engineTypeByteArray = new byte[15];
                        Array.Copy(SetupTableData, 200, engineTypeByteArray, 0, 15);
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            // The 15 bytes are decoded as ASCII and zero padding is removed, so a
                            // shorter name shows without trailing nulls.
                            engineTextbox.Text = System.Text.Encoding.ASCII.GetString(engineTypeByteArray).Replace("\0", string.Empty);
                        }));
                    }

                    if (ProductInfo != null)
                    {
                        // Called on the worker thread, not inside Invoke, with the product's
                        // calculated serial, board serial and hardware release; the last argument
                        // is false.
                        GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                    }

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // These two run last, once SetupTableData and the device details are in
                        // place.
                        ProcessSetupTable();
                        SetScreenAccess();
                    }));
                }
                LoadCompleted = true;
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        //Callback for loader method
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                //Please Wait Loader
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Hides the wait panel once the background load has finished, whichever path
                    // it took.
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Fills the read-only detail fields from a Product and must run on the UI thread. The
        /// three lookup lists are fetched on each call and matched by ID; where no entry matches,
        /// the raw number is shown instead of a description. A null product leaves every control
        /// unchanged.
        /// </summary>
        public void ProcessProductDetails(TuningLibrary.BL.Entities.Product.Product product)
        {
            try
            {
                if (product != null)
                {
                    List<TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem> cmbProductRelease = TuningLibrary.BL.Factories.Tuning.TuningFactory.ListProductReleaseTypes(ApplicationDataViewModel.Language);
                    List<TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem> cmbFirmwareVersion = TuningLibrary.BL.Factories.Tuning.TuningFactory.ListFirmwareVersionTypes();
                    List<TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem> cmbHardwareReleaseID = TuningLibrary.BL.Factories.Tuning.TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);

                    //Serial Number
                    deviceSerialNumberTextBox.Text = product.CalculatedSerialNo;

                    //Board Serial Number
                    boardSerialNumberTextBox.Text = product.CalculatedBoardSerialNo;

                    //Hardware Release
                    TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem HardwareRelease = cmbHardwareReleaseID.Find(delegate (TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem h)
                    {
                        return h.ID == product.CalculatedHardwareReleaseID;
                    });
                    // The device picture is set only when the hardware release ID is found in the
                    // list. For an unknown ID this method leaves the image untouched.
                    if (HardwareRelease != null)
                    {
                        hardwareReleaseTextBox.Text = HardwareRelease.Description;
                        //Device Picture
                        TuningLibrary.BL.Methods.SharedDeviceMethods.SetDeviceImage(ApplicationBranding.CustomerCode, product.CalculatedHardwareReleaseID, devicePictureBox, product.ProductReleaseID, 0);
                    }
                    else
                    {
                        // No matching hardware release, so the numeric ID is shown as text.
                        hardwareReleaseTextBox.Text = product.CalculatedHardwareReleaseID.ToString();
                    }

                    //Product Release
                    TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem ProductRelease = cmbProductRelease.Find(delegate (TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem p)
                    {
                        return p.ID == product.ProductReleaseID;
                    });
                    if (ProductRelease != null)
                    {
                        productReleaseTextBox.Text = ProductRelease.Description;
                    }
                    else
                    {
                        // No matching product release, so the numeric ID is shown as text.
                        productReleaseTextBox.Text = product.ProductReleaseID.ToString();
                    }

                    //Credits
                    creditsTextBox.Text = product.Credits.ToString();

                    //Program Restriction
                    if (product.FirmwareNumberLocked > byte.MinValue)
                    {
                        // A locked program number above zero is shown as it is; zero means no
                        // restriction and shows "None".
                        programRestrictionTextBox.Text = product.FirmwareNumberLocked.ToString();
                    }
                    else
                    {
                        programRestrictionTextBox.Text = "None";
                    }

                    //Program Type
                    if (product.FirmwareTypeLocked > byte.MinValue)
                    {
                        // FirmwareTypeLocked is matched against the FirmwareVersions values. A
                        // type with no case falls to default and shows its plain number.
                        switch (product.FirmwareTypeLocked)
                        {
                            case (int)FirmwareVersions.ECU:
                                {
                                    productNumberTextBox.Text = "ECU";
                                    break;
                                }

                            case (int)FirmwareVersions.TCU:
                                {
                                    productNumberTextBox.Text = "TCU";
                                    break;
                                }

                            case (int)FirmwareVersions.CamControl:
                                {
                                    productNumberTextBox.Text = "Cam Control";
                                    break;
                                }

                            case (int)FirmwareVersions.ElectronicThrottleControl:
                                {
                                    productNumberTextBox.Text = "Electronic Throttle Control";
                                    break;
                                }

                            case (int)FirmwareVersions.Simulator:
                                {
                                    productNumberTextBox.Text = "Simulator";
                                    break;
                                }

                            case (int)FirmwareVersions.BoostControl:
                                {
                                    productNumberTextBox.Text = "Boost Control";
                                    break;
                                }

                            case (int)FirmwareVersions.Serializer:
                                {
                                    productNumberTextBox.Text = "Serializer";
                                    break;
                                }

                            case (int)FirmwareVersions.TestProgram:
                                {
                                    productNumberTextBox.Text = "Test Program";
                                    break;
                                }

                            case (int)FirmwareVersions.RecoverProgram:
                                {
                                    productNumberTextBox.Text = "Recover Program";
                                    break;
                                }

                            case (int)FirmwareVersions.UpgradeProgram:
                                {
                                    productNumberTextBox.Text = "Upgrade Program";
                                    break;
                                }

                            case (int)FirmwareVersions.WiFiModule:
                                {
                                    productNumberTextBox.Text = "WiFi Module";
                                    break;
                                }

                            case (int)FirmwareVersions.BodyComputer:
                                {
                                    productNumberTextBox.Text = "Body Computer";
                                    break;
                                }

                            case (int)FirmwareVersions.Activator:
                                {
                                    productNumberTextBox.Text = "Activator";
                                    break;
                                }

                            case (int)FirmwareVersions.PromoECU:
                                {
                                    productNumberTextBox.Text = "Promotional ECU";
                                    break;
                                }

                            case (int)FirmwareVersions.PromoTCU:
                                {
                                    productNumberTextBox.Text = "Promotional TCU";
                                    break;
                                }

                            case (int)FirmwareVersions.AlvivoRacing_ECU:
                                {
                                    productNumberTextBox.Text = "Alvivo Racing ECU";
                                    break;
                                }

                            case (int)FirmwareVersions.AlvivoRacing_TCU:
                                {
                                    productNumberTextBox.Text = "Alvivo Racing TCU";
                                    break;
                                }

                            case (int)FirmwareVersions.FanControl:
                                {
                                    productNumberTextBox.Text = "Fan Control";
                                    break;
                                }

                            case (int)FirmwareVersions.ClimateControl:
                                {
                                    productNumberTextBox.Text = "Climate Control";
                                    break;
                                }

                            default:
                                {
                                    productNumberTextBox.Text = product.FirmwareTypeLocked.ToString();
                                    break;
                                }
                        }
                    }
                    else
                    {
                        productNumberTextBox.Text = "None";
                    }

                    //Program Number & Name
                    {
                        // Shows the program number with the trimmed firmware name, for example 12
                        // and "ECU Base " give "12 (ECU Base)".
                        programNumberTextBox.Text = product.FirmwareProgramNo.ToString() + " (" + product.FirmwareName.Trim() + ")";
                        TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem FirmwareVersion = cmbFirmwareVersion.Find(delegate (TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem f)
                        {
                            return f.ID == product.FirmwareVersion;
                        });
                        if (FirmwareVersion != null)
                        {
                            // The version is software.protocol plus the matched firmware
                            // description in upper case, so 3, 5 and "beta" give "3.5.BETA".
                            // Without a match only "3.5" is shown.
                            softwareVersionTextBox.Text = product.SoftwareVersion + "." + product.ProtocolVersion + "." + FirmwareVersion.Description.ToUpper();
                        }
                        else
                        {
                            softwareVersionTextBox.Text = product.SoftwareVersion + "." + product.ProtocolVersion;
                        }
                    }

                    //Customer Code
                    brandCodeTextBox.Text = product.CalculatedCustomerCode.ToString();

                    //Activation Date
                    activationDateTextBox.Text = "System Offline";
                    // The date box keeps "System Offline" while ConnectedDeviceDetails is null.
                    // With details but no guarantee date it reads "No Activation Date"; otherwise
                    // it shows the date as yyyy-MM-dd.
                    if (ConnectedDeviceDetails != null)
                    {
                        if (ConnectedDeviceDetails.GuaranteeDate.HasValue)
                        {
                            activationDateTextBox.Text = Convert.ToDateTime(ConnectedDeviceDetails.GuaranteeDate).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            activationDateTextBox.Text = "No Activation Date";
                        }
                    }

                    //Device Hardware Status
                    switch (product.DeviceHardwareStatus)
                    {
                        // Codes 0, 1 and 255 all read "Manufacture Process". Any other code
                        // without a case leaves the previous text in the box.
                        case 0:
                            {
                                deviceHardwareStatusTextBox.Text = "Manufacture Process";
                                break;
                            }

                        case 1:
                            {
                                deviceHardwareStatusTextBox.Text = "Manufacture Process";
                                break;
                            }

                        case 2:
                            {
                                deviceHardwareStatusTextBox.Text = "Manufacture Dispatch";
                                break;
                            }

                        case 3:
                            {
                                deviceHardwareStatusTextBox.Text = "TalvaTra Received";
                                break;
                            }

                        case 4:
                            {
                                deviceHardwareStatusTextBox.Text = "TalvaTra Dispatch";
                                break;
                            }

                        case 5:
                            {
                                deviceHardwareStatusTextBox.Text = "Dealer Received";
                                break;
                            }

                        case 6:
                            {
                                deviceHardwareStatusTextBox.Text = "Transit";
                                break;
                            }

                        case 7:
                            {
                                deviceHardwareStatusTextBox.Text = "Active";
                                break;
                            }
                        case 8:
                            {
                                deviceHardwareStatusTextBox.Text = "Not Activated";
                                break;
                            }

                        default:
                            {
                                if (product.DeviceHardwareStatus == 255)
                                {
                                    deviceHardwareStatusTextBox.Text = "Manufacture Process";
                                }
                                break;
                            }
                    }

                    //Software information
                    if (TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(product.DeviceFeatures, 0) == 0)
                    {
                        // Bits 0, 2, 3 and 4 of DeviceFeatures drive the bootloader,
                        // must-have-internet, Android and race pack labels; bit 1 is not read
                        // here. Each label is made visible whatever its bit value.
                        bootloaderLabel.Content = "Bootloader - No";
                    }
                    else
                    {
                        bootloaderLabel.Content = "Bootloader - Yes";
                    }
                    bootloaderLabel.Visibility = Visibility.Visible;

                    if (TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(product.DeviceFeatures, 2) == 0)
                    {
                        mustHaveInternetLabel.Content = "Must Have Internet - No";
                    }
                    else
                    {
                        mustHaveInternetLabel.Content = "Must Have Internet - Yes";
                    }
                    mustHaveInternetLabel.Visibility = Visibility.Visible;

                    if (TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(product.DeviceFeatures, 3) == 0)
                    {
                        androidEnabledLabel.Content = "Android - No";
                    }
                    else
                    {
                        androidEnabledLabel.Content = "Android - Yes";
                    }
                    androidEnabledLabel.Visibility = Visibility.Visible;

                    if (TuningLibrary.BL.Methods.SharedDeviceMethods.GetBit(product.DeviceFeatures, 4) == 0)
                    {
                        racePackLabel.Content = "Race Pack - No";
                    }
                    else
                    {
                        racePackLabel.Content = "Race Pack - Yes";
                    }
                    racePackLabel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Shows byte 4 of the setup table as the flash memory value. A null table, or one of five
        /// bytes or fewer, clears the box instead. It writes to a control, so it must run on the UI
        /// thread.
        /// </summary>
        public void ProcessSetupTable()
        {
            try
            {
                //Flash Memory
                if ((SetupTableData != null) && (SetupTableData.Length > 5))
                {
                    flashMemoryTextBox.Text = SetupTableData[4].ToString();
                }
                else
                {
                    flashMemoryTextBox.Text = "";
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        #endregion

        #region Menu Buttons
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the release notes as a non-modal window, a new one on every click.
                Controls.ReleaseNotes.ReleaseNotes releaseNotesForm = new Controls.ReleaseNotes.ReleaseNotes();

                releaseNotesForm.Show();

            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The null check stops a second settings window from being created while one
                // exists. ShowDialog then blocks this handler until the window closes.
                if (SettingsForm == null)
                {
                    //Settings
                    SettingsForm = new TuningLibrary.BL.SharedControls.Settings.Settings(false, false, false, false, false, null, CloseSettingsFormCallback, SetupUICallback, ApplicationBranding.CustomerCode, null, "DeviceManager");
                    // Setting the owner keeps the settings dialog above the main window.
                    SettingsForm.Owner = this;
                    SettingsForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured opening the settings window.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        public void CloseSettingsFormCallback()
        {
            // Clearing the reference lets the settings menu create a new window next time. While
            // it is set, the menu item does nothing.
            SettingsForm = null;
        }

        private void loadStartupMapButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Three guards apply in turn: a live connection, known product info, and a product
                // release with a map category. Each failure shows a warning instead of the
                // selection window.
                if (DeviceConnectionLive == true)
                {
                    if (ProductInfo != null)
                    {
                        string searchString = "";
                        // Maps the product release to a map category, with related releases
                        // sharing one; for example, PromoECU uses "ECU". The string only decides
                        // whether the selection window opens and is not passed to it.
                        switch (ProductInfo.ProductReleaseID)
                        {
                            case (int)ProductReleases.ECU:
                            case (int)ProductReleases.PromoECU:
                                searchString = "ECU";
                                break;
                            case (int)ProductReleases.TestMap:
                            case (int)ProductReleases.TestProgram:
                                searchString = "X_Test Map";
                                break;
                            case (int)ProductReleases.TCU:
                            case (int)ProductReleases.PromoTCU:
                                searchString = "TCU";
                                break;
                            case (int)ProductReleases.ETC:
                                searchString = "ETC";
                                break;
                            case (int)ProductReleases.FanControl:
                                searchString = "Fan Control";
                                break;
                            case (int)ProductReleases.ClimateControl:
                                searchString = "Climate Control";
                                break;
                            case (int)ProductReleases.SignalConverter:
                                searchString = "Signal Converter";
                                break;
                        }

                        if (searchString != "")
                        {
                            // Hands the tuner name, hardware release, firmware locks, app version
                            // and the displayed hardware text to the selection window.
                            // ProcessStartupMapSelectionCallback receives the chosen file.
                            TuningLibrary.BL.SharedControls.StartupMapsSelection.StartupMapsSelection StartupMapsSelection = new TuningLibrary.BL.SharedControls.StartupMapsSelection.StartupMapsSelection(ApplicationBranding.TunerName, ProductInfo.CalculatedHardwareReleaseID, ProcessStartupMapSelectionCallback, ProductInfo.FirmwareTypeLocked, ProductInfo.FirmwareNumberLocked, ReleaseVersion, "Device Manager", hardwareReleaseTextBox.Text);
                            StartupMapsSelection.Owner = this;
                            // The window is shown by setting Visibility rather than ShowDialog, so
                            // this click handler returns at once.
                            StartupMapsSelection.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No startup maps detected the for the connected device. Please ensure that you have the correct firmware loaded!", "No Starup Maps", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No startup maps detected the for the connected device. Please ensure that you have the correct firmware loaded!", "No Starup Maps", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Called by the selection window with the file's URL and name, possibly off the UI thread,
        /// so the wait panel is shown through the dispatcher. It makes sure a StartupMaps folder
        /// exists under the application folder and deletes any older copy of the same file. It then
        /// starts an asynchronous download whose completion opens the file.
        /// </summary>
        public void ProcessStartupMapSelectionCallback(string fileUrl, string fileName)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Downloading starup map file...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                // Stored for OpenStartupMapFile, which only gets the download result. A second
                // selection made before the first download ends overwrites it.
                selectedStartupMapFile = fileName;
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps");
                }

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps\\" + fileName))
                {
                    // Deleting the old copy first means the file opened afterwards can only come
                    // from this download.
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps\\" + fileName);
                }

                WebClient proxyWebClient = new WebClient();
                proxyWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(OpenStartupMapFile);
                // DownloadFileAsync returns at once, and the wait panel stays up until
                // OpenStartupMapFile hides it.
                proxyWebClient.DownloadFileAsync(new Uri(fileUrl), AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps\\" + fileName);
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }

        public void OpenStartupMapFile(object sender, AsyncCompletedEventArgs ec)
        {
            try
            {
                // The completion handler may run off the UI thread, so the panel is changed
                // through the dispatcher. It is hidden before the result is checked, so it never
                // stays up after a failed download.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));

                // A failed or cancelled download leaves no usable file to open.
                if (ec.Error != null || ec.Cancelled)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The startup map file was not downloaded. Please try again!", "Download Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }));
                    return;
                }

                // Opens the downloaded file at the path rebuilt from selectedStartupMapFile, which
                // names whichever file was selected last.
                OpenFile(AppDomain.CurrentDomain.BaseDirectory + "\\StartupMaps\\" + selectedStartupMapFile);
            }
            catch (Exception ex)
            {
                TuningLibrary.BL.Factories.Tuning.TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
