// Stand-in for the maker's web portal. It serves what the Device Manager and TuningLibrary call:
// the /softwarecontroller/ endpoints (device records, members, firmware and startup-map lists,
// the manufacturer's dispatch groups), the files under /files/ and the update folder /Portal/brand/.
// Devices, members and files live in memory, seeded from seed.json beside the program; every
// endpoint reads or changes that state. Run: dotnet run --project stubs/Portal -- http://127.0.0.1:5080/

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Entities.Security;

namespace PortalStandIn
{
    #region State
    /// <summary>
    /// The portal's state, as seed.json holds it.
    /// </summary>
    public class PortalState
    {
        public DeviceTypeInfo NewDeviceType { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<MemberAccount> Members { get; set; } = new List<MemberAccount>();
        public List<PortalFile> FirmwareFiles { get; set; } = new List<PortalFile>();
        public List<PortalFile> StartupMaps { get; set; } = new List<PortalFile>();
        public Dictionary<string, List<string>> UpdateFolders { get; set; } = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// A member's login and, for a manufacturer, the open dispatch group.
    /// </summary>
    public class MemberAccount
    {
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public Member Member { get; set; }
        public int DispatchGroupID { get; set; } = 1;
        public List<string> DispatchGroup { get; set; } = new List<string>();
    }

    /// <summary>
    /// A firmware file or startup map of a hardware release; its bytes are generated.
    /// </summary>
    public class PortalFile
    {
        public int HardwareReleaseTypeID { get; set; }
        public string FileName { get; set; }
        public int FirmwareType { get; set; }
        public int FirmwareProgramNo { get; set; }
        public bool BlockAfterLoad { get; set; }
        public int Size { get; set; } = 2048;
    }

    /// <summary>
    /// A refused request; its message is the reason.
    /// </summary>
    public class RefusedException : Exception
    {
        public RefusedException(string reason) : base(reason)
        {
        }
    }
    #endregion

    public static class Program
    {
        private const string Blank = "00 00 00 00";
        private static readonly object stateLock = new object();
        private static readonly Random random = new Random();
        private static readonly string[] statusNames = { "", "New", "Live Trial", "Activated", "Dispatched", "Received", "Configured", "Active", "Blacklisted" };
        private static PortalState state;
        private static string baseUrl;

        #region Server
        public static void Main(string[] args)
        {
            baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            state = JsonConvert.DeserializeObject<PortalState>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            state.Devices.ForEach(d => SetStatus(d, d.DeviceStatusTypeID));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Portal stand-in listening on " + baseUrl);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        /// <summary>
        /// Answers one request.
        /// </summary>
        private static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;
            try
            {
                lock (stateLock)
                {
                    if (path.StartsWith("/softwarecontroller/") && method == "POST")
                    {
                        HandlePost(context, path.Substring(20));
                    }
                    else if (path.StartsWith("/softwarecontroller/") && method == "GET")
                    {
                        HandleGet(context, path.Substring(20).Split('/'));
                    }
                    else if (path.StartsWith("/files/") && method == "GET")
                    {
                        PortalFile file = state.FirmwareFiles.Concat(state.StartupMaps).FirstOrDefault(f => f.FileName == Uri.UnescapeDataString(path.Substring(7)));
                        Send(context, file == null ? 404 : 200, "application/octet-stream", file == null ? new byte[0] : FileBytes(file));
                    }
                    else if ((path == "/Portal/brand" || path.StartsWith("/Portal/brand/")) && method == "GET")
                    {
                        HandleBrand(context, Uri.UnescapeDataString(path.Substring(13)).Trim('/'));
                    }
                    else
                    {
                        Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                try
                {
                    Send(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
                catch
                {
                }
            }
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static void SendJson(HttpListenerContext context, int status, object value)
        {
            Send(context, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }
        #endregion

        #region Software Controller
        /// <summary>
        /// The GET endpoints: online check, file lists, dispatch group.
        /// </summary>
        private static void HandleGet(HttpListenerContext context, string[] parts)
        {
            int id = 0;
            bool hasId = parts.Length == 2 && int.TryParse(parts[1], out id);
            switch (parts[0])
            {
                case "confirmInternet":
                    SendJson(context, 200, true);
                    return;
                case "listFirmwareFiles" when hasId:
                    SendJson(context, 200, state.FirmwareFiles.Where(f => f.HardwareReleaseTypeID == id)
                        .Select(f => new { f.FileName, URL = FileUrl(f), f.FirmwareType, f.FirmwareProgramNo, f.BlockAfterLoad }));
                    return;
                case "listStartupMaps" when hasId:
                    SendJson(context, 200, state.StartupMaps.Where(f => f.HardwareReleaseTypeID == id)
                        .Select(f => new { f.FileName, URL = FileUrl(f), f.FirmwareType, f.FirmwareProgramNo }));
                    return;
                case "listManufacturerDispatchGroupDetails" when hasId:
                    try
                    {
                        MemberAccount account = Manufacturer(id);
                        SendJson(context, 200, new { ManufacturerDispatchGroupID = account.DispatchGroupID, DeviceSerialNumbers = account.DispatchGroup });
                    }
                    catch (RefusedException ex)
                    {
                        SendJson(context, 200, new ResponseDTO { Success = false, Message = ex.Message });
                    }
                    return;
            }
            Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        /// <summary>
        /// The POST endpoints; a refused request gets Success false and the reason.
        /// </summary>
        private static void HandlePost(HttpListenerContext context, string action)
        {
            try
            {
                JObject body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    try
                    {
                        body = JObject.Parse(reader.ReadToEnd());
                    }
                    catch (JsonException)
                    {
                        throw new RefusedException("The request body is not a JSON object");
                    }
                }

                object result;
                switch (action)
                {
                    case "deviceDetails": result = DeviceDetails(body); break;
                    case "logLoadedFirmware": result = LogLoadedFirmware(body); break;
                    case "blockFirmwareLoad": result = BlockFirmwareLoad(body); break;
                    case "login": result = Login(body); break;
                    case "acceptDevice": result = AcceptDevice(body); break;
                    case "activateDevice": result = ActivateDevice(body); break;
                    case "classifyDevice": result = ClassifyDevice(body); break;
                    case "addDevice": result = AddDevice(body); break;
                    case "receiveDevice": result = ReceiveDevice(body); break;
                    case "completeTalvaTraTest": result = CompleteTest(body, false); break;
                    case "completeDealerTest": result = CompleteTest(body, true); break;
                    case "markDeviceAsDispatch": result = MarkDeviceAsDispatch(body); break;
                    case "sendManufacturerDispatchGroup": result = SendManufacturerDispatchGroup(body); break;
                    default:
                        Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                        return;
                }
                SendJson(context, 200, result);
            }
            catch (RefusedException ex)
            {
                // The record lookup answers a Device or null, so a bad request there is a 400.
                SendJson(context, action == "deviceDetails" ? 400 : 200, new ResponseDTO { Success = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// The record of serial and hardware release, and of the board serial once the record holds one; else null.
        /// </summary>
        private static Device DeviceDetails(JObject body)
        {
            string serialNo = Text(body, "SerialNo");
            string boardSerialNo = Optional(body, "BoardSerialNo");
            int hardwareReleaseTypeID = Number(body, "HardwareReleaseTypeID");
            return state.Devices.FirstOrDefault(d => d.SerialNo == serialNo && d.HardwareReleaseTypeID == hardwareReleaseTypeID
                && (string.IsNullOrEmpty(d.BoardSerialNo) || d.BoardSerialNo == Blank || string.Equals(d.BoardSerialNo, boardSerialNo, StringComparison.OrdinalIgnoreCase)));
        }

        private static ResponseDTO LogLoadedFirmware(JObject body)
        {
            Device device = FindDevice(Number(body, "DeviceID"));
            string fileName = Text(body, "FirmwareFileName");
            Console.WriteLine("Firmware log: device " + device.DeviceID + " " + fileName + " (" + Optional(body, "SoftwareDetails") + ")");
            return Ok("Firmware load of " + fileName + " logged");
        }

        private static ResponseDTO BlockFirmwareLoad(JObject body)
        {
            Device device = FindDevice(Number(body, "DeviceID"));
            device.BlockFirmwareLoad = true;
            return Ok("Firmware loads blocked");
        }

        /// <summary>
        /// On success the Message is the member as JSON.
        /// </summary>
        private static ResponseDTO Login(JObject body)
        {
            string email = Text(body, "EmailAddress");
            string password = Text(body, "Password");
            MemberAccount account = state.Members.FirstOrDefault(m => string.Equals(m.EmailAddress, email.Trim(), StringComparison.OrdinalIgnoreCase) && m.Password == password);
            if (account == null)
            {
                throw new RefusedException("The e-mail address or password is incorrect");
            }
            return Ok(JsonConvert.SerializeObject(account.Member));
        }

        /// <summary>
        /// A received device gets its board serial (the one given, else a new one) and the brand's customer code.
        /// </summary>
        private static ResponseDTO AcceptDevice(JObject body)
        {
            Device device = FindDevice(Number(body, "deviceID"));
            FindMember(Number(body, "memberID"));
            string boardSerialNo = Optional(body, "boardSerialNo");
            int customerCode = Number(body, "customerCode");
            if (device.DeviceStatusTypeID != 5)
            {
                throw new RefusedException("The device is not received");
            }
            if (!string.IsNullOrEmpty(device.BoardSerialNo) && device.BoardSerialNo != Blank)
            {
                throw new RefusedException("The device was already accepted");
            }
            if (!device.ManufacturerTestCompleted || !device.EeziRiderTestCompleted)
            {
                throw new RefusedException("The device's tests are not completed");
            }

            bool given = boardSerialNo != null && Regex.IsMatch(boardSerialNo, "^[0-9A-Fa-f]{2}( [0-9A-Fa-f]{2}){3}$") && boardSerialNo != Blank;
            device.BoardSerialNo = given ? boardSerialNo.ToUpperInvariant() : NewBoardSerialNo();
            device.DeviceType = new DeviceTypeInfo { Code = device.DeviceType?.Code ?? state.NewDeviceType.Code, CustomerCode = customerCode };
            SetStatus(device, 6);
            return Ok(device.BoardSerialNo);
        }

        private static ResponseDTO ActivateDevice(JObject body)
        {
            Device device = FindDevice(Number(body, "deviceID"));
            FindMember(Number(body, "MemberID"));
            NotBlacklisted(device);
            if (device.DeviceStatusTypeID == 7)
            {
                throw new RefusedException("The device is already active");
            }
            device.GuaranteeDate = DateTime.Today;
            SetStatus(device, 7);
            return Ok("The device was activated");
        }

        /// <summary>
        /// Marks the device classified; a forced classification is used up.
        /// </summary>
        private static ResponseDTO ClassifyDevice(JObject body)
        {
            Device device = FindDevice(Number(body, "DeviceID"));
            FindMember(Number(body, "MemberID"));
            NotBlacklisted(device);
            if (device.Classified && !device.ForceAllowClassification)
            {
                throw new RefusedException("The device is already classified");
            }
            device.Classified = true;
            device.ForceAllowClassification = false;
            return Ok("The device was classified");
        }

        private static ResponseDTO AddDevice(JObject body)
        {
            string serialNo = Text(body, "SerialNo");
            int hardwareReleaseTypeID = Number(body, "HardwareReleaseTypeID");
            FindMember(Number(body, "MemberID"));
            if (!Regex.IsMatch(serialNo, "^[0-9]{3}( [0-9]{3}){3}$"))
            {
                throw new RefusedException("The serial number " + serialNo + " is not valid");
            }
            if (state.Devices.Any(d => d.SerialNo == serialNo && d.HardwareReleaseTypeID == hardwareReleaseTypeID))
            {
                throw new RefusedException("The device " + serialNo + " is already on the portal");
            }

            Device device = new Device
            {
                DeviceID = state.Devices.Select(d => d.DeviceID).DefaultIfEmpty(0).Max() + 1,
                SerialNo = serialNo,
                BoardSerialNo = Blank,
                HardwareReleaseTypeID = hardwareReleaseTypeID,
                DeviceType = new DeviceTypeInfo { Code = state.NewDeviceType.Code, CustomerCode = state.NewDeviceType.CustomerCode },
                BatchNo = "0",
                FirmwareTypeLocked = body.ContainsKey("FirmwareTypeLocked") ? Number(body, "FirmwareTypeLocked") : 0,
                FirmwareNumberLocked = body.ContainsKey("FirmwareNumberLocked") ? Number(body, "FirmwareNumberLocked") : 0
            };
            SetStatus(device, 1);
            state.Devices.Add(device);
            return Ok("The device was added");
        }

        /// <summary>
        /// A dispatched device becomes received; the Message is its board serial.
        /// </summary>
        private static ResponseDTO ReceiveDevice(JObject body)
        {
            Device device = FindDevice(Number(body, "deviceID"));
            FindMember(Number(body, "memberID"));
            if (device.DeviceStatusTypeID != 4)
            {
                throw new RefusedException("The device is not dispatched");
            }
            SetStatus(device, 5);
            return Ok(device.BoardSerialNo);
        }

        /// <summary>
        /// The TalvaTra test, or the dealer test, which is the EeziRider test the program asks for.
        /// </summary>
        private static ResponseDTO CompleteTest(JObject body, bool dealer)
        {
            Device device = FindDevice(Number(body, "deviceID"));
            FindMember(Number(body, "memberID"));
            NotBlacklisted(device);
            if (dealer)
            {
                device.DealerTestCompleted = true;
                device.EeziRiderTestCompleted = true;
            }
            else
            {
                device.TalvaTraTestCompleted = true;
            }
            return Ok("The test was marked as completed");
        }

        /// <summary>
        /// A manufacturer dispatches a new device under a batch number into the open group.
        /// </summary>
        private static ResponseDTO MarkDeviceAsDispatch(JObject body)
        {
            Device device = FindDevice(Number(body, "DeviceID"));
            MemberAccount account = Manufacturer(Number(body, "MemberID"));
            string batchNo = Text(body, "BatchNo").Trim();
            if (batchNo == "" || batchNo == "0")
            {
                throw new RefusedException("No batch number is set");
            }
            if (device.DeviceStatusTypeID != 1 || device.BatchNo != "0")
            {
                throw new RefusedException("The device is not new");
            }
            SetStatus(device, 4);
            device.BatchNo = batchNo;
            device.ManufacturerTestCompleted = true;
            device.DealerCompanyID = account.Member.CompanyID;
            account.DispatchGroup.Add(device.SerialNo);
            return Ok("The device was dispatched");
        }

        /// <summary>
        /// Sends the open group: lists its serials, then opens a new empty group.
        /// </summary>
        private static ResponseDTO SendManufacturerDispatchGroup(JObject body)
        {
            MemberAccount account = Manufacturer(Number(body, "memberID"));
            if (account.DispatchGroup.Count == 0)
            {
                throw new RefusedException("The dispatch group holds no devices");
            }
            string message = "Group " + account.DispatchGroupID + " dispatched: " + string.Join(", ", account.DispatchGroup);
            account.DispatchGroup.Clear();
            account.DispatchGroupID++;
            return Ok(message);
        }
        #endregion

        #region Update Folder
        /// <summary>
        /// The update folder: a listing of the brand folders, a listing of one brand's files, or a file.
        /// </summary>
        private static void HandleBrand(HttpListenerContext context, string relative)
        {
            string[] parts = relative == "" ? new string[0] : relative.Split('/');
            List<string> folder;
            if (parts.Length == 0)
            {
                SendListing(context, "/Portal/brand/", "/Portal/", state.UpdateFolders.Keys.Select(k => k + "/"));
            }
            else if (!state.UpdateFolders.TryGetValue(parts[0], out folder) || parts.Length > 2 || (parts.Length == 2 && !folder.Contains(parts[1])))
            {
                Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
            else if (parts.Length == 1)
            {
                SendListing(context, "/Portal/brand/" + parts[0] + "/", "/Portal/brand/", folder);
            }
            else
            {
                Send(context, 200, "application/octet-stream", UpdateBytes(parts[1]));
            }
        }

        /// <summary>
        /// A web server's directory listing: a parent link, then one link per entry (folders end in "/").
        /// </summary>
        private static void SendListing(HttpListenerContext context, string path, string parent, IEnumerable<string> entries)
        {
            StringBuilder html = new StringBuilder("<html><head><title>" + path + "</title></head><body><h1>" + path + "</h1><hr><pre>");
            html.Append("<a href=\"" + parent + "\">[To Parent Directory]</a><br>");
            foreach (string entry in entries)
            {
                string href = path + Uri.EscapeDataString(entry.TrimEnd('/')) + (entry.EndsWith("/") ? "/" : "");
                html.Append("<a href=\"" + href + "\">" + WebUtility.HtmlEncode(entry.TrimEnd('/')) + "</a><br>");
            }
            html.Append("</pre><hr></body></html>");
            Send(context, 200, "text/html", Encoding.UTF8.GetBytes(html.ToString()));
        }
        #endregion

        #region Helpers
        private static ResponseDTO Ok(string message)
        {
            return new ResponseDTO { Success = true, Message = message };
        }

        private static JToken Field(JObject body, string key)
        {
            JToken token = body.GetValue(key, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        private static string Optional(JObject body, string key)
        {
            return Field(body, key)?.ToString();
        }

        private static string Text(JObject body, string key)
        {
            return Optional(body, key) ?? throw new RefusedException("The request has no " + key);
        }

        private static int Number(JObject body, string key)
        {
            int value;
            if (!int.TryParse(Text(body, key), out value))
            {
                throw new RefusedException("The request's " + key + " is not a number");
            }
            return value;
        }

        private static Device FindDevice(int deviceID)
        {
            return state.Devices.FirstOrDefault(d => d.DeviceID == deviceID) ?? throw new RefusedException("Device " + deviceID + " is not on the portal");
        }

        private static MemberAccount FindMember(int memberID)
        {
            return state.Members.FirstOrDefault(m => m.Member.MemberID == memberID) ?? throw new RefusedException("Member " + memberID + " is not on the portal");
        }

        private static MemberAccount Manufacturer(int memberID)
        {
            MemberAccount account = FindMember(memberID);
            if (account.Member.MemberTypeID != 5)
            {
                throw new RefusedException("Member " + memberID + " is not a manufacturer");
            }
            return account;
        }

        private static void NotBlacklisted(Device device)
        {
            if (device.DeviceStatusTypeID == 8)
            {
                throw new RefusedException("The device is blacklisted");
            }
        }

        private static void SetStatus(Device device, int status)
        {
            device.DeviceStatusTypeID = status;
            device.DeviceStatusType = new DeviceStatusTypeInfo { Description = status > 0 && status < statusNames.Length ? statusNames[status] : "Unknown" };
        }

        /// <summary>
        /// A board serial ("AA BB CC DD") that no record holds.
        /// </summary>
        private static string NewBoardSerialNo()
        {
            string serial;
            do
            {
                byte[] bytes = new byte[4];
                random.NextBytes(bytes);
                serial = string.Join(" ", bytes.Select(b => b.ToString("X2")));
            }
            while (serial == Blank || state.Devices.Any(d => d.BoardSerialNo == serial));
            return serial;
        }

        private static string FileUrl(PortalFile file)
        {
            return baseUrl + "files/" + Uri.EscapeDataString(file.FileName);
        }

        /// <summary>
        /// A file's generated bytes: a startup map is a 2048-byte setup table, firmware a pattern of its size.
        /// </summary>
        private static byte[] FileBytes(PortalFile file)
        {
            bool map = state.StartupMaps.Contains(file);
            byte[] bytes = new byte[map ? 2048 : file.Size];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(i * 7 + file.FirmwareProgramNo);
            }
            if (map)
            {
                // [4] flash memory, [200..214] engine name, [236..238] passwords, [2046] 60, [2047] checksum.
                bytes[4] = 1;
                byte[] name = Encoding.ASCII.GetBytes(Path.GetFileNameWithoutExtension(file.FileName).PadRight(15).Substring(0, 15));
                Array.Copy(name, 0, bytes, 200, 15);
                bytes[236] = bytes[237] = bytes[238] = 0;
                bytes[2046] = 60;
                bytes[2047] = (byte)bytes.Take(2047).Sum(b => b);
            }
            return bytes;
        }

        /// <summary>
        /// An update file's bytes: a zip holding a note, or the text of any other file.
        /// </summary>
        private static byte[] UpdateBytes(string fileName)
        {
            byte[] note = Encoding.UTF8.GetBytes(fileName + " from the portal stand-in");
            if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return note;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                using (Stream entry = zip.CreateEntry(Path.GetFileNameWithoutExtension(fileName) + ".txt").Open())
                {
                    entry.Write(note, 0, note.Length);
                }
                return stream.ToArray();
            }
        }
        #endregion
    }
}
