using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

#pragma warning disable SYSLIB0014 // HttpWebRequest and WebClient, as the programs use them

namespace TuningLibrary.BL.Methods
{
    using TuningLibrary.BL.Entities.Portal;
    using TuningLibrary.BL.Entities.Security;
    using TuningLibrary.BL.Factories.Tuning;

    /// <summary>
    /// The portal side: the device record, firmware loads, and the update folder listing.
    /// </summary>
    public static partial class SharedDeviceMethods
    {
        #region Portal Device Details
        /// <summary>
        /// The device's portal record, or null when there is none or the portal can't be reached.
        /// </summary>
        public static Device GetPortalDetails(string portalURL, string serialNo, string boardSerialNo, int hardwareReleaseTypeID, string apiKey, string authKey, bool isConnectionThread)
        {
            try
            {
                string json = PostPortalJson(portalURL + "/softwarecontroller/deviceDetails", apiKey, authKey, new { SerialNo = serialNo, BoardSerialNo = boardSerialNo, HardwareReleaseTypeID = hardwareReleaseTypeID });
                return JsonConvert.DeserializeObject<Device>(json);
            }
            catch (Exception ex)
            {
                // The connection thread asks every pass, so an offline portal is logged once a minute.
                if (isConnectionThread)
                {
                    TuningFactory.LogErrorThrottled("GetPortalDetails", ex.ToString());
                }
                else
                {
                    TuningFactory.LogError(ex.ToString());
                }
                return null;
            }
        }
        #endregion

        #region Portal Firmware Log
        /// <summary>
        /// Records on the portal that a firmware file was loaded into the device.
        /// </summary>
        public static void LogLoadedFirmware(string portalURL, string apiKey, string authKey, Device device, string firmwareFileName, string softwareDetails)
        {
            try
            {
                string json = PostPortalJson(portalURL + "/softwarecontroller/logLoadedFirmware", apiKey, authKey, new { DeviceID = device.DeviceID, FirmwareFileName = firmwareFileName, SoftwareDetails = softwareDetails });
                LogRefusal("LogLoadedFirmware " + firmwareFileName, json);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Blocks further firmware loads into the device on the portal.
        /// </summary>
        public static void BlockFirmwareLoad(string portalURL, string apiKey, string authKey, Device device)
        {
            try
            {
                string json = PostPortalJson(portalURL + "/softwarecontroller/blockFirmwareLoad", apiKey, authKey, new { DeviceID = device.DeviceID });
                LogRefusal("BlockFirmwareLoad " + device.DeviceID, json);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
        #endregion

        #region Update Folder
        /// <summary>
        /// The entries of a web folder listing: the folders as "/Name", or the file names; empty on failure.
        /// </summary>
        public static List<string> ListDirectoryFolders(string url, bool folders)
        {
            List<string> entries = new List<string>();
            try
            {
                Uri folderUri = new Uri(url.EndsWith("/") ? url : url + "/");
                string html;
                using (WebClient client = new WebClient())
                {
                    html = client.DownloadString(folderUri);
                }

                foreach (Match match in Regex.Matches(html, "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
                {
                    // Links outside the folder (parent, sort links, other sites) are no entries.
                    string path = new Uri(folderUri, WebUtility.HtmlDecode(match.Groups[1].Value)).AbsolutePath;
                    if (!path.StartsWith(folderUri.AbsolutePath, StringComparison.Ordinal) || path.Length == folderUri.AbsolutePath.Length)
                    {
                        continue;
                    }

                    bool isFolder = path.EndsWith("/");
                    string name = Uri.UnescapeDataString(path.Substring(folderUri.AbsolutePath.Length).TrimEnd('/'));
                    if (isFolder == folders && !name.Contains("/"))
                    {
                        entries.Add(isFolder ? "/" + name : name);
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
            return entries;
        }
        #endregion

        #region Portal Requests
        /// <summary>
        /// Posts the body as JSON with the portal's key headers and returns the answer's text.
        /// </summary>
        private static string PostPortalJson(string url, string apiKey, string authKey, object body)
        {
            HttpWebRequest request = CreatePortalRequest(url, apiKey, authKey, "POST");
            request.ContentType = "application/json";

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(JsonConvert.SerializeObject(body));
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// A request with the portal's key headers and the PortalConnectionTimeout setting.
        /// </summary>
        private static HttpWebRequest CreatePortalRequest(string url, string apiKey, string authKey, string method)
        {
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Headers.Add("apikey", apiKey ?? "");
            request.Headers.Add(HttpRequestHeader.Authorization, "Basic " + authKey);
            request.Method = method;

            int timeout;
            if (int.TryParse(ConfigurationMethods.RetrieveSettings("PortalConnectionTimeout", TypeCode.Int32), out timeout) && timeout > 0)
            {
                request.Timeout = timeout;
            }
            return request;
        }

        /// <summary>
        /// Logs the portal's reason when it refused the request.
        /// </summary>
        private static void LogRefusal(string action, string json)
        {
            ResponseDTO result = JsonConvert.DeserializeObject<ResponseDTO>(json);
            if (result == null || !result.Success)
            {
                TuningFactory.LogError(action + " was refused by the portal: " + (result == null ? "no answer" : result.Message));
            }
        }
        #endregion
    }
}
