/*
 * Lets the user pick a map file, checks it and writes it to the connected device on a background
 * worker, then re-reads the device and rebuilds the screen; the same partial class also decodes
 * the device's limit table, handles login and logout, and decides which buttons are visible. A
 * file travels OpenUnitFile, OpenFile, OpenMapOfflineOperation and then FlashMaphWrite on a worker
 * thread. PauseDeviceConnectionThread is set when the dialog opens and cleared by the rejection
 * paths or at the end of FlashMaphWrite. SetScreenAccess derives button visibility from
 * SessionMember, ProductInfo, ConnectedDeviceDetails and activatorMapLoaded, and both the write
 * path and SetSessionLoginDetails call it after changing that state. UI work from other threads
 * goes through Dispatcher.Invoke.
 */
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Portal;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Enum.Tuning;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using System.Reflection;
using System.Windows.Markup;
using System.IO;
using System.ComponentModel;
using System.Windows.Interop;
using WpfAnimatedGif;
using System.Threading;
using TuningLibrary.BL.Entities;
using DeviceManager.WPF.Controls;

namespace DeviceManager.WPF
{
    /// <summary>
    /// XAML implementation code behind
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Open a map file selected by the user
        /// </summary>
        public void OpenUnitFile()
        {
            // LoadCompleted is set back to true at the end of this method whatever the outcome.
            // The write itself runs on a background worker, so LoadCompleted becomes true while
            // the write may still be in progress.
            LoadCompleted = false;
            // Polling stays paused while the dialog is open. Cancelling or a rejected file resumes
            // it; after a file is accepted and written, FlashMaphWrite resumes it.
            PauseDeviceConnectionThread = true;
            // Failures from the dialog, the settings store or the open path are logged and
            // reported in a message box here.
            try
            {
                OpenFileDialog openDialog = new OpenFileDialog();
                openDialog.Title = "Select a file";
                // The filter string takes the form "description|pattern", and the same extension
                // list fills both halves. The list must be a semicolon-separated set of wildcard
                // patterns, because the check below splits it on ';' and strips the '*'.
                openDialog.Filter = "Files (" + ApplicationBranding.DeviceManagerFileExtensions + ")|" + ApplicationBranding.DeviceManagerFileExtensions;
                openDialog.RestoreDirectory = true;
                // The remembered folder is used only when it is non-null, not blank and still
                // exists on disk. Otherwise the dialog falls back to its own default start folder.
                string mapPath = ConfigurationMethods.RetrieveSettings("MapPath", TypeCode.String);
                if (mapPath != null && mapPath.Trim() != "" && System.IO.Directory.Exists(mapPath))
                {
                    openDialog.InitialDirectory = mapPath;
                }
                // ShowDialog returns a nullable bool. Comparing it with true treats both false and
                // null as a cancel.
                if (openDialog.ShowDialog() == true)
                {
                    // The dialog still lets the user type any file name, so the extension is
                    // checked again here, ignoring case. For example, with patterns "*.abc;*.def"
                    // the list becomes ".abc" and ".def". A chosen file "a.ABC" gives ".ABC" from
                    // GetExtension, which lowercases to ".abc" and matches.
                    if (ApplicationBranding.DeviceManagerFileExtensions.ToLower().Replace("*", "").Split(';').Contains(System.IO.Path.GetExtension(openDialog.FileName).ToLower()))
                    {
                        // The folder is saved before the file is opened, so the next dialog starts
                        // there even if the device write later fails.
                        ConfigurationMethods.SaveSettings("MapPath", System.IO.Path.GetDirectoryName(openDialog.FileName));
                        OpenFile(openDialog.FileName);
                    }
                    else
                    {
                        // The file was rejected and nothing will be written, so polling resumes
                        // right here.
                        MessageBox.Show(Application.Current.MainWindow, "Invalid file selected file. Please try again.", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Error);
                        PauseDeviceConnectionThread = false;
                    }
                }
                else
                {
                    // The user cancelled the dialog, so polling resumes.
                    PauseDeviceConnectionThread = false;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the selected file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            LoadCompleted = true;
        }

        /// <summary>
        /// Call opening the map file
        /// </summary>
        public void OpenFile(string path)
        {
            // OpenMapOfflineOperation already catches its own errors and reports them. This outer
            // catch only logs anything that still escapes.
            try
            {
                OpenMapOfflineOperation(path);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Read the map file and write it to the device in the background
        /// </summary>
        public void OpenMapOfflineOperation(string path)
        {
            try
            {
                // The shared SetupTableData field is replaced before the length check. It
                // therefore holds the file's bytes even when the file is rejected just below.
                SetupTableData = GlobalMethods.ReadSetupDataFromFile(path);

                // At least 2047 bytes are required because the payload built below is one byte
                // longer than the file, and index 2047 of it is written. A 2047-byte file gives a
                // 2048-byte payload, whose last valid index is 2047.
                if (SetupTableData.Length < 2047)
                {
                    MessageBox.Show(Application.Current.MainWindow, "The map file is not compatible with the device manager! Please try another file.", "Not compatible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    PauseDeviceConnectionThread = false;
                    return;
                }

                // The payload is the file's bytes shifted up by one position. For a 2047-byte
                // file, payload index 0 is free, and indices 1 to 2047 hold file bytes 0 to 2046.
                var MapData = new byte[SetupTableData.Length + 1];
                SetupTableData.CopyTo(MapData, 1);

                // A constant leading byte is placed at index 0. FlashMaphWrite later compares the
                // first byte of the device's response against the command's first data byte.
                MapData[0] = 251;
                // This overwrites whatever file byte was copied into position 2047. Convert.ToByte
                // throws OverflowException for a value outside 0 to 255, which lands in the outer
                // catch; that catch clears activatorMapLoaded and resumes polling.
                MapData[2047] = Convert.ToByte(PortalCheckOnlineSeconds);

                if (MapData != null)
                {
                    try
                    {
                        // Dispatcher.Invoke runs the panel changes on the UI thread. When the
                        // caller is already on that thread, Invoke runs them synchronously.
                        this.Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                            loadingPleaseWaitPanelText.Text = "Writing file to device...";
                        });

                        //non ui operation send to another thread
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.WorkerReportsProgress = true;
                        worker.DoWork += (object obj, DoWorkEventArgs e) =>
                        {
                            FlashMaphWrite(MapData);
                        };
                        // BackgroundWorker raises RunWorkerCompleted on the thread that started
                        // it, which here is the UI thread, after FlashMaphWrite returns.
                        worker.RunWorkerCompleted += WorkerCompleted;
                        worker.RunWorkerAsync();
                    }
                    catch (Exception ex)
                    {
                        // Only failures while setting up or starting the worker reach this catch.
                        // Errors inside FlashMaphWrite are handled in FlashMaphWrite itself.
                        this.Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanel.Visibility = Visibility.Hidden;
                            loadingPleaseWaitPanelText.Text = "";
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                        activatorMapLoaded = false;
                        TuningFactory.LogError(ex.ToString());
                    }
                }
                else
                {
                    activatorMapLoaded = false;
                    MessageBox.Show(Application.Current.MainWindow, "No setup table data in file.", "Missing fields", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Read failures and payload-building failures end here. Polling resumes because no
                // worker was started.
                activatorMapLoaded = false;
                PauseDeviceConnectionThread = false;
                MessageBox.Show(Application.Current.MainWindow, "An error occured reading and processing the selected map file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread and sends the prepared payload to the device as one CloneWrite
        /// command. On success it re-reads the device's setup table and product info and rebuilds
        /// the screen from them. It clears PauseDeviceConnectionThread on every path, which is the
        /// resume that OpenUnitFile relies on after an accepted file. The 200 ms sleep comes after
        /// the pause flag is set and before the serial port is used, which gives the polling thread
        /// time to see the pause.
        /// </summary>
        public void FlashMaphWrite(byte[] mapData)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Saving...";
                });

                PauseDeviceConnectionThread = true;
                Thread.Sleep(200);

                var command = new Command(CommandType.CloneWrite, mapData);

                // The Bluetooth device and its delay come from the shared
                // ApplicationDataViewModel, so the write uses the connection settings currently in
                // the view model.
                byte[] response = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // The write counts as successful only when the response is non-null and non-empty,
                // and its first byte equals the command's first data byte. A null or empty
                // response takes the failure branch.
                if (response != null && response.Length > 0 && response[0] == command.CommandData[0])
                {
                    // The whole success branch runs on the UI thread through this Invoke. That
                    // includes the 1000 ms sleep and the setup-table read. The nested Invoke below
                    // therefore runs inline on that same thread.
                    this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                        statusLabel.Content = "Save was successful.";
                        commands.Clear();
                        Thread.Sleep(1000);
                        // The setup table is read back from the device rather than reused from the
                        // file, so the screen reflects what the device actually stored.
                        byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            this.Dispatcher.Invoke(() => {
                                // The order of these calls matters. The setup table and product
                                // info are replaced first, then processed, and then the screen
                                // access is recomputed. SetScreenAccess here still sees the
                                // previous value of activatorMapLoaded, which becomes true only on
                                // the line after it. ContinueDeviceManagerOpen runs last.
                                SetupTableData = deviceNewSetupData;
                                ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                                ProcessProductDetails(ProductInfo);
                                ProcessSetupTable();
                                SetScreenAccess();
                                activatorMapLoaded = true;
                                ContinueDeviceManagerOpen(ProductInfo, false);
                            });
                            MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            // The connected icon is set only after the user closes the success
                            // message.
                            SetConnectionImage("connected");
                        }
                        else
                        {
                            // The write was accepted, but nothing could be read back from the
                            // device. The map is therefore marked as not loaded.
                            activatorMapLoaded = false;
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    });
                }
                else
                {
                    // A missing response or a response with a mismatched first byte marks the map
                    // as not loaded and sets the connection icon to pending.
                    this.Dispatcher.Invoke(() =>
                    {
                        activatorMapLoaded = false;
                        MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        statusLabel.Content = "Save was not successful. Please try again.";
                        SetConnectionImage("pending");
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception marks the map as not loaded and is both logged and shown. The
                // connection icon is not changed here.
                activatorMapLoaded = false;
                TuningFactory.LogError(ex.ToString());
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    statusLabel.Content = "Save was not successful. Please try again.";
                });
            }
            // These two lines run after every branch, including the catch. DeviceConnectionLive
            // reflects only whether a connection factory is still set. Polling resumes last.
            DeviceConnectionLive = connectionFactory != null;
            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Loads product and setup data given as byte arrays into the screen without using the
        /// device connection. Setting BreakOutOfConnectionLoop first stops the connection loop. The
        /// controls are reset to defaults before the new data is applied.
        /// </summary>
        public void ProcessMapDetails(byte[] productData, byte[] setupData)
        {
            try
            {
                BreakOutOfConnectionLoop = true;
                ClearControlsToDefaults();
                SetupTableData = setupData;
                ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(productData);
                ProcessProductDetails(ProductInfo);
                ProcessSetupTable();
                SetConnectionImage("disconnected");
                deviceControllerPanel.IsEnabled = true;
                // This null check runs after ProcessProductDetails and ProcessSetupTable. Those
                // calls have already run with the same data by the time the message is shown.
                if (SetupTableData == null)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No data could be read from file!", "No Data Detected", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured reading device manager map file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Set and display modules that have limits applied
        /// </summary>
        public bool ProcessTableLimits()
        {
            // Reads the device's limit table as consecutive triples of table ID, low limit and
            // high limit, and passes each completed triple to ProcessTableLimitDataSet. It returns
            // true only when a triple of 250, 250, 250 is met. It returns false when there is no
            // connection, when the table is empty, when that triple never appears, or when an
            // exception occurs.
            try
            {
                if (connectionFactory != null)
                {
                    byte[] commandData = connectionFactory.ReadLimitTable();
                    if (commandData != null && commandData.Length > 0)
                    {
                        var tableID = 0;
                        var lowLimitValue = 0;
                        var highLimitValue = 0;

                        bool tableIDSet = false;
                        bool lowLimitSet = false;
                        bool highLimitSet = false;

                        // The three flags cycle through ID, low and high. A completed triple is
                        // passed on only at the start of the next byte, after the terminator test
                        // has run. For bytes 3,0,0,250,250,250: bytes 1 to 3 fill (3,0,0); byte 4
                        // first passes (3,0,0) on and then starts a new ID of 250; byte 6
                        // completes (250,250,250) and the method returns true without passing it
                        // on. If the loop ends without the terminator, the last complete triple is
                        // not passed on, and any leftover one or two bytes are ignored.
                        foreach (byte data in commandData)
                        {
                            if (tableIDSet && lowLimitSet && highLimitSet)
                            {
                                ProcessTableLimitDataSet(tableID, lowLimitValue, highLimitValue);
                                tableIDSet = false;
                                lowLimitSet = false;
                                highLimitSet = false;
                            }
                            if (!tableIDSet)
                            {
                                tableID = Convert.ToInt32(data);
                                tableIDSet = true;
                            }
                            else
                            {
                                if (!lowLimitSet)
                                {
                                    lowLimitValue = Convert.ToInt32(data);
                                    lowLimitSet = true;
                                }
                                else
                                {
                                    highLimitValue = Convert.ToInt32(data);
                                    highLimitSet = true;
                                }
                            }

                            if (highLimitSet && lowLimitSet && tableIDSet)
                            {
                                if (lowLimitValue == 250 && highLimitValue == 250 && tableID == 250)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error occured reading the command (250) response. Please contact your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Hide modules with limits applied
        /// </summary>
        /// <param name="tableID">Module table id</param>
        /// <param name="minValue">Lower limit</param>
        /// <param name="maxValue">Upper limit</param>
        public void ProcessTableLimitDataSet(int tableID, int minValue, int maxValue)
        {
            try
            {
                // Panel visibility is changed through Dispatcher.Invoke, so callers on any thread
                // can use this method.
                this.Dispatcher.Invoke(() =>
                {
                    // Only a (0, 0) limit pair hides a panel. Any other pair leaves the panel as
                    // it is, because this method never shows a panel. Table IDs with no matching
                    // case are ignored.
                    switch (tableID)
                    {
                        case (int)TableLimitType.RpmModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                rpmDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.SpeedModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                speedDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.MapKpaModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                mapDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.ThrottlePositionModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                throttleTPSDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.LambdaModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                lambdaDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.WaterTempModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                waterTemperatureDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.AirTempModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                airTemperatureDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.PotModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                potDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.BatteryModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                batteryDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.AltitudeModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                altitudeDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.FuelPressureModuleLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                fuelPressureDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.DwellUpSwitchLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                upSwitchDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.DwellDownSwitchLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                downSwitchDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.PedalPositionLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                pedalTPSDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                        case (int)TableLimitType.ErrorCodeLimit:
                            if (minValue == 0 && maxValue == 0)
                            {
                                errorCodeDigitalPanel.Visibility = Visibility.Hidden;
                            }
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// The menu item and the toolbar button both use the same DoLogin.
        /// </summary>
        private void menuLogin_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        /// <summary>
        /// Both logout controls use the same DoLogout, which asks for confirmation first.
        /// </summary>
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

        /// <summary>
        /// Close raises the window's normal closing sequence.
        /// </summary>
        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the login dialog modally unless one is already open. The loginWindow field acts as
        /// the guard: it is cleared by CloseLoginWindowCallback, and also by SetSessionLoginDetails
        /// after a successful login.
        /// </summary>
        public void DoLogin()
        {
            try
            {
                if (loginWindow == null)
                {
                    // If this setting comes back null, Contains throws. The catch then only logs
                    // the error, so no login window opens.
                    var rememberEmailAddress = ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String);
                    // The setting may hold several comma-separated entries, and only the first
                    // one, trimmed, fills the email field.
                    if (rememberEmailAddress.Contains(","))
                    {
                        rememberEmailAddress = rememberEmailAddress.Split(',')[0].Trim();
                    }
                    // The dialog receives SetSessionLoginDetails and CloseLoginWindowCallback as
                    // delegates, along with the branding's portal URL and customer code and the
                    // language dictionary for the current language.
                    loginWindow = new Controls.Login.Login(SetSessionLoginDetails, CloseLoginWindowCallback, rememberEmailAddress, ApplicationBranding.PortalURL, GetLanguageDictionary(ApplicationDataViewModel.Language), ApplicationBranding.CustomerCode);
                    // Setting the main window as the owner keeps the dialog above it. ShowDialog
                    // then blocks here until the dialog closes.
                    loginWindow.Owner = this;
                    loginWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Clearing the field lets DoLogin's null guard open a new login window next time.
        /// </summary>
        public void CloseLoginWindowCallback()
        {
            try
            {
                loginWindow = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        public void DoLogout()
        {
            try
            {
                // Nothing changes unless the user answers Yes.
                var result = MessageBox.Show(Application.Current.MainWindow, "You are about to logout. Are you sure you want to continue?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // Passing a null member takes the logged-out branch of SetSessionLoginDetails.
                    // That branch resets the user labels and recomputes screen access. The session
                    // batch number is reset to "0" afterwards.
                    SetSessionLoginDetails(null, "");
                    this.sessionBatchNo = "0";
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Sets ui screen buttons access
        /// </summary>
        public void SetScreenAccess()
        {
            // Recomputes which buttons and labels are visible from the logged-in member, the
            // product info, the device's portal record and activatorMapLoaded. Every call first
            // resets all controls to a baseline, so the result depends only on the current state.
            // Later assignments override earlier ones. The work runs through Dispatcher.Invoke, so
            // any thread can call it.
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    setBatchNoButton.Visibility = Visibility.Hidden;
                    codeSpaceErasedLabel.Visibility = Visibility.Hidden;
                    dispatchDeviceButton.Visibility = Visibility.Hidden;
                    dispatchGroupButton.Visibility = Visibility.Hidden;
                    printBarcodeButton.Visibility = Visibility.Hidden;
                    assignDeviceButton.Visibility = Visibility.Hidden;
                    logoutButton.Visibility = Visibility.Hidden;
                    loginButton.Visibility = Visibility.Visible;
                    uploadFirmwareButton.Visibility = Visibility.Hidden;
                    loadStartupMapButton.Visibility = Visibility.Hidden;
                    activateButton.Visibility = Visibility.Hidden;
                    fileOpenButton.Visibility = Visibility.Hidden;
                    fileMenu.Visibility = Visibility.Hidden;
                    eeziRiderTestButton.Visibility = Visibility.Hidden;
                    acceptButton.Visibility = Visibility.Hidden;
                    deviceStatusTextBox.Text = "";
                    batchNoTextBox.Text = "";
                    // A row height of 0 collapses the dispatch group row. Only manufacturers get
                    // it back at 22.
                    dispatchGroupInfoRow.Height = new GridLength(0);
                    loginPanel.Visibility = Visibility.Visible;

                    // Any logged-in member gets the logout button in place of the login button.
                    // Manufacturers also get the dispatch group list and the batch number button.
                    if (SessionMember != null)
                    {
                        logoutButton.Visibility = Visibility.Visible;
                        loginButton.Visibility = Visibility.Hidden;
                        if (SessionMember.MemberTypeID == (int)AccessLevelType.Manufacturer)
                        {
                            ListManufacturerDispatchGroupData();
                            //manufacturer
                            dispatchGroupInfoRow.Height = new GridLength(22);
                            setBatchNoButton.Visibility = Visibility.Visible;
                        }
                    }

                    // With no product info, only the baseline and the member-based changes above
                    // apply, and the login panel stays visible.
                    if (ProductInfo != null)
                    {
                        // A product release ID of 0 stops the connection loop and shows the
                        // message. None of the portal-based buttons below are considered in that
                        // case.
                        if (ProductInfo.ProductReleaseID == 0)
                        {
                            codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            codeSpaceErasedLabel.Content = "Product release not initialised! Contact manufacturer!";
                            BreakOutOfConnectionLoop = true;
                        }
                        else if (ConnectedDeviceDetails != null)
                        {
                            deviceStatusTextBox.Text = ConnectedDeviceDetails.DeviceStatusType.Description;
                            batchNoTextBox.Text = ConnectedDeviceDetails.BatchNo.ToString();

                            if (SessionMember != null && SessionMember.CompanyID == 1)
                            {
                                if (SessionMember.MemberTypeID == (int)AccessLevelType.Manufacturer)
                                {
                                    // Manufacturers get the dispatch button only for status ID 1
                                    // with a batch number of exactly "0".
                                    if (ConnectedDeviceDetails.DeviceStatusTypeID == 1 && ConnectedDeviceDetails.BatchNo == "0")
                                    {
                                        dispatchDeviceButton.Visibility = Visibility.Visible;
                                    }
                                }
                                else
                                {
                                    // Members of company 1 who are not manufacturers are handled
                                    // by device status. Statuses other than Dispatched and
                                    // Received add nothing here.
                                    switch (ConnectedDeviceDetails.DeviceStatusTypeID)
                                    {
                                        case (int)DeviceStatusType.Dispatched:
                                            if (ConnectedDeviceDetails.DealerCompanyID == 1)
                                            {
                                                // For a device dispatched to company 1 with this
                                                // release and firmware pair, PerformReceiveDevice is
                                                // called directly from inside the visibility update.
                                                if (ProductInfo.ProductReleaseID == (int)ReleaseType.CoreTUNe2USB && ProductInfo.FirmwareProgramNo == (int)FirmwareType.TUNeLoader)
                                                {
                                                    PerformReceiveDevice();
                                                }
                                            }
                                            else
                                            {
                                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                codeSpaceErasedLabel.Content = "Device was dispatched to Dealer";
                                            }
                                            break;
                                        case (int)DeviceStatusType.Received:
                                            // For the TUNeLoader firmware, the upload button
                                            // appears unless the portal record blocks firmware
                                            // loads.
                                            if (ProductInfo.FirmwareProgramNo == (int)FirmwareType.TUNeLoader)
                                            {
                                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                codeSpaceErasedLabel.Content = "Please load the activator program (252) to accept device";
                                                if (ConnectedDeviceDetails != null && !ConnectedDeviceDetails.BlockFirmwareLoad)
                                                {
                                                    uploadFirmwareButton.Visibility = Visibility.Visible;
                                                }
                                                else
                                                {
                                                    uploadFirmwareButton.Visibility = Visibility.Hidden;
                                                }
                                            }
                                            else if (ProductInfo.FirmwareProgramNo == (int)FirmwareType.Activator)
                                            {
                                                // Both tests must be complete before the board
                                                // serial checks run. When tests are missing, the
                                                // manufacturer test is reported before the EeziRider
                                                // one.
                                                if (ConnectedDeviceDetails.ManufacturerTestCompleted && ConnectedDeviceDetails.EeziRiderTestCompleted)
                                                {
                                                    if (ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00")
                                                    {
                                                        // FirmwareProgramNo is already Activator in this
                                                        // branch, so only the release ID decides whether the
                                                        // accept button appears.
                                                        if (ProductInfo.ProductReleaseID == (int)ReleaseType.CoreEEZi && ProductInfo.FirmwareProgramNo == (int)FirmwareType.Activator)
                                                        {
                                                            acceptButton.Visibility = Visibility.Visible;
                                                        }
                                                        else
                                                        {
                                                            codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                            codeSpaceErasedLabel.Content = "Please load the activator program (252) to accept device";
                                                        }
                                                    }
                                                    else if (((ProductInfo.ProductReleaseID == (int)ReleaseType.CoreTUNe2USB && ProductInfo.FirmwareProgramNo == (int)FirmwareType.TUNeLoader) || ProductInfo.CalculatedBoardSerialNo != "00 00 00 00") && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 0)
                                                    {
                                                        codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                        codeSpaceErasedLabel.Content = "Bootloader not present";
                                                    }
                                                }
                                                else if (!ConnectedDeviceDetails.ManufacturerTestCompleted)
                                                {
                                                    codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                    codeSpaceErasedLabel.Content = "Manufacturer test is not completed";
                                                }
                                                else if (!ConnectedDeviceDetails.EeziRiderTestCompleted)
                                                {
                                                    codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                    codeSpaceErasedLabel.Content = "Eezirider test is not completed";
                                                    // When only the EeziRider test is missing,
                                                    // activatorMapLoaded chooses between the test button
                                                    // and the file-open controls. FlashMaphWrite sets
                                                    // that flag to true only after a successful write
                                                    // and re-read, and it clears it on failure.
                                                    if (activatorMapLoaded)
                                                    {
                                                        eeziRiderTestButton.Visibility = Visibility.Visible;
                                                        fileOpenButton.Visibility = Visibility.Hidden;
                                                        fileMenu.Visibility = Visibility.Hidden;
                                                        loadStartupMapButton.Visibility = Visibility.Hidden;
                                                    }
                                                    else
                                                    {
                                                        eeziRiderTestButton.Visibility = Visibility.Hidden;
                                                        fileOpenButton.Visibility = Visibility.Visible;
                                                        fileMenu.Visibility = Visibility.Visible;
                                                        loadStartupMapButton.Visibility = Visibility.Visible;
                                                    }
                                                }
                                            }
                                            else if (ConnectedDeviceDetails.BoardSerialNo == "00 00 00 00")
                                            {
                                                codeSpaceErasedLabel.Visibility = Visibility.Visible;
                                                codeSpaceErasedLabel.Content = "Activator Program 252 required";
                                            }
                                            break;
                                    }
                                }

                                // This runs for every company-1 member, manufacturer or not. It
                                // shows the barcode button for any status above Received.
                                if (ConnectedDeviceDetails.DeviceStatusTypeID > (int)DeviceStatusType.Received)
                                {
                                    printBarcodeButton.Visibility = Visibility.Visible;
                                }
                            }
                            else if (SessionMember != null && SessionMember.CompanyID > 1)
                            {
                                // Members of other companies get only the upload button, and only
                                // when all of these hold: the device is at least Configured, it is
                                // classified, both firmware locks are set, loads are not blocked
                                // and feature bit 0 is set.
                                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.DeviceStatusTypeID >= (int)DeviceStatusType.Configured
                                    && ConnectedDeviceDetails.Classified && ConnectedDeviceDetails.FirmwareTypeLocked > 0 && ConnectedDeviceDetails.FirmwareNumberLocked > 0 && !ConnectedDeviceDetails.BlockFirmwareLoad
                                    && ProductInfo != null && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 1)
                                {
                                    uploadFirmwareButton.Visibility = Visibility.Visible;
                                }
                            }
                            else if (ConnectedDeviceDetails != null)
                            {
                                // With no member in company 1 or above, the upload button has two
                                // routes. The second route drops the Configured, classification
                                // and lock requirements. Both routes exclude the TUNeLoader
                                // firmware.
                                if (ConnectedDeviceDetails.DeviceStatusTypeID >= (int)DeviceStatusType.Configured
                                    && ConnectedDeviceDetails.Classified && ConnectedDeviceDetails.FirmwareTypeLocked > 0 && ConnectedDeviceDetails.FirmwareNumberLocked > 0 && !ConnectedDeviceDetails.BlockFirmwareLoad)
                                {
                                    if (ProductInfo != null && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 1 && ProductInfo.FirmwareProgramNo != (int)FirmwareType.TUNeLoader)
                                    {
                                        uploadFirmwareButton.Visibility = Visibility.Visible;
                                    }
                                }
                                else if (!ConnectedDeviceDetails.BlockFirmwareLoad && ProductInfo != null && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 1 && ProductInfo.FirmwareProgramNo != (int)FirmwareType.TUNeLoader)
                                {
                                    uploadFirmwareButton.Visibility = Visibility.Visible;
                                }

                                // These controls lead to OpenUnitFile. Apart from the EeziRider
                                // case above, this is the only branch that shows them, and only
                                // for firmware other than TUNeLoader and Activator.
                                if (ProductInfo != null && ProductInfo.FirmwareProgramNo != (int)FirmwareType.TUNeLoader && ProductInfo.FirmwareProgramNo != (int)FirmwareType.Activator)
                                {
                                    loadStartupMapButton.Visibility = Visibility.Visible;
                                    fileOpenButton.Visibility = Visibility.Visible;
                                    fileMenu.Visibility = Visibility.Visible;
                                }
                            }
                        }
                        else
                        {
                            // The device has product info but no portal record. For any customer
                            // code other than Generic, the connection loop is stopped and the
                            // connection is closed and dropped. With connectionFactory null,
                            // FlashMaphWrite later reports the connection as not live and
                            // ProcessTableLimits returns false. The 200 ms sleep runs on the UI
                            // thread inside this Invoke.
                            codeSpaceErasedLabel.Visibility = Visibility.Visible;
                            codeSpaceErasedLabel.Content = "Device not detected on the portal";
                            if (ApplicationBranding.CustomerCode != (int)DeviceManagerCustomerType.Generic)
                            {
                                BreakOutOfConnectionLoop = true;
                                Thread.Sleep(200);
                                if (connectionFactory != null)
                                {
                                    connectionFactory.Disconnect();
                                }
                                connectionFactory = null;
                                SetConnectionImage("disconnected");
                            }
                        }
                    }

                    // This final step overrides the baseline login panel visibility. The panel is
                    // shown for Activator and TUNeLoader firmware and hidden for any other
                    // firmware. Without product info it stays visible.
                    if (ProductInfo != null && (ProductInfo.FirmwareProgramNo == (int)FirmwareType.Activator || ProductInfo.FirmwareProgramNo == (int)FirmwareType.TUNeLoader))
                    {
                        loginPanel.Visibility = Visibility.Visible;
                    }
                    else if (ProductInfo != null)
                    {
                        loginPanel.Visibility = Visibility.Hidden;
                    }
                });
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Stores the logged-in member, or logs out when it is null, then updates the labels and
        /// calls SetScreenAccess last. It sets control properties directly rather than through the
        /// dispatcher, so it has to run on the UI thread.
        /// </summary>
        public void SetSessionLoginDetails(Member memberDetails, string emailAddress)
        {
            try
            {
                SessionMember = memberDetails;
                if (SessionMember != null)
                {
                    // The remembered email is cleared first and saved again only when a non-blank
                    // address was supplied. A login with a blank address therefore leaves nothing
                    // remembered.
                    ConfigurationMethods.SaveSettings("RememberEmailAddress", "");
                    loggedInUserDetailsLabel.Content = (SessionMember.FirstName + " " + SessionMember.LastName);
                    loggedInUserCompanyLabel.Content = SessionMember.CompanyName;
                    logoutButton.Visibility = Visibility.Visible;
                    loginButton.Visibility = Visibility.Hidden;
                    if (emailAddress != null && emailAddress.Trim() != "")
                    {
                        ConfigurationMethods.SaveSettings("RememberEmailAddress", emailAddress);
                    }

                    // The login window is closed and the field cleared, so DoLogin can open a
                    // fresh window later.
                    if (loginWindow != null)
                    {
                        loginWindow.Close();
                        loginWindow = null;
                    }

                    // The device is added to the portal automatically only under all of these
                    // conditions: the connection is live, product info was read, no portal record
                    // exists yet, the member is a manufacturer in company 1 and the branding is
                    // Generic.
                    if (DeviceConnectionLive && ProductInfo != null && ConnectedDeviceDetails == null && SessionMember.MemberTypeID == (int)AccessLevelType.Manufacturer && SessionMember.CompanyID == 1 && ApplicationBranding.CustomerCode == (int)DeviceManagerCustomerType.Generic)
                    {
                        PerformAddDevice();
                    }
                }
                else
                {
                    loggedInUserDetailsLabel.Content = "Not logged in";
                    loggedInUserCompanyLabel.Content = "Not logged in";
                }
                SetScreenAccess();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
