using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace TuningLibrary.BL.Methods
{
    using TuningLibrary.BL.Factories.Tuning;
    using TuningLibrary.BL.SharedControls.Download;

    /// <summary>
    /// The WPF side: the brand's and the device's pictures, the program of a device's version,
    /// and the portal's file lists for the selection dialogs.
    /// </summary>
    public static partial class SharedDeviceMethods
    {
        #region Pictures
        /// <summary>
        /// The brand's picture; a blank placeholder, since there is no art.
        /// </summary>
        public static ImageSource GetTunerImage(int customerCode, int n)
        {
            return Placeholder(256);
        }

        /// <summary>
        /// The brand's window icon; a blank placeholder, since there is no art.
        /// </summary>
        public static ImageSource GetTunerIcon(int customerCode)
        {
            return Placeholder(32);
        }

        /// <summary>
        /// Shows the device's picture in the image; a blank placeholder, since there is no art.
        /// </summary>
        public static void SetDeviceImage(int customerCode, int hardwareReleaseID, Image image, int productReleaseID, int n)
        {
            try
            {
                ImageSource source = Placeholder(256);
                image.Dispatcher.Invoke(() => image.Source = source);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// A frozen light grey square of the given size.
        /// </summary>
        private static BitmapSource Placeholder(int size)
        {
            byte[] pixels = Enumerable.Repeat((byte)0xE0, size * size * 4).ToArray();
            BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgr32, null, pixels, size * 4);
            bitmap.Freeze();
            return bitmap;
        }
        #endregion

        #region Correct Application
        /// <summary>
        /// Starts the installed program of the device's version ("<tunerName> Device Manager V<version>*.exe"
        /// beside this one), or offers its download from the update folder. True when it did either.
        /// </summary>
        public static bool OpenCorrectApplication(string tunerName, int productReleaseID, string version, SolidColorBrush brush)
        {
            try
            {
                string prefix = tunerName + " Device Manager V" + version;
                string directory = AppDomain.CurrentDomain.BaseDirectory;

                // "V1.2" names V1.2.exe and V1.2.30.exe, not V1.21.exe. The highest change set
                // comes last (a longer number is a higher one: V1.2.100 after V1.2.99).
                string installed = Directory.GetFiles(directory, prefix + "*.exe")
                    .Where(f => Path.GetFileNameWithoutExtension(f) == prefix || Path.GetFileNameWithoutExtension(f).StartsWith(prefix + ".", StringComparison.Ordinal))
                    .OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal)
                    .LastOrDefault();
                if (installed != null)
                {
                    Process.Start(installed);
                    return true;
                }

                string folderURL = ConfigurationMethods.RetrieveSettings("PortalURL", TypeCode.String).TrimEnd('/') + "/Portal/brand/" + tunerName + "/";
                string download = ListDirectoryFolders(folderURL, false)
                    .Where(f => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && (f == prefix + ".zip" || f.StartsWith(prefix + ".", StringComparison.Ordinal)))
                    .OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal)
                    .LastOrDefault();
                if (download == null)
                {
                    return false;
                }

                // Called from the connection thread: the question and the dialog belong to the UI thread.
                bool downloaded = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (MessageBox.Show(Application.Current.MainWindow, "The connected device needs version " + version + " of this program. Do you want to download " + download + "?", "Download", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        DownloadDialog dialog = new DownloadDialog(folderURL + Uri.EscapeDataString(download), download, null, download, brush);
                        dialog.Owner = Application.Current.MainWindow;
                        downloaded = dialog.ShowDialog() == true;
                        if (downloaded)
                        {
                            MessageBox.Show(Application.Current.MainWindow, download + " was saved to " + directory + ". Please unzip and open it.", "Download", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                });
                return downloaded;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                return false;
            }
        }
        #endregion

        #region Portal File Lists
        /// <summary>
        /// A firmware file or startup map as the portal lists it.
        /// </summary>
        internal class PortalFile
        {
            public string FileName { get; set; }
            public string URL { get; set; }
            public int FirmwareType { get; set; }
            public int FirmwareProgramNo { get; set; }
            public bool BlockAfterLoad { get; set; }
        }

        /// <summary>
        /// The portal's file list at the URL, keeping only the files the device's locks allow
        /// (a lock of 0 allows all); null when the portal can't be reached.
        /// </summary>
        internal static List<PortalFile> ListPortalFiles(string url, string apiKey, string authKey, byte firmwareTypeLocked, byte firmwareNumberLocked)
        {
            try
            {
                HttpWebRequest request = CreatePortalRequest(url, apiKey, authKey, "GET");

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    List<PortalFile> files = JsonConvert.DeserializeObject<List<PortalFile>>(reader.ReadToEnd()) ?? new List<PortalFile>();
                    return files.Where(f => (firmwareTypeLocked == 0 || f.FirmwareType == firmwareTypeLocked) && (firmwareNumberLocked == 0 || f.FirmwareProgramNo == firmwareNumberLocked)).ToList();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
                return null;
            }
        }
        #endregion
    }
}
