/*
 * Runs the main window's background device-connection loop, along with the upload and download
 * steps that share its serial connection. ConnectionDoWork repeats until it is asked to stop.
 * While there is no connection it scans the serial ports, trying the saved port first and
 * optionally only that one, reads each device's product info and decides through version, portal
 * and customer-code checks how the window opens. Once connected and loaded it polls a real-time
 * table, sends queued commands one per pass and counts failed reads down to a disconnect. The
 * connection thread and the UI-side methods share connectionFactory, ProductInfo, commands,
 * DeviceConnectionLive and PollCounter, and PauseDeviceConnectionThread is their handshake:
 * UploadConfirm, DownloadConfirm and FlashWrite set it before using the port and clear it when
 * done, and the loop only sleeps while it is set. Work on the connection and worker threads
 * reaches the controls through the window's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Branding;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.SharedControls.UploadDownload;
using DeviceManager.WPF;
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region device_controller
        /// <summary>
        /// Body of the connection thread. Each pass of the outer loop does one of four things: it
        /// sleeps while paused, tears down and exits when a stop is requested, scans ports when
        /// there is no connectionFactory, or, once LoadCompleted is set, performs one poll or one
        /// queued command write. An exception inside a pass is logged and the loop carries on; the
        /// outer handler logs anything that escapes the loop, and the thread then ends.
        /// </summary>
        public void ConnectionDoWork()
        {
            try
            {  
                // Force the thread's culture to be invariant. 
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
                
                // The normal way out of this loop is the break in the close branch below; every
                // other pass ends by going round again.
                while (true)
                {
                    try
                    {
                        // While another method holds the port for an upload or a flash write, this
                        // pass only sleeps in the else branch at the bottom, so the loop leaves
                        // the port alone while the flag is set.
                        if (!PauseDeviceConnectionThread)
                        {
                            #region close_thread_and_disconnect_if_call_to_close
                            // Either flag requests shutdown. BreakOutOfConnectionLoop is set by
                            // CloseApplicationConnectionDialog, by the version-mismatch path
                            // during a scan and after repeated failed command writes in the
                            // polling branch.
                            if (BreakOutOfConnectionLoop == true || ClosingApplication == true)
                            {
                                if (connectionFactory != null)
                                {
                                    // The port is closed before the reference is dropped, and the
                                    // time stamp restarts the five-second window that the scan
                                    // uses to release the port lock.
                                    connectionFactory.Disconnect();
                                    connectionFactory = null!;
                                    lastActiveConnectionTime = DateTime.Now;
                                }

                                DeviceConnectionLive = false;
                                ConnectedDeviceDetails = null;
                                // The flag is cleared here so that a newly started connection
                                // thread does not stop on its first pass.
                                BreakOutOfConnectionLoop = false;
                                ResetRealtimeValues();

                                // Invoke blocks until the UI thread has shown the disconnected
                                // image; the status text that follows is queued at idle priority
                                // and does not block this thread.
                                Dispatcher.Invoke(() =>
                                {
                                    SetConnectionImage("disconnected");
                                });

                                // Reset the status bar content
                                statusLabel.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    statusLabel.Content = "No device connected";
                                }), DispatcherPriority.ApplicationIdle, null!);

                                // Break the loop and exit the thread
                                break;
                            }
                            #endregion

                            #region otherwise_continue_with_thread_tasks
                            // No connection yet, so this pass searches the ports for a device.
                            if (connectionFactory == null)
                            {
                                #region connect_to_serial

                                Product newProductInfo = null!;

                                // Retrieve all available serial ports
                                List<string> availablePorts = SerialPort.GetPortNames().ToList();

                                // Retrieve saved port name from configuration
                                string savedPortName = ConfigurationMethods.RetrieveSettings("DefaultComPortName", TypeCode.String);

                                // lockCOMPort limits the search to the saved port. It is set to
                                // true further down once a device has answered there.
                                bool lockCOMPort = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean));

                                // Create the combined list of serial ports
                                List<string> portSearchList = new List<string>();
                                // Builds the search order. Example: saved COM3 with COM1, COM3 and
                                // COM4 available gives COM3, COM1, COM4 when unlocked, and only
                                // COM3 when locked. If COM3 is absent while locked, the list is
                                // empty, so this pass finds nothing and just sleeps. With no saved
                                // name, every port is tried in the order GetPortNames returned.
                                if (savedPortName != null && savedPortName != "")
                                {
                                    // Release the lock if it is set, 5 seconds have passed since the last connection and a reset was requested
                                    if (lockCOMPort && DateTime.Now > lastActiveConnectionTime.AddSeconds(5) && resetComs == true)
                                    {
                                        // Both the local variable and the stored setting are
                                        // cleared, because the test just below reads the stored
                                        // setting and not this variable.
                                        lockCOMPort = false;
                                        // Save the updated LockCOMPort flag in the database
                                        ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                                    }
                                    
                                    // Check if the saved port is available and add it to the combined list if found
                                    if (availablePorts.Contains(savedPortName))
                                    {
                                        portSearchList.Add(savedPortName);
                                    }

                                    // If the lock flag is false, add the remaining available ports to the combined list
                                    if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean)))
                                    {
                                        // Adds every other available port after the saved one,
                                        // skipping the saved name so that it is not tried twice.
                                        foreach (var port in availablePorts)
                                        {
                                            if (port != savedPortName)
                                            {
                                                portSearchList.Add(port);
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    // With no saved port name, the search list is the
                                    // available-port list itself, unfiltered and unlocked.
                                    portSearchList = availablePorts;
                                }

                                #region loop_through_available_ports

                                // Ports are tried in list order. The first device that passes the
                                // checks below ends the search with break; a port without a usable
                                // device is disconnected before the next one is tried.
                                foreach (var comportName in portSearchList)
                                {
                                    // A stop requested mid-scan, including by the version-mismatch
                                    // path on an earlier port, abandons the remaining ports; the
                                    // close branch then runs on the next outer pass.
                                    if (BreakOutOfConnectionLoop == true)
                                    {
                                        break;
                                    }
                                    // BeginInvoke queues the status update at idle priority, so
                                    // the scan does not wait for the UI to repaint.
                                    statusLabel.Dispatcher.BeginInvoke((Action)(() =>
                                    {
                                        statusLabel.Content = "Searching for device " + comportName;
                                    }), DispatcherPriority.ApplicationIdle, null!);

                                    #region attempt_to_connect

                                    ConnectionFactory conFactory = null!;
                                    
                                    // Only names containing COM, compared in upper case, are
                                    // opened. Any other name leaves conFactory null and falls
                                    // through to the else branch below, which shows the
                                    // disconnected image and sleeps before the next port.
                                    if (comportName.ToUpper().Contains("COM"))
                                    {
                                        // try to connect to a serial port
                                        conFactory = new ConnectionFactory(comportName);

                                        // A factory whose port did not open is discarded, so
                                        // conFactory is non-null below only when its SerialPort is
                                        // open.
                                        if (conFactory.SerialPort == null || conFactory.SerialPort.IsOpen != true)
                                        {
                                            if (conFactory != null)
                                            {
                                                // attempting to zero connectionFactory should fire the destructor and close the port
                                                conFactory.Disconnect();
                                                conFactory = null!;
                                            }
                                        }
                                    }                         

                                    #endregion

                                    #region check_for_connected
                                    
                                    if (conFactory != null)
                                    {
                                        // Reads the product info table over the open port and
                                        // parses it. A null result is treated as no usable device
                                        // on this port and leads to the disconnect in the else
                                        // branch further down.
                                        newProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(conFactory));

                                        this.Dispatcher.Invoke(() =>
                                        {
                                            statusLabel.Content = "";
                                        });

                                        // Cleared so that the details of a previously seen device
                                        // cannot carry over into the portal decisions for this
                                        // one.
                                        ConnectedDeviceDetails = null;

                                        if (newProductInfo != null)
                                        {
                                            // Found an available device that is not locked
                                            // Save the COM port name to the database if it has changed
                                            if (savedPortName != conFactory.SerialPort.PortName.ToUpper())
                                            {
                                                // The name is stored in upper case, so the next scan
                                                // tries this port first.
                                                ConfigurationMethods.SaveSettings("DefaultComPortName", conFactory.SerialPort.PortName.ToUpper());
                                                savedPortName = conFactory.SerialPort.PortName.ToUpper();
                                            }

                                            // Save the lock flag in the database if not locked
                                            if (lockCOMPort == false)
                                            {

                                                // Locking after the first successful read means
                                                // later scans try only this port. The lock is lifted
                                                // only when a reset is requested and the port has
                                                // been idle for more than five seconds.
                                                ConfigurationMethods.SaveSettings("LockCOMPort", "true");
                                                lockCOMPort = true;
                                            }

                                            #region check_version
                                            // Joins both version parts into one number. For
                                            // example, software 3 and protocol 12 give the text
                                            // "3.12" and the value 3.12. The invariant culture set
                                            // at the start of the thread makes the dot parse as a
                                            // decimal point whatever the user's locale.
                                            double newProductVersion = Convert.ToDouble(newProductInfo.SoftwareVersion + "." + newProductInfo.ProtocolVersion);
                                            // Any difference from ReleaseVersion, parsed to a
                                            // double the same way, counts as incompatible.
                                            if (newProductVersion != Convert.ToDouble(ReleaseVersion))
                                            {
                                                // Whatever OpenCorrectApplication returns, both
                                                // branches warn the user, open the device
                                                // information view in restricted mode, request a
                                                // stop and release the port. continue then reaches
                                                // the stop check at the top of the port loop, so the
                                                // scan ends, and on the next outer pass the close
                                                // branch ends the thread.
                                                if (!SharedDeviceMethods.OpenCorrectApplication(ApplicationBranding!.TunerName, newProductInfo.ProductReleaseID, newProductInfo.SoftwareVersion + "." + newProductInfo.ProtocolVersion, new SolidColorBrush(Color.FromRgb(0, 255, 0))))
                                                {
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        MessageBox.Show(Application.Current.MainWindow, "The software V" + ReleaseVersion + " is not compatible with the firmware V" + newProductVersion.ToString() + ". Please open the correct software version. The version can be downloaded from our website.", "Software/Device versions incompatible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        // This runs inside the Invoke on the UI thread, so
                                                        // the Dispatcher.Invoke inside
                                                        // ContinueDeviceManagerOpen executes inline instead
                                                        // of waiting.
                                                        ContinueDeviceManagerOpen(newProductInfo, true);
                                                        BreakOutOfConnectionLoop = true;
                                                        SetConnectionImage("disconnected");
                                                    });
                                                    // The port is not kept for this device, so it is released here.
                                                    conFactory.Disconnect();
                                                    continue;
                                                }
                                                else
                                                {
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        MessageBox.Show(Application.Current.MainWindow, "The software V" + ReleaseVersion + " is not compatible with the firmware V" + newProductVersion.ToString() + ". Please open the correct software version. The version can be downloaded from our website.", "Software/Device versions incompatible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                        ContinueDeviceManagerOpen(newProductInfo, true);
                                                        BreakOutOfConnectionLoop = true;
                                                        SetConnectionImage("disconnected");
                                                    });
                                                    // The port is not kept for this device, so it is released here.
                                                    conFactory.Disconnect();
                                                    continue;
                                                }
                                            }
                                            #endregion

                                            // From here on the device is version-compatible. The
                                            // pending reset request is consumed and the activator
                                            // map flag is cleared before the portal lookup.
                                            resetComs = false;
                                            activatorMapLoaded = false;
                                            // Looks up portal details from the device's calculated
                                            // serial, board serial and hardware release. The
                                            // checks below treat a null ConnectedDeviceDetails as
                                            // a device with no portal setup entry.
                                            GetConnectedDeviceDetails(newProductInfo.CalculatedSerialNo, newProductInfo.CalculatedBoardSerialNo, newProductInfo.CalculatedHardwareReleaseID, true);

                                            // Found an available device that has a portal setup entry
                                            if (ConnectedDeviceDetails != null)
                                            {
                                                #region device_blacklisted
                                                // Status 8 is the value this message treats as
                                                // blacklisted. It only warns; the checks that follow
                                                // still run for the device.
                                                if (ConnectedDeviceDetails.DeviceStatusTypeID == 8)
                                                {
                                                    // device is blacklisted, notify the user
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        MessageBox.Show("The device is blacklisted. Perform blacklist operation here if the values is not yet blanked out. Set red label to indicate the device is BL");
                                                    });
                                                }
                                                #endregion

                                                #region force_allow_classification
                                                // A non-blacklisted entry that forces classification
                                                // takes the port, marks the connection live and goes
                                                // straight to StartDeviceClassification, skipping
                                                // the customer-code checks.
                                                if (ConnectedDeviceDetails.DeviceStatusTypeID != 8 && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                {
                                                    // Found an available device that is not locked
                                                    connectionFactory = conFactory;
                                                    ProductInfo = newProductInfo;
                                                    DeviceConnectionLive = true;

                                                    StartDeviceClassification();
                                                    break;
                                                }
                                                #endregion           

                                                #region device_in_database_customer_code_check
                                                // The first test compares the customer code
                                                // calculated from the device itself against the
                                                // software's branding customer code.
                                                if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode(newProductInfo.CalculatedCustomerCode, ApplicationBranding.CustomerCode))
                                                {
                                                    // device in database have the same customer code as the activator software
                                                    //show the device info screen
                                                    if (ConnectedDeviceDetails == null)
                                                    {

                                                        connectionFactory = conFactory;
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, false);
                                                        });
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Here the portal device type's customer code
                                                        // chooses the mode. If it is allowed, the full view
                                                        // opens, or classification starts when forced;
                                                        // otherwise only the device information is shown.
                                                        if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                        {
                                                            connectionFactory = conFactory;
                                                            if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                            {
                                                                ProductInfo = newProductInfo;
                                                                StartDeviceClassification();
                                                                break;
                                                            }
                                                            else
                                                            {
                                                                this.Dispatcher.Invoke(() =>
                                                                {
                                                                    ContinueDeviceManagerOpen(newProductInfo, false);
                                                                });
                                                                break;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            connectionFactory = conFactory;
                                                            //device is not allowed to use the DeviceManager that is connected to it
                                                            ProductInfo = newProductInfo;
                                                            this.Dispatcher.Invoke(() =>
                                                            {
                                                                // true is passed through ContinueDeviceManagerOpen
                                                                // as showOnlyDeviceInfo, which restricts the view to
                                                                // device information.
                                                                ContinueDeviceManagerOpen(newProductInfo, true);
                                                            });
                                                            break;
                                                        }
                                                    }
                                                }
                                                #endregion

                                                #region rebrading_check
                                                // Reached when the device's own customer code is not
                                                // allowed. If the branding allows rebranding and
                                                // both customer bytes are 255, the device can still
                                                // connect, with the mode again chosen from the
                                                // portal device type's customer code.
                                                if (ApplicationBranding.CanRebrand == true && newProductInfo.CustomerLowByte == 255 && newProductInfo.CustomerHighByte == 255)
                                                {
                                                    if (ConnectedDeviceDetails != null && SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                    {
                                                        connectionFactory = conFactory;

                                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                        {
                                                            ProductInfo = newProductInfo;
                                                            StartDeviceClassification();
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            this.Dispatcher.Invoke(() =>
                                                            {
                                                                ContinueDeviceManagerOpen(newProductInfo, false);
                                                            });
                                                            break;
                                                        }

                                                    }
                                                    else
                                                    {
                                                        connectionFactory = conFactory;
                                                        //device is not allowed to use the DeviceManager that is connected to it
                                                        ProductInfo = newProductInfo;
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, true);
                                                        });
                                                        break;
                                                    }
                                                }
                                                #endregion

                                                #region customer_code_match_check
                                                // Reached when neither the device's own code nor the
                                                // rebranding case applied. The portal device type's
                                                // customer code alone then picks full or restricted
                                                // opening.
                                                if (ConnectedDeviceDetails != null)
                                                {
                                                    if (SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.DeviceType.CustomerCode, ApplicationBranding.CustomerCode))
                                                    {
                                                        connectionFactory = conFactory;
                                                        
                                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                        {
                                                            ProductInfo = newProductInfo;
                                                            StartDeviceClassification();
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            this.Dispatcher.Invoke(() =>
                                                            {
                                                                ContinueDeviceManagerOpen(newProductInfo, false);
                                                            });
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        connectionFactory = conFactory;
                                                        //device is not allowed to use the DeviceManager that is connected to it
                                                        ProductInfo = newProductInfo;
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            ContinueDeviceManagerOpen(newProductInfo, true);
                                                        });
                                                        break;
                                                    }
                                                }
                                                #endregion

                                                #region no_portal_entry
                                                connectionFactory = conFactory;
                                                ProductInfo = newProductInfo;
                                                this.Dispatcher.Invoke(() =>
                                                {
                                                    ContinueDeviceManagerOpen(newProductInfo, true);
                                                });
                                                break;
                                                #endregion
                                            }

                                            // Found an available device that has no portal setup entry
                                            // will only be allowed to connect if the branding of the software provides for it
                                            // currently the branded OEM device software allows this feature
                                            #region activator_branding_auto_add
                                            if (SessionMember != null
                                                && SessionMember.MemberTypeID == (int)EnumMemberType.Business 
                                                && SessionMember.CompanyID == 1 && newProductInfo.FirmwareProgramNo == 251 
                                                && ApplicationBranding.CustomerCode == (int)EnumBrandingCustomerCode.OEM)
                                            {
                                                // Every path through the portal block above ends in
                                                // break, so this section runs only when
                                                // ConnectedDeviceDetails is null. A business session
                                                // member of company 1, a device with firmware
                                                // program 251 and OEM branding together let the
                                                // device be added through PerformAddDevice, with the
                                                // connection already marked live.
                                                connectionFactory = conFactory;
                                                ProductInfo = newProductInfo;
                                                DeviceConnectionLive = true;

                                                PerformAddDevice();
                                                break;
                                            }
                                            #endregion

                                            #region no_portal_configuration
                                            // Any other device without a portal entry connects
                                            // with the device-information-only view.
                                            connectionFactory = conFactory;
                                            ProductInfo = newProductInfo;
                                            this.Dispatcher.Invoke(() =>
                                            {
                                                ContinueDeviceManagerOpen(newProductInfo, true);
                                            });
                                            break;
                                            #endregion
                                        }
                                        else
                                        {
                                            // No product info came back from this port, so it is
                                            // closed and the scan moves to the next one.
                                            if (conFactory != null)
                                            {
                                                conFactory.Disconnect();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached for port names without COM, where no port was
                                        // opened; the disconnected image is shown and the loop
                                        // pauses before the next name.
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            SetConnectionImage("disconnected");
                                        });
                                        if (conFactory != null)
                                        {
                                            conFactory.Disconnect();
                                        }

                                        Thread.Sleep(PortalCheckOfflineSeconds);
                                    }

                                    #endregion
                                }

                                #endregion

                                // Pauses after each full scan, whether or not a device was found.
                                // If one was found, connectionFactory is set and the next pass
                                // goes to the polling branch.
                                Thread.Sleep(PortalCheckOfflineSeconds);

                                #endregion
                            }
                            else if (LoadCompleted == true)
                            {
                                #region already_connected

                                // write the commands to download
                                int tableType = 15; // default read table 15
                                // Connected and loaded: each pass reads one real-time table, whose
                                // number depends only on the product release. While LoadCompleted
                                // is false, a connected pass does nothing.
                                if (ProductInfo != null)
                                {
                                    if (ProductInfo.ProductReleaseID == (int)EnumHardwareReleaseType.ProductReleaseId150v850e1
                                        || ProductInfo.ProductReleaseID == (int)EnumHardwareReleaseType.ProductReleaseId200v850e1)
                                    {
                                        tableType = 17; // device is v850e1, read 17
                                    }
                                }

                                // A null or empty reply counts as a failed poll.
                                byte[] data = connectionFactory.ReadRealTimeTable(tableType);

                                if (data == null || data.Length == 0)
                                {
                                    // PollCounter holds the number of failed reads still
                                    // tolerated. Example: with MaxPollErrorCount 3, three empty
                                    // reads in a row each decrement the counter and reopen the
                                    // port; the fourth, with the counter at 0, declares the
                                    // connection lost.
                                    if (PollCounter <= 0)
                                    {
                                        #region connection_lost
                                        // All visible state, including DeviceConnectionLive, is
                                        // reset on the UI thread before the port is closed.
                                        this.Dispatcher.Invoke(() =>
                                            {
                                                DeviceConnectionLive = false;
                                                ResetRealtimeValues();
                                                ClearControlsToDefaults();
                                                SetConnectionImage("disconnected");
                                                connectionStatusLabel.Content = "Connection lost!";
                                            }
                                        );

                                        if (connectionFactory != null)
                                        {
                                            connectionFactory.Disconnect();
                                        }
                                        // With connectionFactory null, the next pass scans the
                                        // ports again, so a lost device is searched for
                                        // automatically.
                                        connectionFactory = null!;
                                        #endregion
                                    }
                                    else
                                    {
                                        // Reopen failures are swallowed here; the next empty read
                                        // decrements the counter again until it runs out.
                                        PollCounter--;
                                        Thread.Sleep(1);
                                        if (connectionFactory != null)
                                        {
                                            try
                                            {
                                                connectionFactory.Reopen();
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // While a map is opened offline, the polled data is ignored
                                    // and lastActiveConnectionTime is not refreshed.
                                    if (isMapOpenedOffline == false)
                                    {
                                        // Each answered poll marks the port as active, which keeps
                                        // the five-second lock release in the scan from firing
                                        // while the device responds.
                                        lastActiveConnectionTime = DateTime.Now;
                                        #region connection_successful
                                        // The tab's visibility is read through the Dispatcher
                                        // because this code runs on the connection thread.
                                        // Commands and real-time processing happen only while the
                                        // tester tab is shown; otherwise the data read is dropped.
                                        if (this.Dispatcher.Invoke(() => testerTabPage.Visibility) == Visibility.Visible)
                                        {
                                            // Each good read while the tab is visible restores the
                                            // full failed-poll allowance from the settings.
                                            PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));

                                            if (commands == null)
                                            {
                                                commands = new List<Command>();
                                            }

                                            // Queued commands take priority over the real-time
                                            // display. One command is sent per pass, and polled
                                            // data is processed only once the queue is empty.
                                            if (commands.Count > 0)
                                            {
                                                //write commands to ecu - only uploading writes to serial
                                                Command cmd = commands[0];

                                                if (cmd.Type == CommandType.FlashWrite)
                                                {
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        statusLabel.Content = "Saving...";
                                                    });
                                                }

                                                // Write the command to the device
                                                byte[] returnData = connectionFactory.WriteToSerial(cmd,ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
                                                

                                                // The write counts as acknowledged when the reply's
                                                // first byte equals the command's first data byte.
                                                if (returnData != null && returnData.Length > 0 && returnData[0] == commands[0].CommandData[0])
                                                {
                                                    #region perform_upload
                                                    if (cmd.Type == CommandType.FlashWrite)
                                                    {
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            statusLabel.Content = "Save was successful!";
                                                            SetConnectionImage("connected");
                                                        });
                                                    }
                                                    else
                                                    {                                                        
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            SetConnectionImage("pending");
                                                        });
                                                    }
                                                    #endregion

                                                    // Only an acknowledged command leaves the queue
                                                    // here; failed ones are handled in the else branch.
                                                    commands.RemoveAt(0);
                                                }
                                                else
                                                {
                                                    // A failed flash write is dropped instead of
                                                    // retried, and the user is told to save again.
                                                    if (cmd.Type == CommandType.FlashWrite)
                                                    {
                                                        commands.RemoveAt(0);
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            statusLabel.Content = "Save was not successful. Please try again.";
                                                        });
                                                    }
                                                    else
                                                    {
                                                        // Other failed commands go to the back of the queue
                                                        // with one more try recorded on the command.
                                                        this.Dispatcher.Invoke(() =>
                                                        {
                                                            SetConnectionImage("connected");
                                                            statusLabel.Content = "Write was not successful. Retrying...";
                                                        });
                                                        commands.RemoveAt(0);
                                                        cmd.Tries += 1;
                                                        // Once Tries goes past 10, the whole queue is
                                                        // discarded and a stop is requested, so the next
                                                        // pass runs the close branch and ends the thread.
                                                        if (cmd.Tries > 10)
                                                        {
                                                            commands = new List<Command>();

                                                            #region disconnect
                                                            BreakOutOfConnectionLoop = true;
                                                            ResetRealtimeValues();
                                                            this.Dispatcher.Invoke(() =>
                                                            {
                                                                SetConnectionImage("disconnected");
                                                            });

                                                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                                                            {
                                                                MessageBox.Show(Application.Current.MainWindow, "The write operation to the device was not successful after 10 tries. The device will now be disconnected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                            }));
                                                            #endregion
                                                        }
                                                        else
                                                        {
                                                            // The retry is sent on a later pass, after this
                                                            // pause and after any commands queued ahead of it.
                                                            Thread.Sleep(PortalCheckOfflineSeconds);
                                                            commands.Add(cmd);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // With nothing to send, the polled table goes to the
                                                // real-time display.
                                                ProcessRealTimeData(data);
                                            }

                                        }
                                        #endregion
                                    }
                                    
                                }
                                #endregion
                            }

                            #endregion
                        }
                        else
                        {
                            // Paused: the loop idles until the upload or write that set
                            // PauseDeviceConnectionThread clears it.
                            Thread.Sleep(PortalCheckOfflineSeconds);
                        }
                    }
                    catch (Exception ex)
                    {
                        #region handle_inner_exception
                        // Any failure within a pass is logged and the port is closed, and the loop
                        // continues after a pause.
                        TuningFactory.LogErrorThrottled("ConnectionDoWork.Loop", "Error in the device connection loop. The device will be disconnected. Error: " + ex.ToString());

                        if (connectionFactory != null)
                        {
                            connectionFactory.Disconnect();
                        }

                        Thread.Sleep(PortalCheckOfflineSeconds);
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the loop reach this handler, after which the thread ends.
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Marks the found device as connected and hands it to processResultsForDeviceFound on the
        /// UI thread. showOnlyDeviceInfo is true for version mismatches, for devices not allowed
        /// for this branding and for devices without a portal entry; false opens the full view.
        /// </summary>
        public void ContinueDeviceManagerOpen(Product newProductInfo, bool showOnlyDeviceInfo)
        {
            try
            {
                ProductInfo = newProductInfo;
                DeviceConnectionLive = true;
                // The connection starts with the full allowance of failed polls taken from the
                // settings.
                PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));
                // The hardware release list is refreshed for the branding's customer code before
                // the results are shown.
                this.ApplicationBranding.hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);

                // This method is called both from the connection thread and from code already on
                // the UI thread; in the latter case Invoke runs the delegate inline.
                this.Dispatcher.Invoke(() =>
                {
                    processResultsForDeviceFound(newProductInfo, showOnlyDeviceInfo);
                });
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Handler given to the upload/download dialog. It requests a stop, waits 200 ms, shows the
        /// disconnected image and then aborts ConnectionThread if one is set, clearing the
        /// reference afterwards.
        /// </summary>
        public void CloseApplicationConnectionDialog()
        {
            try
            {

                //close connection
                BreakOutOfConnectionLoop = true;
                // Gives the loop time to reach its close branch and disconnect the port before the
                // thread is aborted.
                Thread.Sleep(200);

                SetConnectionImage("disconnected");
                
                //abort the connection thread
                if (ConnectionThread != null)
                {
                    ConnectionThread.Abort();
                    Thread.Sleep(200);
                    ConnectionThread = null;
                }
                
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured closing the tuning window after the connection was lost.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
        #endregion        

        #region confirm_upload_download

        /// <summary>
        /// Shows the upload/download dialog modally while the device controller panel is visible.
        /// Any earlier dialog is closed first, so ConfirmUpDownDialog holds at most one instance.
        /// </summary>
        public void ShowUploadDownloadConfirm(bool read250, bool mapChanged, bool allowClone)
        {
            try
            {
                if(deviceControllerPanel.IsVisible == true)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (ConfirmUpDownDialog != null)
                        {
                            ConfirmUpDownDialog.Close();
                            ConfirmUpDownDialog = null!;
                        }

                        bool allowClassification = true;
                        bool allowSerialisation = true;
                        bool allowCalibrationCommands = true;
                        // Diagnostic and boot firmware programs get the dialog with
                        // classification, serialisation and calibration commands disabled.
                        if (ProductInfo!.FirmwareProgramNo == (int)EnumFirmwareProgramNo.Diag || ProductInfo.FirmwareProgramNo == (int)EnumFirmwareProgramNo.Boot
                            || ProductInfo.FirmwareProgramNo == (int)EnumFirmwareProgramNo.ProDiag || ProductInfo.FirmwareProgramNo == (int)EnumFirmwareProgramNo.ProBoot)
                        {
                            allowClassification = false;
                            allowSerialisation = false;
                            allowCalibrationCommands = false;
                        }

                        // The dialog receives this file's UploadConfirm, DownloadConfirm and
                        // CloseApplicationConnectionDialog, plus the window's clone, graph-save
                        // and reconnect handlers, as its actions.
                        ConfirmUpDownDialog = new UploadDownload(UploadConfirm, DownloadConfirm, CloseApplicationConnectionDialog, CloneDevice, DeviceOnlyGraphsSave, null, ReconnectDeviceAfterMapLoad, read250, ApplicationDataViewModel!.Language, mapChanged, allowClone, allowClassification, allowSerialisation, allowCalibrationCommands, false);
                        ConfirmUpDownDialog.Owner = this;
                        // ShowDialog blocks inside the Invoke until the dialog is closed.
                        ConfirmUpDownDialog.ShowDialog();
                    });
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        // upload function - to load the PC with the data in the ECU
        public void UploadConfirm(bool read250, bool mapChanged)
        {
            // Reads the device's current setup table into the window. PauseDeviceConnectionThread
            // stays set for the whole read and is cleared in the cleanup after the catch.
            try
            {
                // pause the connection thread, 
                // we need to take full control while the upload happens so that we don't interupt the upload use the serial port at the same time
                PauseDeviceConnectionThread = true;

                // Pending commands are dropped so that stale writes from the queue do not follow
                // the data read now.
                commands = new List<Command>();

                //show connected image
                this.Dispatcher.Invoke(() =>
                {
                    // Shows the connected image when the read is flagged read250 or the map
                    // changed, and the pending image otherwise.
                    if (read250 == true)
                    {
                        SetConnectionImage("connected");
                    }
                    else if (mapChanged == true)
                    {
                        SetConnectionImage("connected");
                    }
                    else
                    {
                        SetConnectionImage("pending");
                    }
                    statusLabel.Content = "Uploading to pc...";
                });

                // load product details
                if (ProductInfo != null)
                {
                    ProcessProductDetails(ProductInfo);
                }

                // Read the setup data table from the controller - device serial, customer, Device type, flash time / date, map details etc... NOT user values
                byte[] setupData = connectionFactory.ReadSetupDataTable();

                // A null or empty setup table leaves the window unchanged and only reports the
                // error.
                if (setupData != null && setupData.Length > 0)
                {
                    // reset / refresh the hardwareReleaseTypeList
                    this.ApplicationBranding.hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);

                    #region map_is_offline
                    if (isMapOpenedOffline)
                    {
                        // Loading from the device replaces any map opened offline, so the
                        // connection loop processes polled data again.
                        isMapOpenedOffline = false;
                    }

                    if (deviceControllerPanel.IsVisible == true)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            // LoadConnectedDeviceDetails runs on the UI thread because it fills
                            // the window's controls.
                            LoadConnectedDeviceDetails(setupData);
                        });
                    }
                    #endregion

                    // Dropping the dialog reference lets ShowUploadDownloadConfirm create a fresh
                    // dialog next time.
                    ConfirmUpDownDialog = null!;

                    Dispatcher.Invoke(() =>
                    {
                        statusLabel.Content = "Upload to pc complete!";
                    });
                }
                else
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured loading the new data to the PC. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }

            #region cleanup
            // resume the connection thread
            DeviceConnectionLive = connectionFactory != null;
            // Runs after the try and catch, so the connection thread resumes whether the upload
            // succeeded, failed or threw. DeviceConnectionLive is true while a device is connected.
            PauseDeviceConnectionThread = false;
            #endregion
        }

        // download function - to write the loaded map from the GUI to the device
        public void DownloadConfirm()
        {
            // Checks that the device still matches the loaded product, then starts FlashWrite on a
            // BackgroundWorker. The pause set here is cleared on each early return and in the
            // catch; otherwise it is cleared at the end of FlashWrite.
            try
            {
                // pause the connection thread so that we can write to the device
                PauseDeviceConnectionThread = true;

                // A plain flash write, unless the lock check below switches it to a clone write.
                CommandType cmdType = CommandType.FlashWrite;

                Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Saving...";
                });

                if (ProductInfo != null)
                {
                    // Read the product info data table - serial, product version, hardware type, serial
                    Product deviceProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));

                    // A different product release aborts the download outright.
                    if (deviceProductInfo.ProductReleaseID != ProductInfo.ProductReleaseID)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The product release does not match. Data will not be downloaded to device!", "Product Release", MessageBoxButton.OK, MessageBoxImage.Error);
                        PauseDeviceConnectionThread = false;
                        return;
                    }

                    // A different firmware program only asks for confirmation; answering No
                    // aborts.
                    if (deviceProductInfo.FirmwareProgramNo != ProductInfo.FirmwareProgramNo)
                    {
                        if (MessageBox.Show(Application.Current.MainWindow, "The program number differs. Please ensure all settings is correct when you save after the upload is complete. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            PauseDeviceConnectionThread = false;
                            return;
                        }
                    }

                    ProcessProductDetails(ProductInfo);
                }

                // read setup table from the device
                byte[] dllSetupData = connectionFactory.ReadSetupDataTable();


                // Three setup-table bytes are joined as decimal text, which equals "000" only when
                // all three are 0. Example: 0, 12, 0 gives "0120", so the device counts as locked.
                // A null or shorter table throws here and ends in the catch below.
                if ((dllSetupData[236].ToString() + dllSetupData[237].ToString() + dllSetupData[238].ToString()) != "000")
                {
                    if (MessageBox.Show(Application.Current.MainWindow, "The device is still locked. If you continue all maps will be overwritten with the uploading map. Are you sure you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    {
                        PauseDeviceConnectionThread = false;
                        return;
                    }
                    else
                    {
                        // A confirmed download to a locked device is sent as a clone write.
                        cmdType = CommandType.CloneWrite;
                    }
                }

                loadingPleaseWaitPanel.Visibility = Visibility.Visible;

                // Perform the write on a background thread with UI updates
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                // FlashWrite runs on the worker's thread, and WorkerCompleted runs when it
                // finishes.
                worker.DoWork += (obj, e) => FlashWrite(cmdType);
                worker.RunWorkerCompleted += WorkerCompleted;
                worker.RunWorkerAsync();

                // These lines run right after the worker is started, not after the write
                // completes.
                SetConnectionImage("connected");
                ConfirmUpDownDialog = null!;


            }
            catch (Exception ex)
            {
                PauseDeviceConnectionThread = false;
                Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Save was not successful. Please try again.";
                });
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds the setup table from SetupTableData with its three passwords set to 0 and
        /// writes it with the given command type. On acknowledgement it waits for the device to
        /// restart and reloads its tables. It runs on a worker thread, and UI work goes through the
        /// Dispatcher.
        /// </summary>
        public void FlashWrite(CommandType cmdType)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Saving...";
                    });

                // Pausing again and waiting 200 ms gives a loop pass that already got past its
                // pause check time to finish with the port.
                PauseDeviceConnectionThread = true;
                System.Threading.Thread.Sleep(200);



                // Important: form the byte array, then instatiate it again - this way the table checksum calcuation will recalculate for this writing to flash
                SetupTable deviceDetailsSetupTable = DeviceMethods.ReadSetupTableFromByte(SetupTableData);

                // the passwords are cleared before writing to the device
                deviceDetailsSetupTable.Password1 = 0;
                deviceDetailsSetupTable.Password2 = 0;
                deviceDetailsSetupTable.Password3 = 0;

                byte[] deviceSetupTableData = DeviceMethods.CreateSetupTableByteArray(deviceDetailsSetupTable, false);

                // write the setup table
                Command cmd = new Command(cmdType, deviceSetupTableData);
                byte[] returnData = connectionFactory.WriteToSerial(cmd,ApplicationDataViewModel.BluetoothDevice,ApplicationDataViewModel.BluetoothDeviceDelay);

                // Uses the same acknowledgement rule as the connection loop: the reply's first
                // byte must equal the command's first data byte.
                if (returnData != null && returnData.Length > 0 && returnData[0] == cmd.CommandData[0])
                {
                    // All the follow-up reads below run inside this Invoke, on the UI thread.
                    this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Loading, Please wait...";

                        statusLabel.Content = "Save was successful.";

                        // clear all commands
                        commands.Clear();

                        #region wait_for_device_restart
                        // read product table if the write was successful, the device restarts and we need to wait for the restart (probably upto 10s) - loop until we get a product table back from the device
                        byte[]? productTableData = null;
                        // If the deadline passes with no product table, the code still goes on to
                        // read the setup table.
                        DateTime breakout = DateTime.Now.AddSeconds(10);
                        while (DateTime.Now < breakout)
                        {
                            productTableData = connectionFactory.ReadProductTable();
                            if (productTableData != null && productTableData.Length > 0)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                        }
                        #endregion

                        // update and store new setup data
                        byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();

                        // Only a non-empty setup table refreshes ProductInfo and the details;
                        // otherwise an error is shown.
                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                if (ProductInfo != null)
                                {
                                    // ProductInfo is replaced with a fresh read only when one was
                                    // already loaded.
                                    ProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArray(SharedDeviceMethods.ReadProductInfoData(connectionFactory));
                                    ProcessProductDetails(ProductInfo);
                                }

                                LoadConnectedDeviceDetails(deviceNewSetupData);
                                
                                SetScreenAccess();
                            });

                            // show success message
                            if (cmdType == CommandType.DeviceSerialisation)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device was serialised successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.DeviceClassification)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.FlashWrite && isMapOpenedOffline)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else if (cmdType == CommandType.CloneWrite && isMapOpenedOffline)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The map was cloned successfully to the device.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            SetConnectionImage("connected");
                        }
                        else
                        {
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        //restore connection to green for connected
                        SetConnectionImage("connected");
                        //reset mapOpenedOffline flag
                        isMapOpenedOffline = false;
                        // Clearing the offline flag and map path lets the connection loop process
                        // polled data again.
                        mapPathDetail = "";

                        

                    }
                    );
                }
                else
                {
                    // A missing or wrong acknowledgement leaves the device tables unread and shows
                    // the pending image.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again or if this message continues to show, increase the flash write interval time in your settings!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        statusLabel.Content = "Save was not successful. Please try again.";
                        SetConnectionImage("pending");
                    });
                }

            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            // Runs after success, failure or a caught exception, so the connection loop resumes
            // with the device marked live.
            DeviceConnectionLive = true;
            PauseDeviceConnectionThread = false;
        }

        #endregion
    }
}
