/*
 * Builds the portal's startup-map list address for one hardware release, fetches that list on a
 * background worker once the window loads, and shows it with a one-line status. Picking a row
 * enables Open. Open closes the window first and then passes the chosen map's URL and file name to
 * the callback, so the callback runs with this window already gone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TuningLibrary.BL.SharedControls.StartupMapsSelection
{
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.Methods;

    /// <summary>
    /// Lists the portal's startup maps for the device's hardware release, within its locks, and hands back the chosen one.
    /// </summary>
    public partial class StartupMapsSelection : Window
    {
        #region Fields
        /// <summary>
        /// Fixed at construction. The portal setting is trimmed of trailing slashes, so a setting
        /// ending in "/" gives the same address as one without.
        /// </summary>
        private readonly string listURL;
        private readonly byte firmwareTypeLocked;
        private readonly byte firmwareNumberLocked;
        private readonly Action<string, string> onSelected;
        #endregion

        public StartupMapsSelection(string tunerName, int hardwareReleaseID, Action<string, string> onSelected, byte firmwareTypeLocked, byte firmwareNumberLocked, string softwareVersion, string applicationName, string hardwareReleaseDescription)
        {
            InitializeComponent();
            this.onSelected = onSelected;
            this.firmwareTypeLocked = firmwareTypeLocked;
            this.firmwareNumberLocked = firmwareNumberLocked;
            // Not handed the portal's address: it is the same setting Branding reads.
            listURL = ConfigurationMethods.RetrieveSettings("PortalURL", TypeCode.String).TrimEnd('/') + "/softwarecontroller/listStartupMaps/" + hardwareReleaseID;
            Title = tunerName + " " + applicationName + " V" + softwareVersion + " - Startup Maps";
            headerText.Text = "Startup maps for " + hardwareReleaseDescription + ". Choose the map to open:";
        }

        #region Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BackgroundWorker worker = new BackgroundWorker();
            // Runs off the UI thread and touches only the readonly fields, never a control.
            worker.DoWork += (s, args) => args.Result = SharedDeviceMethods.ListPortalFiles(listURL, "", "", firmwareTypeLocked, firmwareNumberLocked);
            worker.RunWorkerCompleted += (s, args) =>
            {
                // Reading args.Result after DoWork threw would rethrow, so Error is checked first.
                // Both a failure and a result that isn't a list become null.
                List<SharedDeviceMethods.PortalFile> maps = args.Error == null ? args.Result as List<SharedDeviceMethods.PortalFile> : null;
                mapsListBox.ItemsSource = maps;
                // Three cases: null means unreachable, an empty list means no maps, otherwise the
                // count is shown, e.g. "3 startup map(s)."
                statusText.Text = maps == null ? "The portal could not be reached." : maps.Count == 0 ? "No startup maps are available for this device." : maps.Count + " startup map(s).";
            };
            worker.RunWorkerAsync();
        }

        private void mapsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            openButton.IsEnabled = mapsListBox.SelectedItem != null;
        }

        private void openButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SharedDeviceMethods.PortalFile map = mapsListBox.SelectedItem as SharedDeviceMethods.PortalFile;
                if (map != null)
                {
                    // Any exception from the callback is caught and logged, so it never reaches
                    // the button's caller.
                    Close();
                    onSelected(map.URL, map.FileName);
                }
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
        #endregion
    }
}
