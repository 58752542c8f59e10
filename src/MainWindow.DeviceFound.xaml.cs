/*
 * Handles a device that has just been detected by the main window. It first checks the reported
 * hardware release against the branding's known list, updates the status label and the connection
 * image, and then takes one of two paths. One path checks the device against the portal details
 * and may reject and disconnect it. The other path sets toolbar visibility by firmware program
 * number, reads the setup and real-time tables, and chooses how newProductInfo replaces the stored
 * ProductInfo. Most later steps that read deviceControllerPanel, close ConnectionForm or call
 * LoadConnectedDeviceDetails run through Dispatcher.Invoke. Dispatcher.Invoke blocks until the
 * delegate finishes, so these steps happen in order with the rest of the method. The method shares
 * state with the rest of the window: ProductInfo, ConnectedDeviceDetails, connectionFactory,
 * LoadCompleted, activatorMapLoaded, isMapOpenedOffline and BreakOutOfConnectionLoop, which is how
 * it asks the connection loop to stop.
 */
using System;
using System.Xaml;
using System.Threading;
using System.Windows;
using TuningLibrary.BL.Entities.Product;
using System.Windows.Controls;
using System.Net.Http;
using System.IO.Ports;
using System.Windows.Threading;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Media;
using System.Windows.Forms;
using TuningLibrary.BL.Entities.ComboBoxBindItem;
using TuningLibrary.BL.Enum.Shared;
using Infragistics.Controls.Interactions;
using System.Windows.Interop;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// newProductInfo is what the device just reported, while this.ProductInfo is the
        /// previously stored product. When showOnlyDeviceInfo is true, the method takes the
        /// portal-validation path instead of the table-reading path. That path either returns early
        /// or rejects and disconnects the device.
        /// </summary>
        private void processResultsForDeviceFound(TuningLibrary.BL.Entities.Product.Product newProductInfo, bool showOnlyDeviceInfo)
        {
            // Hides the file-opening controls first. The firmware switch below shows them again
            // for some program numbers. The validation path and the unknown-release path leave
            // them hidden.
            fileOpenButton.Visibility = System.Windows.Visibility.Hidden;
            fileMenu.Visibility = System.Windows.Visibility.Hidden;
            loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;

            this.SetConnectionImage("connected");

            // Gate on the hardware release. CalculatedHardwareReleaseID must equal the ID of some
            // entry in hardwareReleaseTypeList. The later Find(...).Description calls depend on
            // this check having found a match, because Find returns null when nothing matches. If
            // there is no match, the final else branch reports the ID and stops the loop.
            if (ApplicationBranding.hardwareReleaseTypeList.Exists(h => h.ID == newProductInfo.CalculatedHardwareReleaseID))
            {
                // The status text includes the serial port name, so it is only written while a
                // connection factory exists.
                if (this.connectionFactory != null)
                {
                    connectionStatusLabel.Content = "Device connected: " + ApplicationBranding.hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + this.connectionFactory.SerialPort.PortName;
                }

                // Re-applies the previously stored ProductInfo, not newProductInfo. The new info
                // is only stored later, inside the dispatched reload steps.
                if (this.ProductInfo != null)
                {
                    this.ProcessProductDetails(this.ProductInfo);
                }

                // Validation path: the tester tab is shown, screen access is refreshed, the assign
                // button is hidden and the status text is cleared before the portal check.
                if (showOnlyDeviceInfo)
                {
                    testerTabPage.Visibility = System.Windows.Visibility.Visible;

                    this.SetScreenAccess();
                    assignDeviceButton.Visibility = System.Windows.Visibility.Hidden;

                    statusLabel.Content = "";
                    // LoadCompleted is set before the portal check and is not reset when the
                    // device is rejected below.
                    this.LoadCompleted = true;

                    if (this.ConnectedDeviceDetails != null)
                    {
                        // Early return only when all of these hold: portal details exist, the
                        // stored ProductInfo (not newProductInfo) has program 251 or the Activator
                        // firmware number, and the portal status ID is 2 or 3. For example,
                        // program 251 with status 1 falls through to the rejection below.
                        if (ProductInfo.FirmwareProgramNo == 251 /* Melbeno-Bike Program */ || ProductInfo.FirmwareProgramNo == (int)FirmwareType.Activator)
                        {
                            if (this.ConnectedDeviceDetails.DeviceStatusTypeID == 3 || this.ConnectedDeviceDetails.DeviceStatusTypeID == 2)
                            {
                                return; // Just return because the device has been activated/blacklisted before or is a Live Trial!
                            }
                        }
                    }

                    // Every case that did not return is rejected here. The message only tells
                    // apart whether portal details were found at all.
                    if (this.ConnectedDeviceDetails != null)
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                            "The device details does not match the details on the portal. Please contact your service provider.",
                            "Device not legal", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                            "The device was not detected on the portal. Please contact your service provider. Please ensure that there is an internet connection present!",
                            "Device not legal", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    }

                    // Rejection teardown order: the loop flag is set, then a 200 ms pause, then
                    // disconnect. This means the flag is already set before the factory is
                    // disconnected and cleared.
                    this.BreakOutOfConnectionLoop = true;
                    Thread.Sleep(200);

                    if (this.connectionFactory != null)
                    {
                        this.connectionFactory.Disconnect();
                    }

                    // Cleared even when it was already null, so later code sees no active
                    // connection after a rejection.
                    this.connectionFactory = null;

                    this.SetConnectionImage("disconnected");

                }
                else
                {
                    // Sets the toolbar by the firmware program number that newProductInfo reports.
                    // Repeated assignments in a case leave the last value in effect.
                    switch (newProductInfo.FirmwareProgramNo)
                    {
                        // Program 251 keeps the tester tab but leaves file open, file menu and
                        // startup map hidden or collapsed.
                        case 251: // Melbeno-Bike Program!
                            testerTabPage.Visibility = System.Windows.Visibility.Visible;

                            fileOpenButton.Visibility = System.Windows.Visibility.Hidden;
                            loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;
                            fileMenu.Visibility = System.Windows.Visibility.Hidden;

                            loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;
                            break;
                        // Programs 247 and 248 share this case. The startup map button is first
                        // set Visible, but the AllowStartupMaps check that follows decides its
                        // final state.
                        case 247: // QuavaNix Program!
                        case 248: // AlreVia Program!
                            testerTabPage.Visibility = System.Windows.Visibility.Visible;

                            fileMenu.Visibility = System.Windows.Visibility.Visible;
                            fileOpenButton.Visibility = System.Windows.Visibility.Visible;
                            loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;

                            if (this.ApplicationBranding.AllowStartupMaps)
                            {
                                loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            fileMenu.Visibility = System.Windows.Visibility.Visible;
                            break;
                        // Activator firmware collapses all file controls once activatorMapLoaded
                        // is true. Otherwise it shows them as for 247/248, with the startup map
                        // button again decided by AllowStartupMaps.
                        case (int)FirmwareType.Activator:
                            testerTabPage.Visibility = System.Windows.Visibility.Visible;

                            if(this.activatorMapLoaded)
                            {
                                fileOpenButton.Visibility = System.Windows.Visibility.Collapsed;
                                loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;
                                fileMenu.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            else
                            {
                                fileOpenButton.Visibility = System.Windows.Visibility.Visible;
                                fileMenu.Visibility = System.Windows.Visibility.Visible;

                                loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;
                                fileMenu.Visibility = System.Windows.Visibility.Visible;

                                if (this.ApplicationBranding.AllowStartupMaps)
                                {
                                    loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;
                                }
                                else
                                {
                                    loadStartupMapButton.Visibility = System.Windows.Visibility.Collapsed;
                                }
                            }
                            break;
                        // Any other program collapses the tester tab. When startup maps are
                        // disallowed, the startup map button becomes Hidden rather than Collapsed,
                        // so it still takes up layout space. The file menu ends Visible in every
                        // branch.
                        default:
                            testerTabPage.Visibility = System.Windows.Visibility.Collapsed;

                            fileOpenButton.Visibility = System.Windows.Visibility.Visible;
                            fileMenu.Visibility = System.Windows.Visibility.Visible;
                            loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;

                            if (this.ApplicationBranding.AllowStartupMaps)
                            {
                                loadStartupMapButton.Visibility = System.Windows.Visibility.Visible;
                                fileMenu.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                loadStartupMapButton.Visibility = System.Windows.Visibility.Hidden;
                                fileMenu.Visibility = System.Windows.Visibility.Visible;
                            }

                            fileMenu.Visibility = System.Windows.Visibility.Visible;
                            break;
                    }

                    // The setup table is read once and passed, possibly null, to each
                    // LoadConnectedDeviceDetails call below.
                    byte[] deviceSetupData = this.connectionFactory.ReadSetupDataTable();

                    // A null setup table is handled by panel visibility. If the panel is visible,
                    // a warning is shown and loading continues with null data. If not, the loop is
                    // told to stop, but this method still goes on to read the real-time table.
                    if (deviceSetupData == null)
                    {
                        this.Dispatcher.Invoke(new System.Action(() => // Needs to be in an invoke as the control is in a different thread!
                        {
                            if (deviceControllerPanel.IsVisible)
                            {
                                deviceSetupData = null;
                                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                                    "The setup table data string was not read correctly. Please note that the Engine Config will field will not be rendered!",
                                    "Setup Table Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }
                            else
                            {
                                this.BreakOutOfConnectionLoop = true;
                            }
                        }));
                    }

                    // Real-time table length: 15 by default, or 17 when the stored ProductInfo has
                    // either of the two listed release IDs. If ProductInfo is null, the length
                    // stays 15.
                    int dataSetSize = 15;

                    if (this.ProductInfo != null)
                    {
                        if (this.ProductInfo.ProductReleaseID == (int)EnumHardwareReleaseType.ProductReleaseId150v850e1 || this.ProductInfo.ProductReleaseID == (int)EnumHardwareReleaseType.ProductReleaseId200v850e1) // X3 Fast or Pro
                        {
                            dataSetSize = 17;
                        }
                    }

                    // The byte at index 9 of this table is compared with 0xFA below and decides
                    // the branching. A null result is checked before any indexing.
                    byte[] data = this.connectionFactory.ReadRealTimeTable(dataSetSize); //Retrieve the full real time table in one go!

                    // Offline-map path: the status text gets the " (Offline Map Opened)" suffix.
                    // If the panel is visible, ProductInfo is replaced and the suffix is removed.
                    // Nothing here calls LoadConnectedDeviceDetails.
                    if (this.isMapOpenedOffline) //Make sure that the device is still correct if the map was opened offline!
                    {
                        this.SetConnectionImage("connected");
                        this.Dispatcher.Invoke(new System.Action(() => // Needs to be in an invoke as the control is in a different thread!
                        {
                            connectionStatusLabel.Content = "Device connected: " + ApplicationBranding.hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + this.connectionFactory.SerialPort.PortName + " (Offline Map Opened)";

                            if (deviceControllerPanel.IsVisible)
                            {
                                this.ProductInfo = newProductInfo;
                                connectionStatusLabel.Content = "Device connected: " + ApplicationBranding.hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + this.connectionFactory.SerialPort.PortName;

                                // The null check comes first so that data[9] is never read from a
                                // null array. The first argument passed to
                                // ShowUploadDownloadConfirm is true only when the byte is 0xFA.
                                if (data != null && data[9] == 0xFA)
                                {
                                    this.ShowUploadDownloadConfirm(true, false, true);
                                }
                                else
                                {
                                    this.ShowUploadDownloadConfirm(false, false, true);
                                }
                            }
                        }));
                    }
                    else
                    {
                        // Online path: each branch ends by storing newProductInfo and calling
                        // LoadConnectedDeviceDetails, except one. When both the serial and the
                        // software version match, the stored details and screen access are only
                        // re-applied.
                        if (data != null)
                        {
                            if (data[9] == 0xFA)
                            {
                                // This IsVisible read happens directly, not inside
                                // Dispatcher.Invoke like the other panel reads in this method.
                                if (deviceControllerPanel.IsVisible)
                                {
                                    if (this.ProductInfo != null)
                                    {
                                        // The serial parts 3, 2, 1, 0 are compared as three digits
                                        // each, so parts 1,12 and 11,2 are not taken for the same
                                        // serial.
                                        if (newProductInfo.CalculatedSerialNo == this.ProductInfo.CalculatedSerialNo)
                                        {//The serial numbers match.
                                            // Same serial but a different software version: any
                                            // ConnectionForm is closed, the message is shown, and
                                            // then a full reload is done with the new info. For
                                            // example, the same serial with a changed version
                                            // leads to the message followed by
                                            // LoadConnectedDeviceDetails.
                                            if (newProductInfo.SoftwareVersion != this.ProductInfo.SoftwareVersion)
                                            {//The software version updated, that means that the calibration data may have changed!

                                                this.Dispatcher.Invoke(new System.Action(() =>
                                                {
                                                    // The form is closed and its reference cleared
                                                    // before the modal message box is shown, and before
                                                    // the reload.
                                                    if (this.ConnectionForm != null)
                                                    {
                                                        this.ConnectionForm.Close();
                                                        this.ConnectionForm = null;
                                                    }
                                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                                                        "The program number differs. The current open map will be auto saved and the new settings be loaded.",
                                                        "Program number differs", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);

                                                    this.ProductInfo = newProductInfo;

                                                    this.LoadConnectedDeviceDetails(deviceSetupData);
                                                }));
                                            }
                                            else
                                            {
                                                // Same serial and same version: there is no reload,
                                                // and newProductInfo is not stored. Only the
                                                // connection image, product details and screen
                                                // access are refreshed from the stored ProductInfo.
                                                this.Dispatcher.Invoke(new System.Action(() =>
                                                {
                                                    this.SetConnectionImage("connected");

                                                    if (this.ProductInfo != null)
                                                    {
                                                        this.ProcessProductDetails(this.ProductInfo);

                                                        this.SetScreenAccess();
                                                    }
                                                }));
                                            }
                                        }
                                        else
                                        { //It is a different device! Use the new product details!
                                            // Different serial: the new info replaces the stored
                                            // info and is reloaded. Unlike the version-change
                                            // branch, ConnectionForm is left open here.
                                            this.Dispatcher.Invoke(new System.Action(() =>
                                            {
                                                this.ProductInfo = newProductInfo;

                                                this.LoadConnectedDeviceDetails(deviceSetupData);
                                            }));
                                        }
                                    }
                                    else
                                    {
                                        this.Dispatcher.Invoke(new System.Action(() =>
                                        {
                                            this.ProductInfo = newProductInfo;

                                            this.LoadConnectedDeviceDetails(deviceSetupData);
                                        }));
                                    }
                                }
                                else
                                {
                                    // The panel is hidden, so the serial comparison is skipped and
                                    // the new info is loaded directly.
                                    this.Dispatcher.Invoke(new System.Action(() =>
                                    {
                                        this.ProductInfo = newProductInfo;

                                        this.LoadConnectedDeviceDetails(deviceSetupData);
                                    }));
                                }
                            }
                            else
                            {
                                // If byte 9 is not 0xFA, no serial comparison is done. When a
                                // product was stored before, ConnectionForm is closed first, and
                                // then the new info is loaded.
                                if (this.ProductInfo != null) //*** Do not check if the panel is visible, this can force the connection to crash when accesing the deviceControllerPanel control in this thread!
                                {
                                    this.Dispatcher.Invoke(new System.Action(() =>
                                    {
                                        if (this.ConnectionForm != null)
                                        {
                                            this.ConnectionForm.Close();
                                            this.ConnectionForm = null;
                                        }

                                        this.ProductInfo = newProductInfo;

                                        this.LoadConnectedDeviceDetails(deviceSetupData);
                                    }));
                                }
                                else
                                {
                                    // No product stored yet, so there is no form to close; the new
                                    // info is stored and loaded.
                                    this.Dispatcher.Invoke(new System.Action(() => // Needs to be in an invoke as the control is in a different thread!
                                    {
                                        this.ProductInfo = newProductInfo;

                                        this.LoadConnectedDeviceDetails(deviceSetupData);
                                    }));
                                }
                            }
                        }
                        else
                        {
                            // A null real-time table is handled the same way as a byte 9 that is
                            // not 0xFA: close ConnectionForm if a product was stored, then reload
                            // with the new info.
                            if (this.ProductInfo != null) //*** Do not check if the panel is visible, this can force the connection to crash when accesing the deviceControllerPanel control in this thread!
                            {
                                this.Dispatcher.Invoke(new System.Action(() =>
                                {
                                    if (this.ConnectionForm != null)
                                    {
                                        this.ConnectionForm.Close();
                                        this.ConnectionForm = null;
                                    }

                                    this.ProductInfo = newProductInfo;

                                    this.LoadConnectedDeviceDetails(deviceSetupData);
                                }));
                            }
                            else
                            {
                                // No stored product and no real-time data: the new info is stored
                                // and loaded as it is.
                                this.Dispatcher.Invoke(new System.Action(() => // Needs to be in an invoke as the control is in a different thread!
                                {
                                    this.ProductInfo = newProductInfo;

                                    this.LoadConnectedDeviceDetails(deviceSetupData);
                                }));
                            }
                        }
                    }
                }
            }
            else
            {
                // Unknown hardware release: the message shows the numeric release ID. Unlike the
                // validation rejection, the connection factory is not disconnected or cleared
                // here.
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    "The hardware release (" + newProductInfo.CalculatedHardwareReleaseID + ") was not detected. Please contact your manufacturer and make sure you have the latest software!",
                    "Invalid Hardware Release", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);

                this.BreakOutOfConnectionLoop = true;
                this.SetConnectionImage("disconnected");

                // Re-applies the stored ProductInfo, so the window keeps showing the last accepted
                // product instead of the rejected one.
                if (this.ProductInfo != null)
                {
                    this.ProcessProductDetails(this.ProductInfo);
                }
            }
        }
    }
}
