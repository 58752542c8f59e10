/*
 * Checks the settings store, the throttled error log, the hardware release list and the reading of
 * map files. Each test uses GUID-based keys or temporary files, so repeated runs do not see
 * earlier values.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using TuningLibrary.BL.Classes;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using Xunit;

namespace TuningLibrary.Tests
{
    public class SettingsAndLookupTests
    {
        [Fact]
        public void MissingSettingGivesItsTypesDefaultAndSavedOneReadsBack()
        {
            // The GUID-based key cannot already exist in the settings.
            string key = "Missing" + Guid.NewGuid().ToString("N");
            // A missing key is returned as its type's default value, written as a string.
            Assert.Equal("False", ConfigurationMethods.RetrieveSettings(key, TypeCode.Boolean));
            Assert.Equal("0", ConfigurationMethods.RetrieveSettings(key, TypeCode.Int32));
            Assert.Equal("", ConfigurationMethods.RetrieveSettings(key, TypeCode.String));

            ConfigurationMethods.SaveSettings(key, "COM7");
            // A second save replaces the first value rather than adding a duplicate key.
            ConfigurationMethods.SaveSettings(key, "COM8");
            Assert.Equal("COM8", ConfigurationMethods.RetrieveSettings(key, TypeCode.String));
        }

        [Fact]
        public void CreateSharedSettingsFillsGapsAndKeepsValuesAlreadySet()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            // The file sets only Language, so every other shared setting has to be added by
            // CreateSharedSettings.
            File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"Language\" value=\"Russian\" /></appSettings></configuration>");
            try
            {
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
                ConfigurationMethods.CreateSharedSettings(config, 4);

                Assert.Equal("Russian", config.AppSettings.Settings["Language"].Value);
                foreach (string key in new[] { "MaxPollErrorCount", "PortalConnectionTimeout", "LoadingIndicatorColor", "RememberEmailAddress", "PortalURL", "WindowWidth" })
                {
                    Assert.NotNull(config.AppSettings.Settings[key]);
                }
                Assert.True(Convert.ToInt32(config.AppSettings.Settings["PortalConnectionTimeout"].Value) > 0);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LogErrorThrottledWritesOncePerKeyWithinAMinute()
        {
            string marker = Guid.NewGuid().ToString("N");
            // Repeating the same key within the minute is dropped, while a new key is written. The
            // marker therefore appears on exactly 2 lines.
            TuningFactory.LogErrorThrottled("A" + marker, marker);
            TuningFactory.LogErrorThrottled("A" + marker, marker);
            TuningFactory.LogErrorThrottled("B" + marker, marker);

            Assert.Equal(2, File.ReadAllLines(TuningFactory.LogFilePath).Count(l => l.Contains(marker)));
        }

        [Fact]
        public void EveryHardwareReleaseTheProgramSwitchesOnIsListed()
        {
            var ids = TuningFactory.ListHardwareReleaseTypes(4).Select(h => h.ID).ToList();
            // Expected IDs are 1 to 28, 30 and 40, plus the value of every constant field in
            // HardwareReleaseIDs, read by reflection.
            var expected = Enumerable.Range(1, 28).Concat(new[] { 30, 40 })
                .Concat(typeof(HardwareReleaseIDs).GetFields().Select(f => (int)f.GetRawConstantValue()));

            Assert.All(expected, id => Assert.Contains(id, ids));
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void MapFileReadsBackAsTheBytesItHolds()
        {
            string path = Path.GetTempFileName();
            // The values wrap as bytes; for example i = 37 gives 259, stored as 3.
            byte[] table = Enumerable.Range(0, 2048).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, table);
            try
            {
                Assert.Equal(table, GlobalMethods.ReadSetupDataFromFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
