/*
 * Shows the current batch number, with "0" shown as blank. OK rejects an empty or "0" entry, then
 * closes the window and passes the trimmed number together with the dispatchDevice flag, unchanged
 * from construction. A failed icon lookup is logged and leaves the window usable.
 */
using System;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.Batch
{
    /// <summary>
    /// Asks for the session's batch number and hands it back with the dispatch request it was opened with.
    /// </summary>
    public partial class Batch : Window
    {
        #region Fields
        private readonly Action<string, bool> onBatchSet;
        /// <summary>
        /// Not used by this window except to pass it back through onBatchSet.
        /// </summary>
        private readonly bool dispatchDevice;
        #endregion

        #region Constructor
        public Batch(Action<string, bool> onBatchSet, int customerCode, string currentBatchNo, bool dispatchDevice)
        {
            this.onBatchSet = onBatchSet;
            this.dispatchDevice = dispatchDevice;
            InitializeComponent();
            // "0" means no batch number is set yet.
            batchNoTextBox.Text = currentBatchNo == "0" ? "" : currentBatchNo;
            try
            {
                Icon = SharedDeviceMethods.GetTunerIcon(customerCode);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        #region Set Batch
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string batchNo = batchNoTextBox.Text.Trim();
            // Input is trimmed first, so whitespace counts as empty, and " 0 " becomes "0" and is
            // rejected like an unset batch.
            if (batchNo == "" || batchNo == "0")
            {
                MessageBox.Show(this, "Please enter a batch number.", "Batch number", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            Close();
            onBatchSet(batchNo, dispatchDevice);
        }
        #endregion
    }
}
