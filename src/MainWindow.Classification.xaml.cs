/*
 * Classifies a connected device on a background worker and keeps the window's connection and
 * portal indicators current. The classification raises PauseDeviceConnectionThread, builds
 * classification data and writes it to the device over serial. If the device's reply starts with
 * 0xF9, it posts the device and member to the portal, then rereads setup and product data and
 * refreshes the screen. A separate endless loop probes the portal, using different intervals when
 * online and offline, and enables or disables the buttons that need it. Smaller helpers zero
 * realtime readings, cache frozen images and swap connection images. Worker threads reach controls
 * only through Dispatcher.Invoke.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using WpfAnimatedGif;

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Call this to begin a classification from any thread. Only the panel setup runs here, and
        /// the serial and portal work happens on the BackgroundWorker thread.
        /// </summary>
        public void StartDeviceClassification()
        {
            try
            {
                // Invoke blocks until the UI thread has cleared the status and shown the waiting
                // panel, so the panel is visible before the worker starts.
                this.Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });
                var bg = new BackgroundWorker { WorkerReportsProgress = true };
                // When ProductInfo is null, no DoWork handler is attached, so the worker completes
                // at once and only WorkerCompleted runs.
                if (ProductInfo != null)
                {
                    bg.DoWork += (obj, e) =>
                    {
                        DoDeviceClassification();
                    };
                }
                // WorkerCompleted is attached in both cases, so it runs after a classification and
                // after the empty run alike.
                bg.RunWorkerCompleted += WorkerCompleted;
                bg.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // This catch covers only setting up and starting the worker. Failures inside the
                // worker are caught within DoDeviceClassification.
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread and holds PauseDeviceConnectionThread raised for the whole
        /// exchange. The two early returns lower it themselves, and the other paths, including the
        /// catch, reach the reset at the end. The order is serial write first, then the portal
        /// update, then a reread of the device, so the portal is contacted only after the device
        /// has accepted the classification.
        /// </summary>
        public void DoDeviceClassification()
        {
            try
            {
                // The flag is raised and the thread then waits 400 ms before any serial traffic.
                PauseDeviceConnectionThread = true;
                Thread.Sleep(400);
                this.Dispatcher.Invoke(() =>
                {
                    // The wording follows ForceAllowClassification: false shows the classifying
                    // text and true shows the recovering text.
                    if (!ConnectedDeviceDetails.ForceAllowClassification)
                        loadingPleaseWaitPanelText.Text = "Classifying device...";
                    else if (!ConnectedDeviceDetails.ForceAllowClassification)
                        loadingPleaseWaitPanelText.Text = "Receiving device to portal...";
                    else
                        loadingPleaseWaitPanelText.Text = "Recovering device...";
                });
                // A null result means no classification data could be built. The user is told, the
                // pause flag is lowered, and nothing is sent to the device.
                var classResult = SharedDeviceMethods.BuildClassification(ConnectedDeviceDetails, ProductInfo, false);
                if (classResult == null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (!ConnectedDeviceDetails.ForceAllowClassification)
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        else
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    });
                    PauseDeviceConnectionThread = false;
                    return;
                }
                else
                {
                    var classCommand = new Command(CommandType.DeviceClassification, classResult);
                    // The reply is the raw byte array returned by the serial write over the
                    // configured Bluetooth device, using its configured delay.
                    var classCommandResult = connectionFactory.WriteToSerial(classCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                    // Only a non-null, non-empty reply whose first byte is 0xF9 counts as
                    // accepted. For example, an empty array, or a reply starting with 0x00, goes
                    // to the failure branch below.
                    if (classCommandResult != null && classCommandResult.Length > 0 && classCommandResult[0] == 0xF9)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanelText.Text = "Updating Database...";
                        });
                        // When no SessionMember is set, MemberID 1 is sent to the portal.
                        var tempMemberID = 1;
                        if (SessionMember != null)
                            tempMemberID = SessionMember.MemberID;
                        dynamic classifyDeviceData = new System.Dynamic.ExpandoObject();
                        classifyDeviceData.DeviceID = ConnectedDeviceDetails.DeviceID;
                        classifyDeviceData.MemberID = tempMemberID;
                        // The fields are joined with "." only between ReleaseVersion and
                        // ChangeSetNo. For example, tuner "X", version "2.1", change set 345 and
                        // development suffix "b" give "X Device Manager V2.1.345b".
                        classifyDeviceData.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;
                        // The ExpandoObject serializes as a JSON object with exactly the DeviceID,
                        // MemberID and SoftwareDetails properties set above.
                        String json = Newtonsoft.Json.JsonConvert.SerializeObject(classifyDeviceData);
                        HttpWebRequest httpWebRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/classifyDevice") as HttpWebRequest;
                        httpWebRequest.ContentType = "application/json";
                        // The request carries both an apikey header and a Basic Authorization
                        // header built from appAuthKey.
                        httpWebRequest.Headers.Add("apikey", appAPIKey);
                        httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                        httpWebRequest.Method = "POST";
                        // Disposing the writer closes the request stream, which must happen before
                        // GetResponse sends the POST.
                        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(json);
                        }
                        // HttpWebRequest.GetResponse throws a WebException for non-success HTTP
                        // statuses. That lands in the outer catch, which shows the generic failure
                        // message rather than a portal reason.
                        using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                        using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            // The body is read as a ResponseDTO, whose Success decides the branch
                            // and whose Message becomes the reason shown on failure.
                            var clasResult = JsonConvert.DeserializeObject<ResponseDTO>(streamReader.ReadToEnd());
                            if (clasResult.Success)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                                    statusLabel.Content = "Save was successful.";
                                    commands.Clear();
                                });
                                // The device is given two seconds after the portal confirms before
                                // its setup table is read again.
                                Thread.Sleep(2000);
                                var deviceNewSetupData = connectionFactory.ReadSetupDataTable();
                                // A null or empty setup table means the reread failed. The user is
                                // then warned to reconnect, but product info is still reread.
                                if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                                {
                                    // SetupTableData and ProductInfo are replaced on the worker
                                    // thread before the UI thread uses them to refresh the screen.
                                    SetupTableData = deviceNewSetupData;
                                    ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));

                                    this.Dispatcher.Invoke(() =>
                                    {
                                        // The connected-device details are reloaded from the new
                                        // setup table before product details are processed and the
                                        // result message is shown.
                                        LoadConnectedDeviceDetails(deviceNewSetupData);
                                        ProcessProductDetails(ProductInfo);
                                        if (!ConnectedDeviceDetails.ForceAllowClassification)
                                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was classified successfully", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                        else
                                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was recovered successfully", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                        ProcessProductDetails(ProductInfo);
                                    });
                                    // Invoke has returned at this point, so SetScreenAccess runs
                                    // after the refresh and after the user has closed the message
                                    // box.
                                    SetScreenAccess();
                                }
                                else
                                {
                                    // Product info is reread even though the setup table came back
                                    // empty.
                                    ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device setup data was not read after the operation. Please reconnect your device!", "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                                        ProcessProductDetails(ProductInfo);
                                        // LoadConnectedDeviceDetails receives the null or empty
                                        // table read above.
                                        LoadConnectedDeviceDetails(deviceNewSetupData);
                                        SetScreenAccess();
                                    });
                                }
                            }
                            else
                            {
                                // Here the device has already taken the classification but the
                                // portal refused it, so nothing is reread. The portal's Message is
                                // appended to the error text.
                                this.Dispatcher.Invoke(() =>
                                {
                                    if (!ConnectedDeviceDetails.ForceAllowClassification)
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again! Reason: " + clasResult.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                                    else
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again! Reason: " + clasResult.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                                });
                            }
                        }
                    }
                    else
                    {
                        // Reached when the device's reply is missing, empty or does not start with
                        // 0xF9. No portal request is made on this path.
                        this.Dispatcher.Invoke(() =>
                        {
                            if (!ConnectedDeviceDetails.ForceAllowClassification)
                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device classification failed due to no classification initiation code returned. Please try again.", "Failure", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                            else
                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device recovery failed due to no upgrade initiation code returned. Please try again.", "Failure", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                            ProcessProductDetails(ProductInfo);
                        });
                        // The pause flag is lowered here because this return skips the reset at
                        // the end of the method.
                        PauseDeviceConnectionThread = false;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from building the data, the serial write, the HTTP exchange and
                // JSON parsing. It shows the mode-specific error and logs the exception from the
                // UI thread.
                this.Dispatcher.Invoke(() =>
                {
                    if (!ConnectedDeviceDetails.ForceAllowClassification)
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not classified successfully. Please try again", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        TuningFactory.LogError(ex.ToString());
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not recovered successfully. Please try again", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        TuningFactory.LogError(ex.ToString());
                    }
                });
            }
            // Lowered after both the success path and the catch, so device connection polling
            // resumes.
            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Sends a GET to the portal's confirmInternet endpoint and returns true only for a 200 OK
        /// response. A timeout, a network error or a non-success status throws, and the catch turns
        /// that into false.
        /// </summary>
        private bool IsPortalOnline()
        {
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/confirmInternet") as HttpWebRequest;
                // HttpWebRequest.Timeout is in milliseconds, so the PortalConnectionTimeout
                // setting is read as milliseconds.
                httpWebRequest.Timeout = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("PortalConnectionTimeout", TypeCode.Int32));
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers.Add("apikey", appAPIKey);
                httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    return httpResponse.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // Logging is throttled through lastPortalConnectionTimeoutLog, which the catch in
                // CheckInternetConnection also updates. For example, a failure 30 seconds after a
                // logged one is not logged, but one 61 seconds after is.
                if (this.lastPortalConnectionTimeoutLog < DateTime.Now.AddMinutes(-1))
                {
                    this.lastPortalConnectionTimeoutLog = DateTime.Now;
                    TuningFactory.LogError(ex.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// An endless polling loop meant for a thread of its own. It returns only once
        /// ClosingApplication is set, and checks that flag once per iteration, about once a second.
        /// </summary>
        public void CheckInternetConnection()
        {
            // Fixes the culture of this polling thread to the invariant culture before the loop
            // starts.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // cachedResult holds the last probe outcome between probes. nextCheckAt starts at
            // DateTime.MinValue, so the first iteration always probes.
            var cachedResult = false;
            var nextCheckAt = DateTime.MinValue;
            while (true)
            {
                try
                {
                    if (ClosingApplication)
                        return;

                    if (DateTime.Now >= nextCheckAt)
                    {
                        cachedResult = IsPortalOnline();
                        // The delay before the next probe depends on the outcome. For example,
                        // with PortalCheckOnlineSeconds 60 and PortalCheckOfflineSeconds 5, an
                        // online portal is probed once a minute and an offline one every five
                        // seconds. Between probes, each one-second pass reapplies the cached state
                        // to the UI.
                        nextCheckAt = DateTime.Now.AddSeconds(cachedResult ? PortalCheckOnlineSeconds : PortalCheckOfflineSeconds);
                    }

                    if (cachedResult)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            internetPresentLabel.Foreground = Brushes.Green;
                            internetPresentLabel.Content = "Portal Online";
                            uploadFirmwareButton.IsEnabled = true;
                            assignDeviceButton.IsEnabled = true;
                            // The startup map button needs both an online portal and
                            // AllowStartupMaps. Firmware upload and device assignment need only
                            // the portal.
                            if (ApplicationBranding.AllowStartupMaps)
                                loadStartupMapButton.IsEnabled = true;
                            else
                                loadStartupMapButton.IsEnabled = false;
                        });
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            internetPresentLabel.Foreground = Brushes.Red;
                            internetPresentLabel.Content = "Portal Offline";
                            uploadFirmwareButton.IsEnabled = false;
                            assignDeviceButton.IsEnabled = false;
                            loadStartupMapButton.IsEnabled = false;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures outside the probe, such as a failing Invoke, since
                    // IsPortalOnline catches its own errors. cachedResult is left unchanged, so
                    // the next pass may show the portal online again.
                    if (this.lastPortalConnectionTimeoutLog < DateTime.Now.AddMinutes(-1))
                    {
                        this.lastPortalConnectionTimeoutLog = DateTime.Now;
                        TuningFactory.LogError(ex.ToString());
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        internetPresentLabel.Foreground = Brushes.Red;
                        internetPresentLabel.Content = "Portal Offline";
                        uploadFirmwareButton.IsEnabled = false;
                        assignDeviceButton.IsEnabled = false;
                        loadStartupMapButton.IsEnabled = false;
                    });
                }

                // One pass per second, whether or not a probe was made.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Zeroes every realtime reading on ApplicationDataViewModel from the calling thread. It
        /// then, on the UI thread, returns to the information tab and collapses the device action
        /// buttons and the file menu.
        /// </summary>
        public void ResetRealtimeValues()
        {
            try
            {
                ApplicationDataViewModel.RPM = 0;
                ApplicationDataViewModel.Speed = 0;
                ApplicationDataViewModel.Map = 0;
                ApplicationDataViewModel.ThrottleTPS = 0;
                ApplicationDataViewModel.Lambda = 0;
                ApplicationDataViewModel.WaterTemperature = 0;
                ApplicationDataViewModel.AirTemperature = 0;
                ApplicationDataViewModel.POT = 0;
                ApplicationDataViewModel.Battery = 0;
                ApplicationDataViewModel.Altitude = 0;
                ApplicationDataViewModel.FuelPressure = 0;
                ApplicationDataViewModel.DownSwitch = 0;
                ApplicationDataViewModel.UpSwitch = 0;
                ApplicationDataViewModel.PedalTPS = 0;
                ApplicationDataViewModel.ErrorCode = 0;

                this.Dispatcher.Invoke(() =>
                {
                    informationTabPage.IsSelected = true;
                    assignDeviceButton.Visibility = Visibility.Collapsed;
                    dispatchDeviceButton.Visibility = Visibility.Collapsed;
                    printBarcodeButton.Visibility = Visibility.Collapsed;
                    dispatchDeviceButton.Visibility = Visibility.Collapsed;
                    dispatchGroupButton.Visibility = Visibility.Collapsed;
                    uploadFirmwareButton.Visibility = Visibility.Collapsed;
                    activateButton.Visibility = Visibility.Collapsed;
                    talvaTraTestButton.Visibility = Visibility.Collapsed;
                    acceptButton.Visibility = Visibility.Collapsed;
                    loadStartupMapButton.Visibility = Visibility.Collapsed;
                    fileOpenButton.Visibility = Visibility.Collapsed;
                    fileMenu.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns one BitmapImage per URI, creating it on first request. The lock guards the
        /// shared dictionary against concurrent callers. Freeze makes each image immutable, so the
        /// same instance can be used by controls on any thread.
        /// </summary>
        private BitmapImage GetCachedImage(string uri)
        {
            lock (cachedImages)
            {
                if (!cachedImages.TryGetValue(uri, out var image))
                {
                    image = new BitmapImage(new Uri(uri));
                    image.Freeze();
                    cachedImages[uri] = image;
                }
                return image;
            }
        }

        private void SetConnectionGif(string uri)
        {
            // Skips the call when the requested GIF is already shown, so repeating the same mode
            // does not reassign the animated source.
            if (currentConnectionGif == uri)
                return;

            currentConnectionGif = uri;
            // The animated source goes through the ImageBehavior attached properties, not
            // Image.Source.
            ImageBehavior.SetAnimatedSource(connectionPictureBox, GetCachedImage(uri));
            ImageBehavior.SetRepeatBehavior(connectionPictureBox, new RepeatBehavior(0));
            ImageBehavior.SetRepeatBehavior(connectionPictureBox, RepeatBehavior.Forever);
        }

        /// <summary>
        /// Updates the large animated image and the two small connection icons for one of three
        /// modes: connected, pending or disconnected. The mode is matched after ToLower, so
        /// "Connected" works too. Any other value does nothing, and a null mode throws inside the
        /// try and is only logged.
        /// </summary>
        public void SetConnectionImage(string mode)
        {
            try
            {
                switch (mode.ToLower())
                {
                    case "connected":
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            SetConnectionGif("pack://application:,,,/DeviceManager.WPF;component/Resources/ConnectedGif.gif");
                        });
                        connectDeviceButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectDeviceButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Connected32x32.png");
                        });
                        connectionStatusButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectionStatusButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Connected16x16.png");
                        });
                        break;
                    // In the pending mode, the icons depend on state. A map opened offline gives
                    // disconnected icons and the "No device connected." label. Otherwise, a live
                    // connection keeps the connected icons, and no live connection shows
                    // disconnected icons without changing the label.
                    case "pending":
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            SetConnectionGif("pack://application:,,,/DeviceManager.WPF;component/Resources/PendingGif.gif");
                        });
                        if (!isMapOpenedOffline)
                        {
                            if (DeviceConnectionLive)
                            {
                                connectDeviceButtonImage.Dispatcher.Invoke(() =>
                                {
                                    connectDeviceButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Connected32x32.png");
                                });
                                connectionStatusButtonImage.Dispatcher.Invoke(() =>
                                {
                                    connectionStatusButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Connected16x16.png");
                                });
                            }
                            else
                            {
                                connectDeviceButtonImage.Dispatcher.Invoke(() =>
                                {
                                    connectDeviceButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png");
                                });
                                connectionStatusButtonImage.Dispatcher.Invoke(() =>
                                {
                                    connectionStatusButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png");
                                });
                            }
                        }
                        else
                        {
                            connectDeviceButtonImage.Dispatcher.Invoke(() =>
                            {
                                connectDeviceButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png");
                            });
                            connectionStatusButtonImage.Dispatcher.Invoke(() =>
                            {
                                connectionStatusLabel.Content = "No device connected.";
                                connectionStatusButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png");
                            });
                        }
                        break;
                    // The disconnected mode also resets connectionStatusLabel, as the offline-map
                    // pending case does.
                    case "disconnected":
                        connectionPictureBox.Dispatcher.Invoke(() =>
                        {
                            SetConnectionGif("pack://application:,,,/DeviceManager.WPF;component/Resources/DisconnectedGif.gif");
                        });
                        connectDeviceButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectDeviceButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected32x32.png");
                        });
                        connectionStatusButtonImage.Dispatcher.Invoke(() =>
                        {
                            connectionStatusLabel.Content = "No device connected.";
                            connectionStatusButtonImage.Source = GetCachedImage("pack://application:,,,/DeviceManager.WPF;component/Resources/Disconnected16x16.png");
                        });
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the UI thread. The status text is queued at ApplicationIdle priority, so it
        /// appears only once the dispatcher is idle, after ReconnectDevice has returned.
        /// </summary>
        private void connectDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                statusLabel.Dispatcher.BeginInvoke(new Action(() =>
                {
                    statusLabel.Content = "No device connected";
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // The button stays disabled while ReconnectDevice runs synchronously. It is
                // re-enabled after the try, so an exception does not leave it disabled.
                connectDeviceButton.IsEnabled = false;
                // The LockCOMPort setting is saved as "false" before reconnecting.
                ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                ReconnectDevice();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            connectDeviceButton.IsEnabled = true;
        }
    }
}
