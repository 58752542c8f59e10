/*
 * Handles the dispatch side of the main window: serialising a connected device over the controller
 * link and then marking it dispatched on the portal, listing and dispatching a manufacturer's
 * dispatch group, and starting a graphs-only save. Device serialisation edits three bytes of the
 * cached setup table by hardware release, frames the table with a leading byte and sends it, and
 * calls the portal only when the reply's first byte matches the command's first byte. Group
 * dispatch runs as button click, group refresh, confirmation dialog, printed report, then a
 * background worker that posts to the portal. Long steps set PauseDeviceConnectionThread, and UI
 * changes go through Dispatcher.Invoke so they can run off the UI thread.
 */
using DeviceManager.WPF.Controls.Confirmation;
using DeviceManager.WPF.Controls.DispatchControl;
using DeviceManager.WPF.Entities;
using DeviceManager.WPF.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TuningLibrary.BL;
using TuningLibrary.BL.Classes;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.Security;
using TuningLibrary.BL.Enum.Portal;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Factories;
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
        /// Serialises the connected device and, if the device accepts it, tells the portal the
        /// device is dispatched. The reply is checked before the portal is called, so the portal is
        /// never told about a device whose write failed. Every outcome ends in a message box, and
        /// an exception at any step, including a failed HTTP call, is logged and shown as a
        /// connectivity error.
        /// </summary>
        public void PerformDispatchToTalvaTraTask()
        {
            try
            {
                // Sets the pause flag and then waits 200 ms before the serial exchange begins. The
                // flag is cleared after both the try and the catch, so it is reset whether
                // serialisation succeeds, fails or throws.
                PauseDeviceConnectionThread = true;
                Thread.Sleep(200);
                #region On Run Serialization
                // The setup table is read from the device only once and then kept in the field.
                // Later calls reuse it, and because the switch below edits the array in place, the
                // patched bytes stay in the field after this call.
                if (this.SetupTableData == null && connectionFactory != null)
                {
                    this.SetupTableData = connectionFactory.ReadSetupDataTable();
                }
                if (this.SetupTableData != null)
                {
                    // Each listed hardware release writes its own values to indices 13, 63 and 102
                    // of the table. An ID that matches no case leaves the table unchanged, and it
                    // is still sent.
                    switch (ProductInfo.CalculatedHardwareReleaseID)
                    {
                        case 40:
                            SetupTableData[13] = 99;
                            SetupTableData[63] = 1;
                            SetupTableData[102] = 53;
                            break;
                        case HardwareReleaseIDs.T1:
                            SetupTableData[13] = 33;
                            SetupTableData[63] = 56;
                            SetupTableData[102] = 11;
                            break;
                        case HardwareReleaseIDs.V5:
                            SetupTableData[13] = 5;
                            SetupTableData[63] = 27;
                            SetupTableData[102] = 84;
                            break;
                        case HardwareReleaseIDs.M500:
                            SetupTableData[13] = 12;
                            SetupTableData[63] = 19;
                            SetupTableData[102] = 90;
                            break;
                        case HardwareReleaseIDs.P950:
                            SetupTableData[13] = 85;
                            SetupTableData[63] = 12;
                            SetupTableData[102] = 65;
                            break;
                        case HardwareReleaseIDs.M600:
                            SetupTableData[13] = 15;
                            SetupTableData[63] = 1;
                            SetupTableData[102] = 48;
                            break;
                        case HardwareReleaseIDs.MT300:
                            SetupTableData[13] = 36;
                            SetupTableData[63] = 77;
                            SetupTableData[102] = 3;
                            break;
                        case HardwareReleaseIDs.MXsport:
                            SetupTableData[13] = 82;
                            SetupTableData[63] = 89;
                            SetupTableData[102] = 20;
                            break;
                        case HardwareReleaseIDs.Santiago:
                            SetupTableData[13] = 44;
                            SetupTableData[63] = 30;
                            SetupTableData[102] = 9;
                            break;
                        case HardwareReleaseIDs.Panther:
                            SetupTableData[13] = 9;
                            SetupTableData[63] = 2;
                            SetupTableData[102] = 57;
                            break;
                        case HardwareReleaseIDs.OZ:
                            SetupTableData[13] = 75;
                            SetupTableData[63] = 61;
                            SetupTableData[102] = 16;
                            break;
                        case HardwareReleaseIDs.OTA:
                            SetupTableData[13] = 22;
                            SetupTableData[63] = 1;
                            SetupTableData[102] = 99;
                            break;
                        case HardwareReleaseIDs.NE5:
                            SetupTableData[13] = 54;
                            SetupTableData[63] = 30;
                            SetupTableData[102] = 28;
                            break;
                        case HardwareReleaseIDs.EEF:
                            SetupTableData[13] = 82;
                            SetupTableData[63] = 3;
                            SetupTableData[102] = 97;
                            break;
                        case HardwareReleaseIDs.EES:
                            SetupTableData[13] = 19;
                            SetupTableData[63] = 6;
                            SetupTableData[102] = 87;
                            break;
                        case HardwareReleaseIDs.MD500:
                            SetupTableData[13] = 55;
                            SetupTableData[63] = 29;
                            SetupTableData[102] = 88;
                            break;
                        case HardwareReleaseIDs.ET:
                            SetupTableData[13] = 59;
                            SetupTableData[63] = 201;
                            SetupTableData[102] = 187;
                            break;
                        case HardwareReleaseIDs.ER:
                            SetupTableData[13] = 55;
                            SetupTableData[63] = 69;
                            SetupTableData[102] = 1;
                            break;
                        case HardwareReleaseIDs.TC:
                            SetupTableData[13] = 15;
                            SetupTableData[63] = 98;
                            SetupTableData[102] = 199;
                            break;
                        case HardwareReleaseIDs.NT9:
                            SetupTableData[13] = 16;
                            SetupTableData[63] = 8;
                            SetupTableData[102] = 162;
                            break;
                        case HardwareReleaseIDs.NB9:
                            SetupTableData[13] = 69;
                            SetupTableData[63] = 12;
                            SetupTableData[102] = 4;
                            break;
                        case HardwareReleaseIDs.EY:
                            SetupTableData[13] = 56;
                            SetupTableData[63] = 42;
                            SetupTableData[102] = 97;
                            break;
                        case HardwareReleaseIDs.EG:
                            SetupTableData[13] = 3;
                            SetupTableData[63] = 9;
                            SetupTableData[102] = 55;
                            break;
                        case HardwareReleaseIDs.OG:
                            SetupTableData[13] = 18;
                            SetupTableData[63] = 99;
                            SetupTableData[102] = 129;
                            break;
                        case HardwareReleaseIDs.MG:
                            SetupTableData[13] = 11;
                            SetupTableData[63] = 148;
                            SetupTableData[102] = 99;
                            break;
                        case HardwareReleaseIDs.EA:
                            SetupTableData[13] = 98;
                            SetupTableData[63] = 199;
                            SetupTableData[102] = 18;
                            break;
                        case HardwareReleaseIDs.CA:
                            SetupTableData[13] = 87;
                            SetupTableData[63] = 49;
                            SetupTableData[102] = 201;
                            break;
                        case HardwareReleaseIDs.SC:
                            SetupTableData[13] = 51;
                            SetupTableData[63] = 18;
                            SetupTableData[102] = 237;
                            break;
                        case HardwareReleaseIDs.BC:
                            SetupTableData[13] = 50;
                            SetupTableData[63] = 17;
                            SetupTableData[102] = 99;
                            break;
                        case 30:
                            SetupTableData[13] = 8;
                            SetupTableData[63] = 76;
                            SetupTableData[102] = 32;
                            break;
                    }
                    // Builds a frame one byte longer than the table, with the table copied from
                    // index 1. For a 128-byte table the frame is 129 bytes: frame[1..128] hold
                    // table[0..127], frame[127] is then overwritten with PortalCheckOnlineSeconds,
                    // and frame[0] becomes 251.
                    var tableData = new byte[SetupTableData.Length + 1];
                    SetupTableData.CopyTo(tableData, 1);
                    tableData[tableData.Length - 2] = DeviceManager.WPF.MainWindow.PortalCheckOnlineSeconds;
                    tableData[0] = 251;
                    // Invoke blocks until the UI thread has updated the text, so the status shows
                    // before the serial write begins.
                    this.Dispatcher.Invoke(() =>
                    {
                        loadingPleaseWaitPanelText.Text = "Device serialization in progress...";
                    });
                    // The write uses the Bluetooth device and delay held in the view model. A null
                    // or empty reply is treated as a failed save.
                    Command DeviceSerialisation = new Command(CommandType.DeviceSerialisation, tableData);
                    // Dispatch data via controller
                    byte[] serialisationData = connectionFactory.WriteToSerial(DeviceSerialisation, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                    // Check if dispatch was successful
                    if (serialisationData != null && serialisationData.Length > 0)
                    {
                        // The device must echo the first byte of the command data as its first
                        // reply byte. Any other value means the device did not accept the
                        // serialisation, and the portal is not called.
                        if (serialisationData[0] == DeviceSerialisation.CommandData[0])
                        {
                            // The request body is built as a dynamic object, so the JSON property
                            // names are exactly these member names: DeviceID, MemberID, BatchNo
                            // and SoftwareDetails.
                            dynamic markDeviceAsSerialised = new ExpandoObject();
                            markDeviceAsSerialised.DeviceID = ConnectedDeviceDetails.DeviceID;
                            markDeviceAsSerialised.MemberID = SessionMember.MemberID;
                            markDeviceAsSerialised.BatchNo = sessionBatchNo;
                            // The version text is built by plain concatenation. For example, tuner
                            // name "X", release 2, change set 15 and development suffix "b" give
                            // "X Device Manager V2.15b".
                            markDeviceAsSerialised.SoftwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo + DevelopmentNo;

                            string SerializedobjectData = JsonConvert.SerializeObject(markDeviceAsSerialised);

                            // Every portal call here sends the app key as an "apikey" header and a
                            // Basic authorization header. GetResponse throws on a non-success HTTP
                            // status, so such a status lands in the outer catch, not in the else
                            // branch below.
                            HttpWebRequest httpWebRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/markDeviceAsDispatch") as HttpWebRequest;
                            httpWebRequest.ContentType = "application/json";
                            httpWebRequest.Headers.Add("apikey", appAPIKey);
                            httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                            httpWebRequest.Method = "POST";

                            // The request body must be written and its stream disposed before
                            // GetResponse is called. Disposing the writer closes the request
                            // stream, and that completes the upload.
                            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                            {
                                streamWriter.Write(SerializedobjectData);
                            }

                            using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                var result = streamReader.ReadToEnd();
                                ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(result);

                                // Success is whatever the portal's ResponseDTO reports. On
                                // failure, the portal's own message is shown to the user.
                                if (resultData.Success)
                                {
                                    // Clears queued commands and then reloads the device details
                                    // with the calculated serial, board serial and release ID.
                                    // Screen access is recomputed afterwards because the device's
                                    // dispatch state on the portal has changed.
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        loadingPleaseWaitPanelText.Text = "Confirming device data...";
                                        this.commands.Clear();

                                        // Get Device details
                                        this.GetConnectedDeviceDetails(this.ProductInfo.CalculatedSerialNo, this.ProductInfo.CalculatedBoardSerialNo, this.ProductInfo.CalculatedHardwareReleaseID, false);
                                        // Determine screen areas the user may access...
                                        this.SetScreenAccess();

                                        MessageBox.Show(Application.Current.MainWindow, "The device was marked as accepted!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                        SetConnectionImage("connected");
                                    });
                                }
                                else
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        MessageBox.Show(Application.Current.MainWindow, resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    });
                                }
                            }
                        }
                        else
                        {
                            // The reply was not empty, but its first byte did not match, so the
                            // device rejected or garbled the command. The connection image is set
                            // back to connected so the user can try again.
                            this.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                                SetConnectionImage("connected");
                            });
                        }
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                            SetConnectionImage("connected");
                        });
                    }
                }
                else
                {
                    // Reached when the setup table is still null, either because there was no
                    // connection factory or because the read returned nothing.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Setup table did not return data. Please try again!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        SetConnectionImage("connected");
                    });
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Log Error
                TuningFactory.LogError(ex.ToString());
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the device to TalvaTra. Please ensure that your internet connection is working and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
            PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Loads the session member's current dispatch group from the portal and updates the info
        /// row, the group button and SessionManGroupData. It only does this for manufacturer
        /// members; for anyone else nothing changes, including any group data already held. Callers
        /// check SessionManGroupData afterwards, so it must be null whenever no usable group was
        /// found. It touches controls directly, so it must run on the UI thread.
        /// </summary>
        public void ListManufacturerDispatchGroupData()
        {
            try
            {
                if (this.SessionMember != null && this.SessionMember.MemberTypeID == (int)AccessLevelType.Manufacturer)
                {
                    // A row height of 22 shows the info row, which is only done for manufacturers.
                    dispatchGroupInfoRow.Height = new GridLength(22);

                    using (var webClient = new System.Net.WebClient())
                    {
                        webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        webClient.Headers.Add("apikey", appAPIKey);
                        webClient.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                        // The member ID is the last path segment of the URL. Any exception below,
                        // such as a network error or bad JSON, clears SessionManGroupData and
                        // shows "Not detected".
                        var json = webClient.DownloadString(new Uri(ApplicationBranding.PortalURL + "/softwarecontroller/listManufacturerDispatchGroupDetails/" + this.SessionMember.MemberID.ToString()));
                        // An empty or whitespace-only reply counts as no group. The button's
                        // visibility is then left as it was, and only the label and the data are
                        // reset.
                        if (json != null && json.Trim() != "")
                        {
                            this.SessionManGroupData = JsonConvert.DeserializeObject<Entities.ManufacturerDispatchGroup.ManufacturerDispatchGroupDeviceManagerDTO>(json);
                            if (this.SessionManGroupData.DeviceSerialNumbers != null)
                            {
                                // The dispatch button shows only when the group has at least one
                                // device serial number.
                                if (this.SessionManGroupData.DeviceSerialNumbers.Count > 0)
                                {
                                    dispatchGroupButton.Visibility = System.Windows.Visibility.Visible;
                                }
                                else
                                {
                                    dispatchGroupButton.Visibility = System.Windows.Visibility.Collapsed;
                                }

                                // A batch number of "0" means no batch is set. For example, batch
                                // "0", group 7 and three serial numbers give "Batch No: NOT SET,
                                // Group ID: 7, Device Count: 3".
                                if (this.sessionBatchNo == "0")
                                {
                                    dispatchGroupInfoLabel.Content = "Batch No: NOT SET, Group ID: " + this.SessionManGroupData.ManufacturerDispatchGroupID + ", Device Count: " + this.SessionManGroupData.DeviceSerialNumbers.Count;
                                }
                                else
                                {
                                    dispatchGroupInfoLabel.Content = "Batch No: " + this.sessionBatchNo + ", Group ID: " + this.SessionManGroupData.ManufacturerDispatchGroupID + ", Device Count: " + this.SessionManGroupData.DeviceSerialNumbers.Count;
                                }
                            }
                            else
                            {
                                // A group with no serial list is treated as not found.
                                dispatchGroupInfoLabel.Content = "Not detected";
                                this.SessionManGroupData = null;
                            }
                        }
                        else
                        {
                            dispatchGroupInfoLabel.Content = "Not detected";
                            this.SessionManGroupData = null;
                        }
                    }
                }
            }
            catch
            {
                dispatchGroupInfoLabel.Content = "Not detected";
                this.SessionManGroupData = null;
            }
        }

        /// <summary>
        /// Reloads the group before asking, so the count in the prompt and the check below use
        /// fresh portal data and not what was loaded earlier.
        /// </summary>
        private void DispatchGroupButton_Click(object sender, RoutedEventArgs e)
        {
            this.ListManufacturerDispatchGroupData();

            // Checks the refreshed data again. If the reload cleared the group or it now has no
            // devices, nothing is shown. The manufacturer check is repeated because a
            // non-manufacturer reload leaves old data in place.
            if (this.SessionManGroupData != null && this.SessionManGroupData.DeviceSerialNumbers != null && this.SessionManGroupData.DeviceSerialNumbers.Count > 0)
            {
                if (this.SessionMember != null && this.SessionMember.MemberTypeID == (int)AccessLevelType.Manufacturer)
                {
                    string headerText = "Confrimation";
                    string confirmationText = "You are about to dispatch the current group devices to TalvaTra. Please ensure that all devices (Total devices: " + this.SessionManGroupData.DeviceSerialNumbers.Count + ") are present in the box and that the printed sheets corresponds with the devices in the box. Are you sure you want to continue?";
                    // SendManufacturerDispatchGroup is handed to the dialog as its action.
                    // ShowDialog is modal and owned by this window, so the click handler waits
                    // until the dialog closes.
                    Confirmation confirmation = new Confirmation(headerText, confirmationText, SendManufacturerDispatchGroup);
                    confirmation.Owner = this;
                    confirmation.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Prints a list of the group's serial numbers and, only if the user accepts the print
        /// dialog, starts a background worker that tells the portal the group is dispatched.
        /// Cancelling the print dialog dispatches nothing, so a dispatched group always has a
        /// printed sheet. It reads SessionManGroupData, so it relies on the click handler's refresh
        /// having left a non-null group.
        /// </summary>
        private void SendManufacturerDispatchGroup()
        {
            try
            {
                // Shows the wait panel before the report is built. The cancel and error paths
                // below hide it again.
                this.Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Dispatching Group...";
                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;
                });

                FlowDocument fd = new FlowDocument();
                // The logo is loaded as a pack URI resource of the DeviceManager.WPF assembly and
                // shown 250 units wide.
                ImageSource reportLogoSource = new BitmapImage(new Uri("pack://application:,,,/DeviceManager.WPF;component/Resources/ReportLogo.png"));
                Image reportLogo = new Image();
                reportLogo.Source = reportLogoSource;
                reportLogo.Width = 250;
                fd.Blocks.Add(new BlockUIContainer(reportLogo));
                fd.Blocks.Add(new Paragraph(new Run("The follow device serial numbers must included in this dispatch order to TalvaTra:")));
                // Numbering starts at 1, so three serials print as "1. …", "2. …" and "3. …",
                // followed by the total and the serialising member's name.
                int count = 1;
                foreach (string dataLine in this.SessionManGroupData.DeviceSerialNumbers)
                {
                    fd.Blocks.Add(new Paragraph(new Run(count.ToString() + ". " + dataLine.ToString())));
                    count++;
                }

                fd.Blocks.Add(new Paragraph(new Run("==========================================================================")));
                fd.Blocks.Add(new Paragraph(new Run("Total Devices: " + this.SessionManGroupData.DeviceSerialNumbers.Count)));
                fd.Blocks.Add(new Paragraph(new Run("Member (Serialiser): " + this.SessionMember.FirstName + " " + this.SessionMember.LastName)));
                fd.FontFamily = new FontFamily("Calibri");
                fd.TextAlignment = TextAlignment.Left;
                fd.FontSize = 10;
                fd.Name = "FlowDoc";
                fd.PagePadding = new Thickness(25, 25, 25, 25);

                IDocumentPaginatorSource idpSource = fd;
                PrintDialog printDialog = new PrintDialog();

                if (printDialog.ShowDialog() == true)
                {
                    // Page size and column width are set after the dialog closes so that they use
                    // the chosen printer's ticket. Setting ColumnWidth to the printable width
                    // keeps the document to one column per page.
                    printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                    fd.PagePadding = new Thickness(25, 25, 25, 25);
                    fd.ColumnGap = 0;
                    fd.ColumnWidth = printDialog.PrintableAreaWidth;
                    printDialog.PrintDocument(idpSource.DocumentPaginator, "Printing...");

                    // The portal call runs on a worker thread so printing and the UI are not
                    // blocked. Completion goes to the shared WorkerCompleted handler.
                    BackgroundWorker dispatchGroupWorker = new BackgroundWorker();
                    dispatchGroupWorker.WorkerReportsProgress = true;
                    dispatchGroupWorker.DoWork += new DoWorkEventHandler(
                    delegate (object obj, DoWorkEventArgs e)
                    {
                        SendManufacturerDispatchGroupTask();
                    });
                    dispatchGroupWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                    dispatchGroupWorker.RunWorkerAsync();
                }
                else
                {
                    // The user cancelled printing, so the group is left undispatched and the wait
                    // panel is hidden.
                    this.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, "The group was not dispatched. Please print the report to dispatch the selected group!", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);
                        loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Collapsed;
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors while building or printing the report are caught here. An exception
                // thrown inside the worker is not, because BackgroundWorker passes it to the
                // completed handler.
                this.Dispatcher.Invoke(() =>
                {
                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Collapsed;
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the group.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });

                // Log Error
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Posts the dispatch request for the member's current group. The body carries only the
        /// member ID and the software details, not the serial list, so the portal works out which
        /// group to dispatch from the member. It runs on the worker thread, so every UI step,
        /// including the group refresh, goes through Dispatcher.Invoke.
        /// </summary>
        public void SendManufacturerDispatchGroupTask()
        {
            try
            {
                // The JSON property names come from these dynamic members and are camel-cased here
                // ("memberID", "softwareDetails"), unlike the PascalCase names in the device
                // serialisation body.
                dynamic sendManufacturerDispatchGroup = new ExpandoObject();
                sendManufacturerDispatchGroup.memberID = this.SessionMember.MemberID;
                sendManufacturerDispatchGroup.softwareDetails = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo + DevelopmentNo;

                string SerializedobjectData = JsonConvert.SerializeObject(sendManufacturerDispatchGroup);

                HttpWebRequest httpWebRequest = WebRequest.Create(ApplicationBranding.PortalURL + "/softwarecontroller/sendManufacturerDispatchGroup") as HttpWebRequest;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("apikey", appAPIKey);
                httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + appAuthKey);
                httpWebRequest.Method = "POST";

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(SerializedobjectData);
                }

                // A non-success HTTP status throws from GetResponse and goes to the catch below,
                // which shows the generic group error.
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    ResponseDTO resultData = JsonConvert.DeserializeObject<ResponseDTO>(result);

                    // The whole result is handled inside one Invoke, because
                    // ListManufacturerDispatchGroupData and the device refresh change controls.
                    this.Dispatcher.Invoke(() =>
                    {
                        // On success it reloads the group data, so the label, the button and
                        // SessionManGroupData show whatever group the portal returns now. The
                        // device details are reloaded only when a device's product info is
                        // present, and screen access is recomputed in either case.
                        if (resultData.Success)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The group was successfully marked as dispatched.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                            // Devices on group
                            this.ListManufacturerDispatchGroupData();

                            // Get Device details
                            if (this.ProductInfo != null)
                            {
                                this.GetConnectedDeviceDetails(this.ProductInfo.CalculatedSerialNo, this.ProductInfo.CalculatedBoardSerialNo, this.ProductInfo.CalculatedHardwareReleaseID, false);
                            }
                            // Determine screen areas the user may access...
                            this.SetScreenAccess();
                        }
                        else
                        {
                            // Show group dispatcher screen
                            dispatchWindow?.Show();

                            // The portal's reason is added to the error text. The dispatch window
                            // is shown first, if one exists, so the user can work on the group
                            // again.
                            MessageBox.Show(Application.Current.MainWindow, "The was not dispathed successfully. Please try again! Reason: " + resultData.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured dispatching the group.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });

                // Log Error
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Starts a graphs-only save on a background worker, which runs
        /// DeviceOnlyGraphsSaveOperation. It sets the pause flag and shows the wait panel before
        /// the worker starts. On the normal path this method returns with the flag still set; only
        /// the catch here clears it.
        /// </summary>
        public void DeviceOnlyGraphsSave()
        {
            try
            {
                #region Pause normal background tasks
                PauseDeviceConnectionThread = true;
                // Waits 250 ms after setting the pause flag before the save is queued.
                Thread.Sleep(250);
                #endregion
                // The label and panel are updated through Invoke so this method can also be called
                // from a non-UI thread.
                this.Dispatcher.Invoke(() =>
                {
                    statusLabel.Content = "Saving device graphs only...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                });

                BackgroundWorker graphsSaveWorker = new BackgroundWorker();
                graphsSaveWorker.DoWork += new DoWorkEventHandler(
                delegate (object obj, DoWorkEventArgs e)
                {
                    DeviceOnlyGraphsSaveOperation();
                });
                // An exception inside DeviceOnlyGraphsSaveOperation does not reach this try.
                // BackgroundWorker passes it to the shared WorkerCompleted handler in its event
                // arguments.
                graphsSaveWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                graphsSaveWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Only failures while setting up the worker land here. The pause flag is cleared
                // because no worker was started to continue the work.
                PauseDeviceConnectionThread = false;
                // Log Error
                TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
