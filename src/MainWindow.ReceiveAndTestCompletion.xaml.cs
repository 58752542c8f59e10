/*
 * Writes a graphs-only setup table to the connected device over serial, and tells the web portal
 * that a device was received or passed a TalvaTra or dealer test. Each portal action follows the
 * same path: a button click opens a Confirmation dialog, the dialog's action shows the wait panel
 * and starts a BackgroundWorker, and the worker runs a *Task method. That method posts JSON, reads
 * a ResponseDTO and hands the result to the UI thread through Dispatcher.Invoke before the shared
 * WorkerCompleted handler runs. The methods share the wait panel, ProductInfo,
 * ConnectedDeviceDetails and the portal keys, and the serial save also shares
 * PauseDeviceConnectionThread with the connection loop.
 */
using DeviceManager.WPF.Controls;
using DeviceManager.WPF.Controls.Confirmation;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Entities;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs as one blocking sequence and touches UI elements only through Dispatcher.Invoke,
        /// except in the catch. The device reports success by echoing the first byte of the
        /// command, and only then is the pending command list cleared. If connectionFactory is
        /// null, the only effect is the first status text.
        /// </summary>
        public void DeviceOnlyGraphsSaveOperation()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Creating backup file...";
                });

                if(connectionFactory != null)
                {
                    // The flag is raised, and 200 ms pass before the write. It is lowered again on
                    // the success path, on the failure path and in the catch, so an exception
                    // after this point still releases it.
                    PauseDeviceConnectionThread = true;

                    Thread.Sleep(200);

                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Saving to device...";
                    });

                    // The table is rebuilt from the stored SetupTableData bytes, so fields read
                    // from the device are carried over unchanged except for the edits below.
                    var setupTable = DeviceMethods.ReadSetupTableFromByte(SetupTableData);

                    // All three password fields are zeroed, so the written table carries zeros in
                    // those positions whatever the source held.
                    setupTable.Password1 = 0;
                    setupTable.Password2 = 0;
                    setupTable.Password3 = 0;

                    // After serializing, byte 0 is overwritten with GraphsOnlyCommandByte. This
                    // turns the general setup table into a graphs-only write, and that same byte
                    // is what the device must echo back.
                    var setupData = DeviceMethods.CreateSetupTableByteArray(setupTable, false);
                    setupData[0] = DeviceMethods.GraphsOnlyCommandByte;

                    var saveCommand = new Command(CommandType.FlashWrite, setupData);
                    // The call blocks until the device answers or the factory gives up. The
                    // Bluetooth device flag and delay from the view model pick how the serial link
                    // is driven.
                    var deviceResponse = connectionFactory.WriteToSerial(saveCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                    // Success needs a non-null, non-empty reply whose first byte equals
                    // CommandData[0]. A null reply, an empty array or any other leading byte all
                    // take the warning branch.
                    if(deviceResponse != null && deviceResponse.Length > 0 && deviceResponse[0] == saveCommand.CommandData[0])
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            statusLabel.Content = "Save was successful.";
                            SetConnectionImage("connected");
                        });

                        // Queued commands are dropped only after a confirmed write. After a failed
                        // save they stay in place, so a retry can still use them.
                        commands.Clear();
                    }
                    else
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            statusLabel.Content = "Save was not successful.";
                            SetConnectionImage("pending");
                        });
                    }

                    // These two status updates run one after the other with no work between them,
                    // so the "Updating display..." text is replaced almost at once.
                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Updating display...";
                    });

                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Completing...";
                    });

                    PauseDeviceConnectionThread = false;
                }
            }
            catch (Exception e)
            {
                // The panel is hidden here, but only on the exception path. On the normal path the
                // panel's visibility is left as it was.
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError(e.ToString());
                loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the wait panel first, then moves the HTTP call off the UI thread. This catch only
        /// covers building and starting the worker. Failures during the call are handled inside
        /// PerformReceiveDeviceTask.
        /// </summary>
        private void PerformReceiveDevice()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Receiving device...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                BackgroundWorker receiveDeviceWorker = new BackgroundWorker { WorkerReportsProgress = true };

                receiveDeviceWorker.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    // PerformReceiveDeviceTask catches its own exceptions, so the worker's
                    // completed event normally sees no error from it.
                    PerformReceiveDeviceTask();
                };

                receiveDeviceWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerCompleted);

                receiveDeviceWorker.RunWorkerAsync();
            }
            catch (Exception e)
            {
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread, so every message box and screen update is sent to the UI
        /// thread through Dispatcher.Invoke.
        /// </summary>
        public void PerformReceiveDeviceTask()
        {
            try
            {
                dynamic receiveDeviceDetailsData = new ExpandoObject();
                receiveDeviceDetailsData.deviceID = ConnectedDeviceDetails.DeviceID;
                receiveDeviceDetailsData.memberID = SessionMember.MemberID;
                // The version text is built by plain string concatenation. For example, TunerName
                // "Acme", ReleaseVersion 2, ChangeSetNo 15 and DevelopmentNo "b" give "Acme Device
                // Manager V2.15b".
                receiveDeviceDetailsData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo + DevelopmentNo;
                var json = JsonConvert.SerializeObject(receiveDeviceDetailsData);

                var receiveDeviceResponseRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/receiveDevice") as HttpWebRequest;

                receiveDeviceResponseRequest.ContentType = "application/json";
                // The API key travels in a custom "apikey" header. appAuthKey is sent after the
                // "Basic " prefix exactly as stored, with no encoding done here.
                receiveDeviceResponseRequest.Headers.Add("apikey", appAPIKey);
                receiveDeviceResponseRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                receiveDeviceResponseRequest.Method = "POST";

                // The request stream must be written and closed before GetResponse is called. The
                // using block closes it.
                using (var streamWriter = new StreamWriter(receiveDeviceResponseRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                ResponseDTO resultData;

                // HttpWebResponse.GetResponse throws WebException for non-success HTTP statuses.
                // Those, plus connection and JSON errors, all reach the catch and its generic
                // message instead of the Reason text.
                using (HttpWebResponse response = (HttpWebResponse)receiveDeviceResponseRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        resultData = JsonConvert.DeserializeObject<ResponseDTO>(reader.ReadToEnd());

                        Dispatcher.Invoke(() =>
                        {
                            // This closure reads resultData after the deserialize call. An empty
                            // body deserializes to null, so reading Success throws, and
                            // Dispatcher.Invoke rethrows that into the catch below.
                            if (resultData.Success)
                            {
                                // Unlike the two test-completion calls, the receive call passes
                                // the portal's Message as the second argument, where those calls
                                // pass CalculatedBoardSerialNo. The device details are then
                                // reloaded with that value before screen access is recalculated.
                                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, resultData.Message, ProductInfo.CalculatedHardwareReleaseID, false);

                                SetScreenAccess();
                            }
                            else
                            {
                                // A portal-side refusal shows the server's Message as the reason.
                                // Transport failures instead show the fixed text in the catch.
                                MessageBox.Show(Application.Current.MainWindow, "The device was not marked as received. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured receiving the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                
                });
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// The confirmation dialog is modal and owned by this window. PerformCompleteTalvaTra is
        /// handed to it as the action.
        /// </summary>
        private void talvaTraTestButton_Click(object sender, RoutedEventArgs e)
        {
            var title = "Confrimation";
            var message = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";

            var confirmationDialog = new Confirmation(title, message, PerformCompleteTalvaTra) { Owner = this };

            confirmationDialog.ShowDialog();
        }

        /// <summary>
        /// Runs as the Confirmation dialog's action and follows the same worker pattern as
        /// PerformReceiveDevice, with its own status text.
        /// </summary>
        private void PerformCompleteTalvaTra()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Completing TalvaTra test...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                BackgroundWorker completeTalvaTraWorker = new BackgroundWorker { WorkerReportsProgress = true };

                completeTalvaTraWorker.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    // The task catches its own exceptions and reports them to the user itself.
                    PerformCompleteTalvaTraTask();
                };

                completeTalvaTraWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerCompleted);

                completeTalvaTraWorker.RunWorkerAsync();

            }
            catch (Exception e)
            {
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Sends the same payload as the receive call to the completeTalvaTraTest endpoint. HTTP and
        /// parse failures go to the catch with a generic message.
        /// </summary>
        public void PerformCompleteTalvaTraTask()
        {
            try
            {
                dynamic completeTalvaTraData = new ExpandoObject();
                completeTalvaTraData.deviceID = ConnectedDeviceDetails.DeviceID;
                completeTalvaTraData.memberID = SessionMember.MemberID;
                completeTalvaTraData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo + DevelopmentNo;
                var json = JsonConvert.SerializeObject(completeTalvaTraData);

                var completeTalvaTraRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/completeTalvaTraTest") as HttpWebRequest;

                completeTalvaTraRequest.ContentType = "application/json";
                completeTalvaTraRequest.Headers.Add("apikey", appAPIKey);
                completeTalvaTraRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                completeTalvaTraRequest.Method = "POST";

                using (var streamWriter = new StreamWriter(completeTalvaTraRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                ResponseDTO resultData;

                // Non-success HTTP status codes throw here and end up in the catch, not in the
                // Success check below.
                using (HttpWebResponse response = (HttpWebResponse)completeTalvaTraRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        resultData = JsonConvert.DeserializeObject<ResponseDTO>(reader.ReadToEnd());

                        Dispatcher.Invoke(() =>
                        {
                            if (resultData.Success)
                            {
                                // Device details are reloaded from ProductInfo alone, including
                                // the board serial, before the success message is shown. The order
                                // matters: the refreshed details are loaded before the success box
                                // appears and before SetScreenAccess recalculates which screens
                                // are available.
                                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

                                MessageBox.Show(Application.Current.MainWindow, "Device marked as tested at Talvatra successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                SetScreenAccess();
                            }
                            else
                            {
                                // A refusal leaves the device details and screen access untouched.
                                // Only the portal's reason is shown.
                                MessageBox.Show(Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                });
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Same confirmation text as the TalvaTra test. Only the action differs.
        /// </summary>
        private void dealerTestButton_Click(object sender, RoutedEventArgs e)
        {
            var title = "Confrimation";
            var message = "You are about to mark the device as tested. By doing this you confirm that the device is tested and that all functionality is working. Are you sure you want to continue?";

            var confirmationDialog = new Confirmation(title, message, PerformCompleteDealer) { Owner = this };

            confirmationDialog.ShowDialog();
        }

        /// <summary>
        /// Same structure as PerformCompleteTalvaTra. Only the status text and the task it runs
        /// differ.
        /// </summary>
        private void PerformCompleteDealer()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Completing Dealer test...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                BackgroundWorker completeDealerWorker = new BackgroundWorker { WorkerReportsProgress = true };

                completeDealerWorker.DoWork += (object obj, DoWorkEventArgs e) =>
                {
                    // Runs on the worker thread. Any UI work inside the task goes through
                    // Dispatcher.Invoke.
                    PerformCompleteDealerTask();
                };

                completeDealerWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.WorkerCompleted);

                completeDealerWorker.RunWorkerAsync();

            }
            catch (Exception e)
            {
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Same payload and flow as PerformCompleteTalvaTraTask, posted to completeDealerTest.
        /// </summary>
        public void PerformCompleteDealerTask()
        {
            try
            {
                dynamic completeDealerData = new ExpandoObject();
                completeDealerData.deviceID = ConnectedDeviceDetails.DeviceID;
                completeDealerData.memberID = SessionMember.MemberID;
                completeDealerData.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo + DevelopmentNo;
                var json = JsonConvert.SerializeObject(completeDealerData);

                var completeDealerRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/completeDealerTest") as HttpWebRequest;

                completeDealerRequest.ContentType = "application/json";
                completeDealerRequest.Headers.Add("apikey", appAPIKey);
                completeDealerRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                completeDealerRequest.Method = "POST";

                using (var streamWriter = new StreamWriter(completeDealerRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                ResponseDTO resultData;

                using (HttpWebResponse response = (HttpWebResponse)completeDealerRequest.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        resultData = JsonConvert.DeserializeObject<ResponseDTO>(reader.ReadToEnd());

                        // Success and failure messages are shown inside the same UI-thread call
                        // that refreshes the details. So SetScreenAccess runs only after the user
                        // closes the success box.
                        Dispatcher.Invoke(() =>
                        {
                            if (resultData.Success)
                            {
                                GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

                                MessageBox.Show(Application.Current.MainWindow, "Device marked as tested by dealer successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                SetScreenAccess();
                            }
                            else
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device test was not marked as completed. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from building the request, the HTTP exchange or the UI callback
                // ends here with one generic message, and the details go to the error log.
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured completing test for the device.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                });
                TuningFactory.LogError(e.ToString());
            }
        }

        /// <summary>
        /// The button is disabled for the whole of OpenUnitFile and re-enabled after the try/catch.
        /// Because every exception is caught, it is turned back on whether the open succeeds or
        /// throws.
        /// </summary>
        private void fileOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                fileOpenButton.IsEnabled = false;

                OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }

            fileOpenButton.IsEnabled = true;
        }

        /// <summary>
        /// The menu path calls the same OpenUnitFile but does not disable the toolbar button. A
        /// failure is only logged.
        /// </summary>
        private void menuFileOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenUnitFile();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
