using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;

namespace TuningLibrary.BL.SharedControls.Download
{
    using TuningLibrary.BL.Factories.Tuning;

    /// <summary>
    /// Downloads a file with a progress bar. DialogResult is true when the file arrived, false when it failed or was cancelled.
    /// </summary>
    public partial class DownloadDialog : Window
    {
        #region Fields
        private readonly string url;
        private readonly string filePath;
        private WebClient client;
        private bool finished;
        #endregion

        /// <summary>
        /// The file is saved under fileName in the folder (null: beside the program).
        /// </summary>
        public DownloadDialog(string url, string fileName, string folder, string displayName, SolidColorBrush progressBrush)
        {
            InitializeComponent();
            this.url = url;
            filePath = Path.Combine(folder ?? AppDomain.CurrentDomain.BaseDirectory, fileName);
            Title = "Downloading " + displayName;
            nameText.Text = displayName;
            downloadProgressBar.Foreground = progressBrush;
        }

        #region Events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                client = new WebClient();
                client.DownloadProgressChanged += (s, args) =>
                {
                    downloadProgressBar.Value = args.ProgressPercentage;
                    progressText.Text = args.ProgressPercentage + "%  (" + args.BytesReceived / 1024 + " KB)";
                };
                client.DownloadFileCompleted += Client_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(url), filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                Finish(false);
            }
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                TuningFactory.LogError(e.Error.ToString());
            }
            Finish(!e.Cancelled && e.Error == null);
        }

        /// <summary>
        /// Closing before the download ends cancels it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!finished && client != null)
            {
                client.CancelAsync();
            }
        }
        #endregion

        /// <summary>
        /// Removes a partial file and closes with the result, unless the window is already closed.
        /// </summary>
        private void Finish(bool arrived)
        {
            try
            {
                bool open = !finished && IsVisible;
                finished = true;
                if (!arrived && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                if (open)
                {
                    DialogResult = arrived;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
    }
}
