/*
 * Takes a connected device through clone, accept, activate and assign steps from the main window.
 * Clone, accept and activate each show the loading panel, then run their work on a
 * BackgroundWorker whose completion goes to the shared WorkerCompleted handler. The work either
 * writes commands over the serial link through connectionFactory or posts JSON to the portal, and
 * any result handling that touches controls is sent back to the UI thread with Dispatcher.Invoke.
 * PauseDeviceConnectionThread is raised around the serial writes and lowered when they fail or
 * when the accept task ends. Accept and activate refresh the portal record through
 * GetConnectedDeviceDetails and then call SetScreenAccess, while assign checks that record before
 * it starts classification.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.Diagnostics;
using Screen = System.Windows.Forms.Screen;
using Newtonsoft.Json;
using System.Dynamic;
using TuningLibrary.BL.Entities.Command;
using System.Diagnostics.Eventing.Reader;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Enum.Device;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Clone Device

        /// <summary>
        /// Only errors raised while setting up the worker are caught here. Errors in the clone
        /// itself are handled inside CloneDeviceOperation. On the success path this method leaves
        /// the pause flag raised.
        /// </summary>
        public void CloneDevice()
        {
            try
            {
                // The flag is raised and then 250 ms pass on the calling thread before the UI
                // changes and the worker starts. This way no clone write can begin until the flag
                // has been set for that long.
                PauseDeviceConnectionThread = true;
                Thread.Sleep(250);

                // Dispatcher.Invoke lets this method be called from a non-UI thread. When the
                // caller is already on the UI thread, the action runs inline.
                Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Cloning...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                // The clone writes run on a thread-pool thread so the window stays responsive. The
                // completion handler is attached before RunWorkerAsync, so it cannot miss the end
                // of the work.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    CloneDeviceOperation();
                };
                
                bw.RunWorkerCompleted += WorkerCompleted;
                
                bw.RunWorkerAsync();
            }
            catch(Exception ex)
            {
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Sends three ThreePart CloneWrite commands in a fixed order (code, size, hardware
        /// version), each carrying one byte from cloneValues, then calls FlashWrite. If any write
        /// throws, the rest are skipped, the pause flag is lowered and the panel is hidden. On
        /// success neither of these is done here.
        /// </summary>
        public void CloneDeviceOperation()
        {
            try
            {
                byte[] cloneValues;
                byte[] commandArray;
                Command cloneCommand;

                // Byte positions match the write order: index 0 goes with CloneWriteCode, 1 with
                // CloneWriteSize and 2 with CloneWriteHWVersion.
                cloneValues = new byte[3];
                cloneValues[0] = 48;
                cloneValues[1] = 71;
                cloneValues[2] = 59;

                // Each command is laid out as [command type, operation type, value]. For example,
                // the first one is [CloneWrite, CloneWriteCode, 48]. A fresh array is allocated
                // for each command rather than reusing one.
                commandArray = new byte[3];
                commandArray[0] = (byte)DeviceCommandType.CloneWrite;
                commandArray[1] = (byte)DeviceOperationType.CloneWriteCode;
                commandArray[2] = cloneValues[0];
                cloneCommand = new Command(CommandType.ThreePart, commandArray);
                connectionFactory.WriteToSerial(cloneCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                commandArray = new byte[3];
                commandArray[0] = (byte)DeviceCommandType.CloneWrite;
                commandArray[1] = (byte)DeviceOperationType.CloneWriteSize;
                commandArray[2] = cloneValues[1];
                cloneCommand = new Command(CommandType.ThreePart, commandArray);
                connectionFactory.WriteToSerial(cloneCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                commandArray = new byte[3];
                commandArray[0] = (byte)DeviceCommandType.CloneWrite;
                commandArray[1] = (byte)DeviceOperationType.CloneWriteHWVersion;
                commandArray[2] = cloneValues[2];
                cloneCommand = new Command(CommandType.ThreePart, commandArray);
                connectionFactory.WriteToSerial(cloneCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // FlashWrite is reached only after all three parameter writes have returned
                // without an exception.
                FlashWrite(CommandType.CloneWrite);
            }
            catch (Exception ex)
            {
                // Lowering the flag and hiding the panel on failure lets the connection logic and
                // the window carry on after a failed clone.
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError(ex.ToString());
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                }));
            }
        }
        #endregion

        #region Menu Items
        #region Data Stream
        /// <summary>
        /// Resets the device panel. Every action button is hidden except setBatchNoButton, which is
        /// made visible. The info text boxes are blanked, the flag labels are hidden and all
        /// fifteen data stream panels are shown. Controls are touched directly with no Dispatcher,
        /// so callers must be on the UI thread.
        /// </summary>
        public void ClearControlsToDefaults()
        {
            try
            {
                #region Device Info Panel
                dispatchDeviceButton.Visibility = Visibility.Collapsed;
                dispatchGroupButton.Visibility = Visibility.Collapsed;
                printBarcodeButton.Visibility = Visibility.Collapsed;
                assignDeviceButton.Visibility = Visibility.Collapsed;
                setBatchNoButton.Visibility = Visibility.Visible;
                uploadFirmwareButton.Visibility = Visibility.Collapsed;
                activateButton.Visibility = Visibility.Collapsed;
                talvaTraTestButton.Visibility = Visibility.Collapsed;
                acceptButton.Visibility = Visibility.Collapsed;

                deviceStatusTextBox.Text = "";
                batchNoTextBox.Text = "";
                deviceSerialNumberTextBox.Text = "";
                boardSerialNumberTextBox.Text = "";
                hardwareReleaseTextBox.Text = "";
                creditsTextBox.Text = "";
                productReleaseTextBox.Text = "";
                programNumberTextBox.Text = "";
                productNumberTextBox.Text = "";
                softwareVersionTextBox.Text = "";
                engineTextbox.Text = "";
                programRestrictionTextBox.Text = "";
                brandCodeTextBox.Text = "";
                activationDateTextBox.Text = "";
                #endregion

                #region Device Info Line 3

                // These labels start hidden and appear only when the device data shown elsewhere
                // turns them on.
                codeSpaceErasedLabel.Visibility = Visibility.Collapsed;
                bootloaderLabel.Visibility = Visibility.Collapsed;
                androidEnabledLabel.Visibility = Visibility.Collapsed;
                racePackLabel.Visibility = Visibility.Collapsed;
                mustHaveInternetLabel.Visibility = Visibility.Collapsed;
                #endregion

                #region Device Data Streams

                // Stream panels are reset to visible, the opposite of the info buttons, so every
                // reading starts shown.
                rpmDigitalPanel.Visibility = Visibility.Visible;
                speedDigitalPanel.Visibility = Visibility.Visible;
                mapDigitalPanel.Visibility = Visibility.Visible;
                throttleTPSDigitalPanel.Visibility = Visibility.Visible;
                lambdaDigitalPanel.Visibility = Visibility.Visible;
                waterTemperatureDigitalPanel.Visibility = Visibility.Visible;
                airTemperatureDigitalPanel.Visibility = Visibility.Visible;
                potDigitalPanel.Visibility = Visibility.Visible;
                batteryDigitalPanel.Visibility = Visibility.Visible;
                altitudeDigitalPanel.Visibility = Visibility.Visible;
                fuelPressureDigitalPanel.Visibility = Visibility.Visible;
                downSwitchDigitalPanel.Visibility = Visibility.Visible;
                upSwitchDigitalPanel.Visibility = Visibility.Visible;
                pedalTPSDigitalPanel.Visibility = Visibility.Visible;
                errorCodeDigitalPanel.Visibility = Visibility.Visible;
                #endregion

                #region File

                fileOpenButton.Visibility = Visibility.Collapsed;
                #endregion

                // The file menu is hidden along with its open button.
                fileMenu.Visibility = Visibility.Collapsed;

            }
            catch (Exception ex)
            {
                // One try covers every assignment, so an exception leaves the controls after the
                // failing one in their previous state. It is only logged.
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion
        #endregion

        #region Accept Device

        /// <summary>
        /// Opens the accept dialog modally and hands it AcceptDeviceMethod, a delegate that takes a
        /// board serial number, along with the customer code. ShowDialog blocks this handler until
        /// the dialog closes.
        /// </summary>
        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.WPF.Controls.AcceptDevice.AcceptDevice AcceptDevice = new DeviceManager.WPF.Controls.AcceptDevice.AcceptDevice(AcceptDeviceMethod, ApplicationBranding.CustomerCode);
            AcceptDevice.Owner = this;
            AcceptDevice.ShowDialog();
        }

        /// <summary>
        /// Shows the loading panel with accept text and starts AcceptDeviceTask on a worker thread
        /// with the given board serial. Only setup errors are caught here.
        /// </summary>
        private void AcceptDeviceMethod(String boardSerialNo)
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Accepting device...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker bw = new BackgroundWorker();

                // define the event handlers
                bw.WorkerReportsProgress = true;
                bw.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    AcceptDeviceTask(boardSerialNo);
                };
                bw.RunWorkerCompleted += WorkerCompleted;

                // start the async operation
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Posts the accept request to the portal, then on the UI thread either reports the
        /// portal's reason for refusing or finishes the acceptance on the device. Finishing means
        /// refreshing the portal details, writing the classification bytes, checking the reply
        /// byte, re-reading product info and updating screen access. The pause flag is lowered once
        /// at the very end, whichever path was taken.
        /// </summary>
        public void AcceptDeviceTask(String boardSerialNo)
        {
            try
            {
                // Json.NET writes an ExpandoObject as a plain JSON object whose keys are the
                // property names exactly as set here, for example
                // {"deviceID":…,"memberID":…,"boardSerialNo":…}.
                dynamic acceptDeviceData = new ExpandoObject();

                acceptDeviceData.deviceID = ConnectedDeviceDetails.DeviceID;
                acceptDeviceData.memberID = SessionMember.MemberID;
                acceptDeviceData.boardSerialNo = boardSerialNo;
                acceptDeviceData.customerCode = ApplicationBranding.CustomerCode;
                // For example, with TunerName "T", ReleaseVersion "2.1", ChangeSetNo 345 and
                // DevelopmentNo "b", this gives "T Device Manager V2.1.345b".
                acceptDeviceData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                string acceptDeviceJSON = JsonConvert.SerializeObject(acceptDeviceData);

                ResponseDTO resultData;
                // The as cast yields null for a non-HTTP URL. The next line would then throw, and
                // that exception lands in the catch below.
                HttpWebRequest request = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/acceptDevice") as HttpWebRequest;
                request.ContentType = "application/json";
                request.Headers.Add("apikey", appAPIKey);
                request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                request.Method = "POST";
                // The using block flushes and closes the request body before GetResponse is
                // called.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(acceptDeviceJSON);
                }
                // HttpWebRequest.GetResponse throws WebException for error status codes, so those
                // responses go to the catch and show the generic error rather than
                // resultData.Message.
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    resultData = JsonConvert.DeserializeObject<ResponseDTO>(streamReader.ReadToEnd());

                    // Dispatcher.Invoke is synchronous, so the worker thread waits here until the
                    // whole lambda finishes, including every message box.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {
                            // On success the portal's Message is passed in the board serial
                            // position. The activate path passes
                            // ProductInfo.CalculatedBoardSerialNo in that same slot.
                            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, resultData.Message, ProductInfo.CalculatedHardwareReleaseID, false);

                            PauseDeviceConnectionThread = true;
                            // This runs inside Dispatcher.Invoke, so the 400 ms sleep blocks the
                            // UI thread. The pause flag is set before the classification write
                            // and is lowered when the task ends, after its catch.
                            Thread.Sleep(400);

                            loadingPleaseWaitPanelText.Text = "Writing board values to device...";

                            // A null result means the classification bytes could not be built, so
                            // nothing is written to the device.
                            byte[] data = SharedDeviceMethods.BuildClassification(ConnectedDeviceDetails, ProductInfo, true);

                            if (data == null)
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "Process failed. Please try again", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                // This return only leaves the lambda. The worker then continues to
                                // the end of AcceptDeviceTask, where the pause flag is lowered.
                                return;
                            }

                            Command deviceClassificationCommand = new Command(CommandType.DeviceClassification, data);
                            byte[] resultClassification = connectionFactory.WriteToSerial(deviceClassificationCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                            // Only a reply whose first byte is 249 counts as success. A null or
                            // empty reply is treated the same as a wrong byte.
                            if (resultClassification == null || resultClassification.Length == 0 || resultClassification[0] != 249)
                            {
                                MessageBox.Show(System.Windows.Application.Current.MainWindow, "Saving the board values to the device failed. No return code was received. Please try again.", "Failure", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return;
                            }

                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was accepted successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                            // Product info is read back from the device after the write, so
                            // ProductInfo and the screen reflect what the device now holds, not
                            // what was sent.
                            ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                            ProcessProductDetails(ProductInfo); 

                            SetScreenAccess();
                        }
                        else
                        {
                            // The portal's own reason is appended so the user sees why acceptance
                            // was refused.
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not marked as accepted. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                // Network, HTTP-status and JSON errors end up here. The message box is marshalled
                // to the UI thread because this catch runs on the worker thread.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured accepting the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                TuningFactory.LogError(ex.ToString());
            }
            // This sits after the try/catch, so it runs whether the task succeeded, failed in the
            // catch, or returned early inside the dispatched lambda.
            PauseDeviceConnectionThread = false;
        }
        #endregion

        #region Activate Device

        /// <summary>
        /// Runs on the UI thread, so the Dispatcher.Invoke below executes inline. Unlike clone and
        /// accept, activation writes nothing to the device, and the pause flag is never raised on
        /// this path.
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Activating device...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));

                BackgroundWorker bw = new BackgroundWorker();

                // define the event handlers
                bw.WorkerReportsProgress = true;
                bw.DoWork += (object obj, DoWorkEventArgs evt) =>
                {
                    PerformActivateDeviceTask();
                };
                bw.RunWorkerCompleted += WorkerCompleted;

                // start the async operation
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Posts the activate request and, on the UI thread, shows the outcome. On success it then
        /// refreshes the portal details using the board serial from ProductInfo and updates screen
        /// access.
        /// </summary>
        public void PerformActivateDeviceTask()
        {
            try
            {
                dynamic activateDeviceData = new ExpandoObject();

                // Json.NET keeps the case of each key, so this body sends deviceID alongside
                // capitalised MemberID and SoftwareDetails, unlike the all-lowercase keys of the
                // accept request.
                activateDeviceData.deviceID = ConnectedDeviceDetails.DeviceID;
                activateDeviceData.MemberID = SessionMember.MemberID;
                activateDeviceData.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo;

                string activateDeviceJSON = JsonConvert.SerializeObject(activateDeviceData);

                ResponseDTO resultData;
                HttpWebRequest request = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/activateDevice") as HttpWebRequest;
                request.ContentType = "application/json";
                request.Headers.Add("apikey", appAPIKey);
                request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                request.Method = "POST";
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(activateDeviceJSON);
                }
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    resultData = JsonConvert.DeserializeObject<ResponseDTO>(streamReader.ReadToEnd());

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (resultData.Success)
                        {
                            // MessageBox.Show blocks until dismissed, so the details refresh and
                            // screen update happen only after the user closes the success message.
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was activated successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);
                            SetScreenAccess();
                        }
                        else
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not activated. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                // The catch runs on the worker thread, so the error box is sent to the UI thread.
                // Nothing is reset here, since this path never raised the pause flag.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "An error occured activating the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        #region Assign Device

        /// <summary>
        /// Runs on the UI thread. It refreshes the portal record first, then decides whether
        /// classification may start. The blacklisted status (8) is checked before
        /// ForceAllowClassification, so forcing never overrides it.
        /// </summary>
        private void assignDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

                // A null record after the refresh means the device was not found on the portal,
                // and classification is not attempted.
                if (ConnectedDeviceDetails != null)
                {
                    if (ConnectedDeviceDetails.DeviceStatusTypeID == 8)
                    {
                        MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is blacklisted. Please contact your service provider with any enquiries.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (ConnectedDeviceDetails.ForceAllowClassification)
                    {
                        StartDeviceClassification();
                    }
                    else
                    {
                        if (ConnectedDeviceDetails.Classified)
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is already classified and can not be re-classified. Device will not be classified! Please contact your service provider with any enquiries.", "Device already classified", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        //Needs to be tested before being allowed to be classified
                        else if (!ConnectedDeviceDetails.ManufacturerTestCompleted && !ConnectedDeviceDetails.TalvaTraTestCompleted && !ConnectedDeviceDetails.DealerTestCompleted)
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is not yet tested. Please contact your provider.", "Test One", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        //The device must be active on the portal before it can be assigned
                        else if (ConnectedDeviceDetails.DeviceStatusTypeID != 7)
                        {
                            MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device status is not active on the portal. Device will not be classified! Please contact your service provider with any enquiries.", "Device already classified", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            StartDeviceClassification();
                        }
                    }
                }
                else
                {
                    MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device was not detected on the portal. Please ensure that you have a internet connection.", "Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Errors from the refresh or from StartDeviceClassification are only logged. The
                // user sees no message.
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion
    }
}
