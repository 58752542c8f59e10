/*
 * Starts the Portal server built under stubs/Portal as a child process on a free loopback port and
 * checks how SharedDeviceMethods talks to it. PortalFixture finds the solution root, launches the
 * DLL with its base URL, and polls until the server answers. xUnit then hands the same fixture to
 * every PortalTests case, so any change one test makes on the portal, such as blocking a record,
 * is still there for later tests in the class. The offline test instead points the methods at an
 * unused port, expecting null and empty results without exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using TuningLibrary.BL.Entities.Portal;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using Xunit;

namespace TuningLibrary.Tests
{
    #region Fixture
    /// <summary>
    /// Runs the portal stand-in (stubs/Portal) on a free loopback port for the tests of one class.
    /// </summary>
    public sealed class PortalFixture : IDisposable
    {
        private readonly Process process;

        public string PortalURL { get; }

        public PortalFixture()
        {
            // Each fixture gets its own port, so separate test classes or runs do not share a
            // server.
            PortalURL = "http://127.0.0.1:" + FreePort();

            // The stand-in is built beside the tests: stubs/Portal/bin/<configuration>/net10.0/Portal.dll.
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            DirectoryInfo root = output;
            // Walks up from the test output folder until it reaches the folder holding
            // DeviceManager.sln.
            while (!File.Exists(Path.Combine(root.FullName, "DeviceManager.sln")))
            {
                root = root.Parent;
            }
            string dll = Path.Combine(root.FullName, "stubs", "Portal", "bin", output.Parent.Name, "net10.0", "Portal.dll");

            // The base URL, with a trailing slash, is the server's only argument.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + PortalURL + "/") { UseShellExecute = false, RedirectStandardOutput = true });
            // An empty handler plus BeginOutputReadLine keeps reading the redirected stdout so the
            // child never stalls on a full pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();

            using (HttpClient client = new HttpClient())
            {
                // Polls up to 100 times with 200 ms pauses, about 20 seconds in all.
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // .Result wraps a refused connection in AggregateException, which is
                        // swallowed while the server is still starting.
                        if (client.GetAsync(PortalURL + "/softwarecontroller/confirmInternet").Result.StatusCode == HttpStatusCode.OK)
                        {
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(200);
                }
            }
            throw new InvalidOperationException("The portal stand-in did not answer at " + PortalURL);
        }

        /// <summary>
        /// A loopback port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once, so the port
            // is free again for the caller.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started by dotnet, not just the host.
            process.Kill(true);
            process.Dispose();
        }
    }
    #endregion

    /// <summary>
    /// Through IClassFixture, one portal process serves every test in this class and is disposed
    /// after the last one.
    /// </summary>
    public class PortalTests : IClassFixture<PortalFixture>
    {
        private const string Key = "TEST_KEY";
        private readonly string url;

        public PortalTests(PortalFixture portal)
        {
            url = portal.PortalURL;
        }

        private static string ReadLog()
        {
            // Gives "" while no log file has been written yet.
            return File.Exists(TuningFactory.LogFilePath) ? File.ReadAllText(TuningFactory.LogFilePath) : "";
        }

        #region Device Record
        [Fact]
        public void KnownDeviceGivesItsRecord()
        {
            // These expected values are whatever the portal serves for serial 001 002 003 004 on
            // hardware release 1.
            Device device = SharedDeviceMethods.GetPortalDetails(url, "001 002 003 004", "00 00 00 00", 1, Key, Key, true);

            Assert.Equal(1, device.DeviceID);
            Assert.Equal(1, device.DeviceStatusTypeID);
            Assert.Equal("New", device.DeviceStatusType.Description);
            Assert.Equal("0", device.BatchNo);
            Assert.Equal("GN", device.DeviceType.Code);
            Assert.Equal(4, device.DeviceType.CustomerCode);
        }

        [Theory]
        [InlineData("009 009 009 009", "00 00 00 00", 1)]
        [InlineData("001 002 003 004", "00 00 00 00", 2)]
        [InlineData("001 002 003 008", "00 00 00 00", 1)]
        public void NoMatchingRecordGivesNull(string serialNo, string boardSerialNo, int hardwareReleaseTypeID)
        {
            // Unknown serial; other hardware release; a record holding another board serial.
            Assert.Null(SharedDeviceMethods.GetPortalDetails(url, serialNo, boardSerialNo, hardwareReleaseTypeID, Key, Key, false));
        }
        #endregion

        #region Firmware Loads
        [Fact]
        public void BlockedFirmwareLoadShowsInTheRecord()
        {
            // With board serial 00 00 00 00 this serial gives null in the theory above, so only
            // this board serial matches its record.
            Device device = SharedDeviceMethods.GetPortalDetails(url, "001 002 003 008", "0A 1B 2C 3D", 1, Key, Key, false);
            Assert.False(device.BlockFirmwareLoad);

            // Changes the record on the shared portal, and the change stays for the rest of this
            // class.
            SharedDeviceMethods.BlockFirmwareLoad(url, Key, Key, device);

            Assert.True(SharedDeviceMethods.GetPortalDetails(url, "001 002 003 008", "0A 1B 2C 3D", 1, Key, Key, false).BlockFirmwareLoad);
        }

        [Fact]
        public void FirmwareLogIsAcceptedForARecordAndItsRefusalLoggedOtherwise()
        {
            Device device = SharedDeviceMethods.GetPortalDetails(url, "001 002 003 010", "00 00 00 00", 1, Key, Key, false);
            // GUIDs make the file names unique, so lines from earlier runs in the same log cannot
            // satisfy the checks.
            string accepted = "Accepted" + Guid.NewGuid().ToString("N") + ".TNfirm";
            string refused = "Refused" + Guid.NewGuid().ToString("N") + ".TNfirm";

            SharedDeviceMethods.LogLoadedFirmware(url, Key, Key, device, accepted, "Generic Device Manager V1.2.29");
            SharedDeviceMethods.LogLoadedFirmware(url, Key, Key, new Device { DeviceID = 9999 }, refused, "Generic Device Manager V1.2.29");

            string log = ReadLog();
            // An accepted load leaves nothing in the log. Only a refusal is logged, with the
            // portal's reason.
            Assert.DoesNotContain(accepted, log);
            Assert.Contains("LogLoadedFirmware " + refused + " was refused by the portal: Device 9999 is not on the portal", log);
        }
        #endregion

        #region Update Folder
        [Fact]
        public void UpdateListingSplitsIntoFoldersAndFiles()
        {
            // true lists only sub-folders, each with a leading slash, and false lists only files.
            Assert.Equal(new[] { "/Generic", "/OEM" }, SharedDeviceMethods.ListDirectoryFolders(url + "/Portal/brand/", true));
            Assert.Empty(SharedDeviceMethods.ListDirectoryFolders(url + "/Portal/brand/", false));

            Assert.Equal(new[] { "Generic Device Manager V1.2.29.zip", "Generic Device Manager V1.2.30.zip", "ReleaseNotes.txt" }, SharedDeviceMethods.ListDirectoryFolders(url + "/Portal/brand/Generic", false));
            Assert.Empty(SharedDeviceMethods.ListDirectoryFolders(url + "/Portal/brand/Generic", true));
        }
        #endregion

        #region Portal Offline
        [Fact]
        public void PortalThatDoesNotAnswerGivesNullAndEmptyWithoutThrowing()
        {
            // A fresh free port with nothing listening, so every call fails to connect.
            string offline = "http://127.0.0.1:" + PortalFixture.FreePort();
            Device device = new Device { DeviceID = 1 };

            Assert.Null(SharedDeviceMethods.GetPortalDetails(offline, "001 002 003 004", "00 00 00 00", 1, Key, Key, true));
            Assert.Null(SharedDeviceMethods.GetPortalDetails(offline, "001 002 003 004", "00 00 00 00", 1, Key, Key, false));
            Assert.Empty(SharedDeviceMethods.ListDirectoryFolders(offline + "/Portal/brand/", true));
            // These two calls have no asserts; the test fails only if they throw.
            SharedDeviceMethods.LogLoadedFirmware(offline, Key, Key, device, "ECU.TNfirm", "Generic Device Manager V1.2.29");
            SharedDeviceMethods.BlockFirmwareLoad(offline, Key, Key, device);
        }
        #endregion
    }
}
