using System;
using System.Text.RegularExpressions;
using System.Windows;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;

namespace DeviceManager.WPF.Controls.AcceptDevice
{
    /// <summary>
    /// Asks for the board serial number of the device being accepted and hands it back.
    /// </summary>
    public partial class AcceptDevice : Window
    {
        #region Fields
        private readonly Action<string> onAccept;
        #endregion

        #region Constructor
        public AcceptDevice(Action<string> onAccept, int customerCode)
        {
            this.onAccept = onAccept;
            InitializeComponent();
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

        #region Accept
        /// <summary>
        /// Takes a board serial of four two-digit hex bytes, as the device reports it.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            string boardSerialNo = boardSerialNoTextBox.Text.Trim().ToUpperInvariant();
            if (!Regex.IsMatch(boardSerialNo, "^[0-9A-F]{2}( [0-9A-F]{2}){3}$"))
            {
                MessageBox.Show(this, "Please enter the board serial number as four two-digit hex values, e.g. 0A 1B 2C 3D.", "Board serial number", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            Close();
            onAccept(boardSerialNo);
        }
        #endregion
    }
}
