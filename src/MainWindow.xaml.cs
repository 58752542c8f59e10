/*
 * Lets the operator print a barcode for the connected device and flash new firmware onto it
 * through the external efm8load.exe tool. Barcode printing builds an image from the device code
 * and serial number, stores it in barcodeImg and prints it through a print dialog. Firmware comes
 * in two ways: a portal URL downloaded by WebClient, or a local file copied by
 * manualStartDeviceFirmwareUpload. Both land in tmpFile.firm and then go through
 * DoDeviceBootloadOperation on a BackgroundWorker thread. That method pauses the polling flag,
 * asks the device to enter boot mode 248, closes the port, runs efm8load, checks its output for a
 * success marker and then restarts the connection thread. Output text is appended to messageStr
 * and processSuccess is set through Dispatcher.Invoke, so those writes happen one at a time on the
 * UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.SharedControls.Connection;
using TuningLibrary.BL.SharedControls.FirmwareSelection;
using TuningLibrary.BL.SharedControls.Settings;
using TuningLibrary.BL.SharedControls.UploadDownload;
using DeviceManager.WPF.Controls.DispatchControl;
using DeviceManager.WPF.Entities.ManufacturerDispatchGroup;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// --- Global Variables ---
        /// </summary>
        #region Global Variables

        /* variables */
        private readonly bool IsBeta = false;
        private Device ConnectedDeviceDetails = null; // source of truth - connected device    
        private UploadDownload ConfirmUpDownDialog = null; // popup to confirm upload or download

        /* ViewModels */
        private ApplicationViewModel ApplicationDataViewModel = null; // view model for the application        
        private Member SessionMember = null; // source of truth - member details for session
        private ManufacturerDispatchGroupDeviceManagerDTO SessionManGroupData = null; // source of truth - dispatch group details for session

        /// <summary>
        /// Settings Form variables
        /// </summary>
        #region SettingsForm
        Settings SettingsForm = null;
        #endregion

        /// <summary>
        /// Login Form variables
        /// </summary>
        #region Login Form

        DeviceManager.WPF.Controls.Login.Login loginWindow = null;
        #endregion

        /// <summary>
        /// Basic tuning variables
        /// </summary>
        #region Basic tuning variables..
        public Product ProductInfo = null;

        /// <summary>
        /// Set to true before any direct serial command or firmware step and cleared afterwards or
        /// on failure. The flag is shared with the connection thread, so every path that sets it
        /// must clear it again.
        /// </summary>
        private bool PauseDeviceConnectionThread = false;
        public ConnectionFactory connectionFactory = null;
        /// <summary>
        /// Set to true before the port is handed to efm8load and when the connection thread is
        /// being replaced; StartConnectionAgain sets it before starting a new ConnectionThread.
        /// </summary>
        private bool BreakOutOfConnectionLoop = false;
        private bool ClosingApplication = false;

        /// <summary>
        /// Read by uploadFirmwareButton_Click as the first gate; when false, no firmware window is
        /// opened.
        /// </summary>
        public bool DeviceConnectionLive = false;
        private int PollCounter = 0;
        private bool LoadCompleted = false;
        /// <summary>
        /// Replaced, not reused, each time StartConnectionAgain runs; the old thread is only
        /// signalled through the flags above.
        /// </summary>
        private Thread ConnectionThread;
        private Thread UpdateThread;

        private byte[] SetupTableData;
        private bool isMapOpenedOffline = false;
        #endregion

        private Connection ConnectionForm = null;

        private DispatchControl dispatchWindow = null;
        // map datalogging variables
        private bool activatorMapLoaded = false;

        private string LastOpenedFirmware = string.Empty;
        private Thread InternetThread = null;
        /// <summary>
        /// Non-null while a FirmwareSelection window is open. The upload button creates a window
        /// only when this is null, and both selection callbacks reset it so the next click can open
        /// a fresh one.
        /// </summary>
        private FirmwareSelection firmContol = null;

        // Constants for portal internect checks
        private const int PortalCheckOnlineSeconds = 60;
        /// <summary>
        /// The two intervals differ: the portal is rechecked after 60 seconds while online and
        /// after 10 seconds while offline.
        /// </summary>
        private const int PortalCheckOfflineSeconds = 10;
        #endregion

        /// <summary>
        /// Set by PrintBarcode before Print is called and read by printDocument_PrintPage, so the
        /// image must exist before the print job starts.
        /// </summary>
        private System.Drawing.Image barcodeImg;
        private PrintDocument printDocument;
        /// <summary>
        /// Holds the efm8load process started by runProc. DoDeviceBootloadOperation closes and
        /// disposes it on the UI thread once the flashing task ends.
        /// </summary>
        private Process process;
        /// <summary>
        /// Reset to false before each flash. It becomes true only when the collected tool output
        /// contains "[ 0 ]", and it decides whether the success or the error path runs.
        /// </summary>
        private bool processSuccess = false;
        /// <summary>
        /// True only for portal downloads where the selection allowed it; manual loads and each new
        /// button click force it to false. When true, a successful flash also calls
        /// SharedDeviceMethods.BlockFirmwareLoad.
        /// </summary>
        private bool useBlockFirmware = false;
        private string currentConnectionGif = "disconnected";

        #region Dispatch Group

        /// <summary>
        /// Asks for a Yes/No confirmation before printing and refuses when no device record is
        /// loaded. Errors are shown to the user and logged.
        /// </summary>
        private void printBarcodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ConnectedDeviceDetails != null)
                {
                    if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "You are about to print the barcode. Are you sure you want to continue?", "Print confirmation?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                    {
                        // Passes the serial number and the device type code. A null SerialNo
                        // throws inside PrintBarcode and is caught there.
                        PrintBarcode(ConnectedDeviceDetails.SerialNo, ConnectedDeviceDetails.DeviceType.Code);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("No device is connected to the software. Please connect a device and try again.", "No Device Detected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Builds the barcode text, renders the image and prints it after the user confirms the
        /// printer dialog. The whole step is marshalled to the UI thread because the print dialog
        /// needs it, so callers on any thread can use this method.
        /// </summary>
        public void PrintBarcode(string serialNo, string deviceCode)
        {
            try
            {
                // Get barcode text content to create barcode image.
                string serialString = deviceCode + serialNo.Replace(" ", "");
                // The text joins the device code and the serial number with spaces removed. For
                // example, code "AB" and serial "12 345" give "AB12345", which is encoded and also
                // passed to CreateImage as the caption text.
                Dispatcher.Invoke(() =>
                {
                    Encoder encoder = new Encoder();
                    BarcodeImage image = new BarcodeImage();
                    // get encoded barcode string
                    barcodeImg = image.CreateImage(encoder.Encode(serialString), 1, true, serialString);
                    // create print document
                    printDocument = new PrintDocument();
                    // initial printing action
                    printDocument.PrintPage += new PrintPageEventHandler(printDocument_PrintPage);

                    // set up a print dialog
                    System.Windows.Forms.PrintDialog printDialog = new System.Windows.Forms.PrintDialog { Document = printDocument };

                    // show the print dialog
                    var result = printDialog.ShowDialog();

                    // if the user clicks ok, then print the damn thing!
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        // print document
                        printDocument.Print();
                    }
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Initiate the document printing event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void printDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // get the print graphics
            using (System.Drawing.Graphics gfx = e.Graphics)
            using (Font bodyFont = new Font("Arial", 12))
            {
                // Draws the stored image at the page's top-left area, 10 units down. HasMorePages
                // is left false, so the job is a single page.
                gfx.DrawImage(barcodeImg, 0, 10);
            }
        }
        #endregion

        #region Bootloader

        /// <summary>
        /// Runs its checks in order: live connection, block flag, bootloader bit, then an open
        /// serial port. Each failed check shows a message and stops. On success it pauses polling
        /// and opens the non-modal firmware picker, whose callbacks carry on the flow.
        /// </summary>
        private void uploadFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!DeviceConnectionLive)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // A device record flagged BlockFirmwareLoad is refused before any port or
                // bootloader check.
                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.BlockFirmwareLoad)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The device is blocked from loading firmware. Please contact your supplier!", "Blocked", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // we can only load firmware if we have a bootloader. this flag is checked against the connected device
                if (ConnectedDeviceDetails != null && ProductInfo != null && SharedDeviceMethods.GetBit(ProductInfo.DeviceFeatures, 0) == 0)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The bootloader is not present!", "Bootloader", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // check that com port is not null then show firmware loading
                if (connectionFactory == null)
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "There is no COM Port! Please reconnect your device and try again!", "COM Port", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (connectionFactory != null && connectionFactory.SerialPort != null && connectionFactory.SerialPort.IsOpen)
                {
                    // The 250 ms sleep runs on the UI thread, so the window is briefly
                    // unresponsive after polling is paused.
                    PauseDeviceConnectionThread = true;
                    Thread.Sleep(250);

                    // disable the button in the UI
                    uploadFirmwareButton.IsEnabled = false;

                    // ensure we reset back to default firmware load before block firmware
                    useBlockFirmware = false;

                    // check if we already have the screen loaded
                    if (firmContol == null)
                    {
                        // initiate request for firmware selection
                        firmContol = new FirmwareSelection(ApplicationBranding.TunerName, ProductInfo.CalculatedHardwareReleaseID, DownloadFirmwareSelection,
                            ProductInfo.FirmwareTypeLocked, ProductInfo.FirmwareNumberLocked, CloseFirmwareSelection, ProductInfo.FirmwareProgramNo, ProductInfo, ConnectedDeviceDetails, ApplicationBranding.PortalURL, appAPIKey, appAuthKey);
                        firmContol.Owner = this;
                        firmContol.Show();
                    }

                    // re-enable the button in the UI
                    uploadFirmwareButton.IsEnabled = true;
                }
                else
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

            }
            catch (Exception ex)
            {
                // re-enable the button in the UI
                uploadFirmwareButton.IsEnabled = true;

                // Any exception un-pauses polling, so a failed window creation does not leave the
                // connection loop paused.
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Callback for when the picker closes without a download. It resumes polling and clears
        /// firmContol so the next button click can create a new window.
        /// </summary>
        public void CloseFirmwareSelection()
        {
            try
            {
                PauseDeviceConnectionThread = false;
                Thread.Sleep(100);
                firmContol = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Callback from the picker with a firmware URL. It shows the waiting panel, records
        /// whether this load may block further loads, and starts the download. Polling stays paused
        /// until the bootload finishes or fails.
        /// </summary>
        public void DownloadFirmwareSelection(string filePath, bool allowBlockFirmwareLoad = true)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Downloading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                // ensure that we don't have the screen loaded
                firmContol = null;

                // do we allow for the block firmware load? only do this if a new firmware is selected
                useBlockFirmware = allowBlockFirmwareLoad;


                ProcessFirmwareSelection(filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Stores the URL in useFirmwareFileName; runTask later reads that name to choose the baud
        /// rate. It then downloads asynchronously into tmpFile.firm in the base directory, and
        /// StartDeviceFirmwareUpload runs when the download completes.
        /// </summary>
        private void ProcessFirmwareSelection(string filePath)
        {
            // get the firmware from portal url
            useFirmwareFileName = filePath;

            // check if the file already exists, if so delete it
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm"))
            {
                // Any file left over from an earlier load is removed, so the download never merges
                // with old data.
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm");
            }

            // initiate a web client and start the file download
            var client = new WebClient();
            client.DownloadFileCompleted += StartDeviceFirmwareUpload;
            client.DownloadFileAsync(new Uri(filePath), AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");
        }

        /// <summary>
        /// Entry point for a local firmware file. It requires an open serial port, then hands the
        /// copy-and-flash work to a BackgroundWorker so the UI thread stays free for the
        /// Dispatcher.Invoke calls made during flashing.
        /// </summary>
        public void manualStartDeviceFirmwareUpload(string filePath, bool showMessageBox)
        {
            try
            {
                if (connectionFactory != null && connectionFactory.SerialPort != null && connectionFactory.SerialPort.IsOpen)
                {
                    useFirmwareFileName = filePath;

                    Dispatcher.Invoke(() =>
                    {
                        statusLabel.Content = "Uploading firmware...";
                        loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                    });

                    // this is here to process the write firmware command to put the device into bootload mode 248
                    BackgroundWorker bg1 = new BackgroundWorker { WorkerReportsProgress = true };
                    bg1.DoWork += delegate
                    {
                        // do the firmware download
                        ProcessManualFirmwareSelection(filePath, showMessageBox);
                    };

                    bg1.RunWorkerCompleted += this.WorkerCompleted;
                    bg1.RunWorkerAsync();
                }
                else
                {
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Copies the user's file to tmpFile.firm, so the cleanup in DoDeviceBootloadOperation
        /// deletes only the copy and never the original. It clears useBlockFirmware, so manual
        /// loads never call BlockFirmwareLoad.
        /// </summary>
        private void ProcessManualFirmwareSelection(string fileName, bool showMessageBox)
        {
            try
            {
                // check the file path exists
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm"))
                {
                    System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");
                }

                // move the file to the local tmpFile.firm
                File.Copy(fileName, AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");
                useBlockFirmware = false;

                // do the download of the firmware to the device
                DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm", showMessageBox);
            }
            catch (Exception ex)
            {
                // log the error if something went wrong
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Completion handler for the WebClient download. On success it starts the bootload on a
        /// BackgroundWorker with showMessageBox left at its default of true.
        /// </summary>
        public void StartDeviceFirmwareUpload(object sender, AsyncCompletedEventArgs ec)
        {
            try
            {
                // a failed or cancelled download leaves no usable file: stop here and resume polling
                if (ec.Error != null || ec.Cancelled)
                {
                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The firmware file was not downloaded. Please try again!", "Download Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    });
                    PauseDeviceConnectionThread = false;
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Uploading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                // this is here to process the write firmware command to put the device into bootload mode 248
                BackgroundWorker bg1 = new BackgroundWorker { WorkerReportsProgress = true };
                bg1.DoWork += delegate
                {
                    // do the firmware download
                    DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm"); // do bootload here too
                };

                bg1.RunWorkerCompleted += this.WorkerCompleted;
                bg1.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Download the firmware to the device
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="filePath"></param>
        public void DoDeviceBootloadOperation(string comPort, string filePath, bool showMessageBox = true)
        {
            // get file path where we store our efm exe process
            string ExternalExecutablePath = AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe";
            try
            {
                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Retrieving Firmware file data";
                });

                // delete the efm exe if it exists
                if (File.Exists(ExternalExecutablePath))
                {
                    System.IO.File.SetAttributes(ExternalExecutablePath, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(ExternalExecutablePath);
                }

                Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Confirming exe...";
                });

                // If extraction fails, CreateExe only logs the error, and the File.Exists check
                // below turns it into the missing-file message.
                CreateExe();

                // confirm that the exe got created
                if (File.Exists(ExternalExecutablePath))
                {
                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Starting process...";
                    });
                    // Polling is paused while the FlashWrite command uses the port directly, with
                    // a 200 ms wait before the write.
                    PauseDeviceConnectionThread = true;
                    Thread.Sleep(200);

                    // issue a command to the device to go into flash mode
                    byte[] reqData = new byte[1];
                    reqData[0] = 248;
                    var flashCommand = new Command(CommandType.FlashWrite, reqData);

                    Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Setting device to boot mode 248...";
                    });

                    // The Bluetooth settings from the view model are passed through, so the same
                    // command path serves both link types.
                    var flashResp = connectionFactory.WriteToSerial(flashCommand, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                    // confirm the flash response - this is just important to confirm that the device is ready to receive the firmware
                    if (flashResp != null && flashResp.Length > 0 && flashResp[0] == 248)
                    {
                        // From here on the port belongs to efm8load. The connection loop is told
                        // to exit and polling is un-paused so the loop can reach that exit.
                        BreakOutOfConnectionLoop = true;

                        // close the com port and wait
                        PauseDeviceConnectionThread = false;
                        Thread.Sleep(200);

                        Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanelText.Text = "Closing Com Port...";
                        });
                        connectionFactory?.Disconnect();

                        Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanelText.Text = "Com Port Closed!";
                        });


                        Dispatcher.Invoke(() =>
                        {
                            loadingPleaseWaitPanelText.Text = "Confirming Com Port Status...";
                        });
                        // check that the com port is closed
                        SerialPort serialPort = new SerialPort(comPort);
                        if (!serialPort.IsOpen)
                        {
                            // close the serial port
                            serialPort.Close();
                            Thread.Sleep(200);
                            serialPort.Dispose();
                            Thread.Sleep(400);

                            // do the actual firmware download
                            processSuccess = false;
                            messageStr = string.Empty;


                            // The fileName passed is only "tmpFile.firm". runProc sets the working
                            // directory to the base directory, where that file lives.
                            var t = Task.Factory.StartNew(() => runTask(comPort, Path.GetFileName(filePath)));

                            // This blocks the BackgroundWorker thread, not the UI thread. The UI
                            // thread must stay free, because runTask and the output handlers call
                            // Dispatcher.Invoke while this loop waits.
                            while (!t.IsCompleted)
                            {
                                // do nothing
                                Thread.Sleep(100);
                            }
                            // The result is handled on the UI thread because it updates controls
                            // and reads processSuccess and messageStr, which the output handlers
                            // write on that same thread.
                            this.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    if (process != null)
                                    {
                                        process.Close();
                                        process.Dispose();
                                        Thread.Sleep(500);
                                    }
                                }
                                catch (Exception e)
                                {
                                    TuningFactory.LogError(e.ToString());
                                }

                                // confirm that the data was uploaded
                                if (!processSuccess)
                                {
                                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;

                                    // The collected tool output is appended to the error text so
                                    // the user sees what efm8load reported.
                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Firmware was not successfully downloaded to the device. Success code was not received! Please turn device off and reconnect again before attemting another firmware download!" + Environment.NewLine + Environment.NewLine + messageStr, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                                }
                                else
                                {
                                    //update the connected device flag
                                    GetConnectedDeviceDetails(ProductInfo.CalculatedSerialNo, ProductInfo.CalculatedBoardSerialNo, ProductInfo.CalculatedHardwareReleaseID, false);

                                    // Firmware logging needs a loaded device record; without one
                                    // the load is not logged, but the connection is still
                                    // restarted.
                                    if (ConnectedDeviceDetails != null)
                                    {
                                        // log the firmware operation
                                        SharedDeviceMethods.LogLoadedFirmware(ApplicationBranding.PortalURL, appAPIKey, appAuthKey, ConnectedDeviceDetails, useFirmwareFileName, this.Title);

                                        // log the block firmware too
                                        if (useBlockFirmware)
                                        {
                                            SharedDeviceMethods.BlockFirmwareLoad(ApplicationBranding.PortalURL, appAPIKey, appAuthKey, ConnectedDeviceDetails);
                                        }

                                        // With showMessageBox false, the panel text is left as is
                                        // and no reconnect notice is shown.
                                        if (showMessageBox)
                                        {
                                            // let the user know that the device is reconnecting
                                            loadingPleaseWaitPanelText.Text = "Reconnecting device, Please do not switch the power off!";
                                        }
                                    }

                                    StartConnectionAgain();
                                }
                            });
                        }
                        else
                        {
                            // This branch restarts the connection before showing the message. The
                            // message box is called from this worker thread with the main window
                            // as owner.
                            this.Dispatcher.Invoke(() =>
                            {
                                loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                            });
                            StartConnectionAgain();
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The com port is open. Please close all other programs that could lock the port and try again!", "Locked COM Port", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        // A missing or wrong echo stops the process before the port is closed, so
                        // polling simply resumes on the existing connection.
                        PauseDeviceConnectionThread = false;
                        this.Dispatcher.Invoke(() =>
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "Device did not return 248. Process stopped!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                    });
                    StartConnectionAgain();
                    this.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, "The efm8load.exe file is missing. Please contact support or try again!", "Missing file", MessageBoxButton.OK, MessageBoxImage.Hand);
                    });
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                });
                // close the connection
                BreakOutOfConnectionLoop = true;
                Thread.Sleep(200);

                StartConnectionAgain();
                TuningFactory.LogError(ex.ToString());

            }
            finally
            {
                // we should always ensure that the process is cleaned up or else we could run into problems with file locks
                try
                {
                    if (File.Exists(ExternalExecutablePath))
                    {
                        System.IO.File.SetAttributes(ExternalExecutablePath, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(ExternalExecutablePath);
                    }

                    // filePath is always the temporary tmpFile.firm copy, so deleting it here
                    // never removes a user's source file.
                    if (File.Exists(filePath))
                    {
                        System.IO.File.SetAttributes(filePath, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(filePath);
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Signals any live connection thread to exit, waits 200 ms, resets the connection image
        /// and starts a new background ConnectionThread. Because the thread is a background thread,
        /// it does not keep the process alive on exit.
        /// </summary>
        public void StartConnectionAgain()
        {
            try
            {
                // ensure the connection loop is closed, then cancel the socket below
                if (ConnectionThread != null && ConnectionThread.IsAlive)
                {
                    BreakOutOfConnectionLoop = true;
                    PauseDeviceConnectionThread = false;
                    Thread.Sleep(200);
                }

                // update the connection gif
                SetConnectionImage("disconnected");

                // open a new connection
                ConnectionThread = new Thread(ConnectionDoWork);
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        // do the flash
        public void runTask(string comPort, string fileName)
        {
            // Runs on the task thread started by DoDeviceBootloadOperation. It builds the efm8load
            // arguments, runs the tool, then rechecks the collected output for the success marker.
            this.Dispatcher.Invoke(() =>
            {
                loadingPleaseWaitPanelText.Text = "Writing firmware to device. Please do not switch the power off!";
            });
            // use a baud rate of 57600 for this type of firmware
            if (useFirmwareFileName.Contains(".EGfirm"))
            {
                // For example, COM3 and an ".EGfirm" source produce "-p COM3 -b 57600
                // tmpFile.firm". Other names produce "-p COM3 tmpFile.firm", which leaves the baud
                // rate to the tool.
                runProc("-p " + comPort + " -b 57600 " + fileName);
            }
            else
            {
                // use the default SiLabs baud rate
                runProc("-p " + comPort + " " + fileName);
            }

            // this process for some reason really slows things down
            Thread.Sleep(250);

            // This second check also catches a marker that arrived on stderr, because both streams
            // append to messageStr but only the stdout handler checks for the marker itself.
            this.Dispatcher.Invoke(() =>
            {
                // try parse downloaded file. Upload happens after
                if (messageStr.Contains("[ 0 ]"))
                {
                    processSuccess = true;
                }
            });
        }

        /// <summary>
        /// Create the efm8 dependency as required to load firmware
        /// </summary>
        public void CreateExe()
        {
            // Writes the embedded efm8load.exe resource to the base directory only when no file is
            // already there. If no resource name contains "efm8load.exe", indexing the empty match
            // array throws, and the catch only logs it.
            try
            {
                // Get the path to the  file.
                string ExternalResourcePath = AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe";

                // check if the file exists
                if (!File.Exists(ExternalResourcePath))
                {
                    // Open a writable stream to the  file.
                    Assembly assembly = Assembly.GetExecutingAssembly();

                    string[] names = assembly.GetManifestResourceNames();

                    // The first manifest resource whose name contains the text is used, so
                    // resource names need not match exactly.
                    Stream stream = assembly.GetManifestResourceStream(Array.FindAll(names, s => s.Contains("efm8load.exe"))[0]);
                    if (stream != null)
                    {
                        // Copy the stream to the file.
                        using (FileStream fileStream = new FileStream(ExternalResourcePath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }

                    // The one-second wait runs only after an extraction, not when the file already
                    // existed.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Appends each non-empty stderr line to messageStr on the UI thread. Lines are joined with
        /// no separator.
        /// </summary>
        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.Dispatcher.Invoke(() =>
                {
                    messageStr += e.Data;
                });
            }
        }

        /// <summary>
        /// Appends each non-empty stdout line and sets processSuccess as soon as the accumulated
        /// text contains "[ 0 ]". Because the whole text is checked, a marker split across lines
        /// still counts.
        /// </summary>
        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                this.Dispatcher.Invoke(() =>
                {
                    messageStr += e.Data;

                    // try parse downloaded file. Upload happens after
                    if (messageStr.Contains("[ 0 ]"))
                    {
                        processSuccess = true;
                    }
                });
            }
        }

        /// <summary>
        /// Waits 3 seconds, then starts efm8load hidden with both output streams redirected to the
        /// handlers above. It waits at most 10 seconds for the tool to exit, and on an exception it
        /// logs the error and returns an empty string.
        /// </summary>
        private string runProc(string args)
        {
            try
            {
                // wait a bit to ensure the device is ready to receive
                Thread.Sleep(3000);

                process = new Process
                {
                    StartInfo =
                    {
                        FileName = "efm8load.exe",
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory + "\\efm8load.exe")
                    }
                };

                process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(process_OutputDataReceived);


                process.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(process_ErrorDataReceived);

                strBalance = string.Empty;

                process.Start();

                // Both asynchronous reads must begin after Start. Without them the handlers never
                // fire and messageStr stays empty, so the flash counts as failed.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                process.WaitForExit(10000);

                return strBalance;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                return strBalance = string.Empty;
            }

        }
        #endregion
    }
}
