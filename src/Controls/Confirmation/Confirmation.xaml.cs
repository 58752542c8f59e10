/*
 * Sets the title and message, and Yes closes the window before running the action; closing it any
 * other way runs nothing.
 */
using System;
using System.Windows;

namespace DeviceManager.WPF.Controls.Confirmation
{
    /// <summary>
    /// Asks a yes/no question and runs the action on yes.
    /// </summary>
    public partial class Confirmation : Window
    {
        #region Fields
        private readonly Action onConfirmed;
        #endregion

        #region Constructor
        public Confirmation(string header, string message, Action onConfirmed)
        {
            this.onConfirmed = onConfirmed;
            InitializeComponent();
            Title = header;
            messageTextBlock.Text = message;
        }
        #endregion

        #region Confirm
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing first means the action runs with this window already gone.
            Close();
            onConfirmed();
        }
        #endregion
    }
}
