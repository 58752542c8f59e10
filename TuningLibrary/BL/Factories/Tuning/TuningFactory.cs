/*
 * Appends timestamped entries to an error log beside the program and builds id and description
 * lists for combo boxes. LogErrorThrottled checks and stamps a per-key time under its own lock,
 * then hands off to LogError, which does the file append under logLock. The hardware release list
 * is reflected from HardwareReleaseIDs' constants, and the firmware version list from the
 * Common.FirmwareVersions enum. The product release list is written out by hand, with English or
 * Russian names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TuningLibrary.BL.Factories.Tuning
{
    using TuningLibrary.BL.Classes;
    using TuningLibrary.BL.FirmwareTalvaTra;
    using ComboBoxBindItem = TuningLibrary.BL.Entities.ComboBoxBindItem.ComboBoxBindItem;

    /// <summary>
    /// The error log and the lookup lists of hardware releases, product releases and firmware versions.
    /// </summary>
    public static class TuningFactory
    {
        /// <summary>
        /// Makes sure only one thread appends to the log file at a time.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Last write time for each throttle key; entries are never removed, so the dictionary
        /// gains one entry per distinct key, and ConnectionFactory uses one key per port name.
        /// </summary>
        private static readonly Dictionary<string, DateTime> lastThrottledLog = new Dictionary<string, DateTime>();

        #region Logging
        /// <summary>
        /// The error log beside the program.
        /// </summary>
        public static string LogFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"); }
        }

        /// <summary>
        /// Appends a dated entry to the error log.
        /// </summary>
        public static void LogError(string message)
        {
            // Any failure to write the log is swallowed, so logging never throws into a caller's
            // catch block.
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the message unless an entry under the same key was written within the last minute.
        /// </summary>
        public static void LogErrorThrottled(string key, string message)
        {
            lock (lastThrottledLog)
            {
                DateTime last;
                // A key logged 40 seconds ago is dropped; a key logged 65 seconds ago is written,
                // and its time is reset to now.
                if (lastThrottledLog.TryGetValue(key, out last) && DateTime.Now - last < TimeSpan.FromMinutes(1))
                {
                    return;
                }
                // The time is stored before the write, so the key stays quiet for a minute even if
                // the append fails.
                lastThrottledLog[key] = DateTime.Now;
            }
            // Called outside the dictionary lock; LogError takes logLock itself.
            LogError(message);
        }
        #endregion

        #region Lookup Lists
        /// <summary>
        /// The hardware releases, by id.
        /// </summary>
        public static List<ComboBoxBindItem> ListHardwareReleaseTypes(int customerCode)
        {
            // On a static class, GetFields returns the public static fields, which here are only
            // the int constants, so GetRawConstantValue yields each id. Reflection does not
            // guarantee declaration order.
            List<ComboBoxBindItem> list = typeof(HardwareReleaseIDs).GetFields()
                .Select(f => new ComboBoxBindItem((int)f.GetRawConstantValue(), f.Name))
                .ToList();
            // Ids 30 and 40 have no constant in HardwareReleaseIDs and always come after the
            // reflected entries.
            list.Add(new ComboBoxBindItem(30, "EB"));
            list.Add(new ComboBoxBindItem(40, "EX"));
            return list;
        }

        /// <summary>
        /// The product releases, by id, named in the given language ("english" or "russian").
        /// </summary>
        public static List<ComboBoxBindItem> ListProductReleaseTypes(string language)
        {
            // The compare ignores case, so the stored default "English" and any other value, null
            // included, give English names.
            bool russian = string.Equals(language, "russian", StringComparison.OrdinalIgnoreCase);
            // Ids 2 and 15 have no ProductReleases member and keep the same name in both
            // languages; 12 and 13 come from ReleaseType.
            return new List<ComboBoxBindItem>
            {
                new ComboBoxBindItem((int)Common.ProductReleases.ECU, russian ? "ЭБУ" : "ECU"),
                new ComboBoxBindItem(2, "X3 Fast"),
                new ComboBoxBindItem((int)Common.ProductReleases.PromoECU, russian ? "Промо ЭБУ" : "Promo ECU"),
                new ComboBoxBindItem((int)Common.ProductReleases.TestMap, russian ? "Тестовая карта" : "Test Map"),
                new ComboBoxBindItem((int)Common.ProductReleases.TestProgram, russian ? "Тестовая программа" : "Test Program"),
                new ComboBoxBindItem((int)Common.ProductReleases.TCU, russian ? "БУ КПП" : "TCU"),
                new ComboBoxBindItem((int)Common.ProductReleases.PromoTCU, russian ? "Промо БУ КПП" : "Promo TCU"),
                new ComboBoxBindItem((int)Common.ProductReleases.ETC, russian ? "Электронная дроссельная заслонка" : "ETC"),
                new ComboBoxBindItem((int)Common.ProductReleases.FanControl, russian ? "Управление вентилятором" : "Fan Control"),
                new ComboBoxBindItem((int)Common.ProductReleases.ClimateControl, russian ? "Климат-контроль" : "Climate Control"),
                new ComboBoxBindItem((int)Common.ProductReleases.SignalConverter, russian ? "Преобразователь сигнала" : "Signal Converter"),
                new ComboBoxBindItem((int)TuningLibrary.BL.Enum.Shared.ReleaseType.CoreTUNe2USB, "Core TUNe2USB"),
                new ComboBoxBindItem((int)TuningLibrary.BL.Enum.Shared.ReleaseType.CoreEEZi, "Core EEZi"),
                new ComboBoxBindItem(15, "X3 Pro")
            };
        }

        /// <summary>
        /// The firmware versions, by id.
        /// </summary>
        public static List<ComboBoxBindItem> ListFirmwareVersionTypes()
        {
            // Gives one entry per FirmwareVersions member, ids 1 to 19, described by the member's
            // own name; for example, 16 gives "AlvivoRacing_ECU".
            return System.Enum.GetValues(typeof(Common.FirmwareVersions)).Cast<Common.FirmwareVersions>()
                .Select(v => new ComboBoxBindItem((int)v, v.ToString()))
                .ToList();
        }
        #endregion
    }
}
