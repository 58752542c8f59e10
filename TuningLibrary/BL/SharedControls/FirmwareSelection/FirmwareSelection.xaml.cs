using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TuningLibrary.BL.SharedControls.FirmwareSelection
{
    using TuningLibrary.BL.Entities.Portal;
    using TuningLibrary.BL.Entities.Product;
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.Methods;

    /// <summary>
    /// Lists the portal's firmware files for the device's hardware release, within its locks, and hands back the chosen one.
    /// </summary>
    public partial class FirmwareSelection : Window
    {
        #region Fields
        private readonly string listURL;
        private readonly string apiKey;
        private readonly string authKey;
        private readonly byte firmwareTypeLocked;
        private readonly byte firmwareNumberLocked;
        private readonly Action<string, bool> onSelected;
        private readonly Action onClose;
        private bool selected;
        #endregion

        public FirmwareSelection(string tunerName, int hardwareReleaseID, Action<string, bool> onSelected, byte firmwareTypeLocked, byte firmwareNumberLocked, Action onClose, int firmwareProgramNo, Product product, Device device, string portalURL, string apiKey, string authKey)
        {
            InitializeComponent();
            this.onSelected = onSelected;
            this.onClose = onClose;
            this.firmwareTypeLocked = firmwareTypeLocked;
            this.firmwareNumberLocked = firmwareNumberLocked;
            this.apiKey = apiKey;
            this.authKey = authKey;
            listURL = portalURL + "/softwarecontroller/listFirmwareFiles/" + hardwareReleaseID;
            Title = tunerName + " Firmware Selection";
            headerText.Text = "Device " + (product == null ? "" : product.CalculatedSerialNo) + ", current firmware program " + firmwareProgramNo + ". Choose the firmware to load:";
        }

        #region Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, args) => args.Result = SharedDeviceMethods.ListPortalFiles(listURL, apiKey, authKey, firmwareTypeLocked, firmwareNumberLocked);
            worker.RunWorkerCompleted += (s, args) =>
            {
                List<SharedDeviceMethods.PortalFile> files = args.Error == null ? args.Result as List<SharedDeviceMethods.PortalFile> : null;
                filesListBox.ItemsSource = files;
                statusText.Text = files == null ? "The portal could not be reached." : files.Count == 0 ? "No firmware files are available for this device." : files.Count + " firmware file(s).";
            };
            worker.RunWorkerAsync();
        }

        private void filesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            loadButton.IsEnabled = filesListBox.SelectedItem != null;
        }

        private void loadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SharedDeviceMethods.PortalFile file = filesListBox.SelectedItem as SharedDeviceMethods.PortalFile;
                if (file == null)
                {
                    return;
                }
                // The caller takes over from here; onClose is for a selection that was cancelled.
                selected = true;
                Close();
                onSelected(file.URL, file.BlockAfterLoad);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!selected)
            {
                onClose();
            }
        }
        #endregion
    }
}
