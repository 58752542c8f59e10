/*
 * Fills the title and terms text with the tuner name that Branding gives for the customer code.
 * Accept sets a flag, closes the window, then calls accept. Decline, and any other way of closing,
 * ends in Window_Closed, which calls decline only while the flag is unset. A window closed by
 * Accept therefore never also reports a decline.
 */
using System;
using System.Windows;

namespace TuningLibrary.BL.SharedControls.TermsAndConditions
{
    using TuningLibrary.BL.Entities.Branding;
    using TuningLibrary.BL.Factories.Tuning;

    /// <summary>
    /// The brand's terms of use; accepting or declining hands over to the caller. Closing the window declines.
    /// </summary>
    public partial class TermsAndConditions : Window
    {
        private readonly Action accept;
        private readonly Action decline;
        /// <summary>
        /// Read by Window_Closed. Accept sets it before calling Close, so the close it triggers
        /// isn't treated as a decline.
        /// </summary>
        private bool accepted;

        public TermsAndConditions(Action accept, Action decline, int customerCode)
        {
            InitializeComponent();
            this.accept = accept;
            this.decline = decline;
            string tunerName = new Branding(customerCode).TunerName;
            Title = tunerName + " Terms and Conditions";
            termsTextBox.Text = "By using the " + tunerName + " Device Manager you agree to these terms." + Environment.NewLine + Environment.NewLine
                + "1. The software is licensed for use with " + tunerName + " devices only." + Environment.NewLine
                + "2. Changing a device's settings, maps or firmware is done at your own risk. Incorrect settings can damage the vehicle or the device." + Environment.NewLine
                + "3. The details of the devices you connect are recorded on the " + tunerName + " portal." + Environment.NewLine
                + "4. The software is provided as is, without warranty of any kind." + Environment.NewLine + Environment.NewLine
                + "Choose Accept to continue or Decline to close the program.";
        }

        #region Events
        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                accepted = true;
                Close();
                accept();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        private void declineButton_Click(object sender, RoutedEventArgs e)
        {
            // Only closes; the decline callback runs from Window_Closed, the same path the
            // window's close box takes.
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!accepted)
            {
                decline();
            }
        }
        #endregion
    }
}
