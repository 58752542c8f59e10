using System;
using System.Windows;

namespace TuningLibrary.BL.SharedControls.UploadDownload
{
    using TuningLibrary.BL.Factories.Tuning;

    /// <summary>
    /// Asks what to do with a device connected while a map is open: upload its data to the PC, download
    /// the map to it, clone, save the graphs only, reconnect, or cancel (which closes the connection).
    /// Each choice closes the dialog, then calls its callback.
    /// </summary>
    public partial class UploadDownload : Window
    {
        #region Fields
        private readonly Action<bool, bool> upload;
        private readonly Action download;
        private readonly Action close;
        private readonly Action clone;
        private readonly Action graphsOnly;
        private readonly Action closed;
        private readonly Action reconnect;
        private readonly bool read250;
        private readonly bool mapChanged;
        private bool chosen;
        #endregion

        /// <summary>
        /// closed (may be null) is called after the dialog closes, whatever was chosen; uploadOnly offers upload alone.
        /// </summary>
        public UploadDownload(Action<bool, bool> upload, Action download, Action close, Action clone, Action graphsOnly, Action closed, Action reconnect, bool read250, string language, bool mapChanged, bool allowClone, bool allowClassification, bool allowSerialisation, bool allowCalibrationCommands, bool uploadOnly)
        {
            InitializeComponent();
            this.upload = upload;
            this.download = download;
            this.close = close;
            this.clone = clone;
            this.graphsOnly = graphsOnly;
            this.closed = closed;
            this.reconnect = reconnect;
            this.read250 = read250;
            this.mapChanged = mapChanged;

            // A clone writes the whole setup table, classification and serial codes included.
            downloadButton.IsEnabled = !uploadOnly && allowCalibrationCommands;
            graphsOnlyButton.IsEnabled = !uploadOnly && allowCalibrationCommands;
            cloneButton.IsEnabled = !uploadOnly && allowClone && allowClassification && allowSerialisation;
            uploadButton.IsDefault = read250 || uploadOnly;

            bool russian = string.Equals(language, "russian", StringComparison.OrdinalIgnoreCase);
            Title = russian ? "Загрузка / Запись" : "Upload / Download";
            messageText.Text = russian
                ? "Устройство подключено при открытой карте. Загрузить данные устройства в ПК или записать открытую карту в устройство?"
                : "A device was connected while a map is open. Upload the device's data to the PC, or download the open map to the device?";
            uploadButton.Content = russian ? "Загрузить в ПК" : "Upload to PC";
            downloadButton.Content = russian ? "Записать в устройство" : "Download to device";
            cloneButton.Content = russian ? "Клонировать" : "Clone";
            graphsOnlyButton.Content = russian ? "Только графики" : "Graphs only";
            reconnectButton.Content = russian ? "Переподключить" : "Reconnect";
            cancelButton.Content = russian ? "Отмена" : "Cancel";
        }

        #region Events
        private void uploadButton_Click(object sender, RoutedEventArgs e)
        {
            Choose(() => upload(read250, mapChanged));
        }

        private void downloadButton_Click(object sender, RoutedEventArgs e)
        {
            Choose(download);
        }

        private void cloneButton_Click(object sender, RoutedEventArgs e)
        {
            Choose(clone);
        }

        private void graphsOnlyButton_Click(object sender, RoutedEventArgs e)
        {
            Choose(graphsOnly);
        }

        private void reconnectButton_Click(object sender, RoutedEventArgs e)
        {
            Choose(reconnect);
        }

        /// <summary>
        /// Closing without a choice (Cancel or the window's close box) closes the connection.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (!chosen)
                {
                    close();
                }
                closed?.Invoke();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Closes the dialog, then runs the chosen callback.
        /// </summary>
        private void Choose(Action action)
        {
            try
            {
                chosen = true;
                Close();
                action();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
