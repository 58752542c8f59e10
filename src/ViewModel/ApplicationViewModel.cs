/*
 * Stores each property in its own backing field through Set. Set raises PropertyChanged with the
 * property's name only when the new value differs, so bindings refresh on a real change and a
 * repeated identical reading raises nothing. Live readings and connection settings work the same
 * way.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DeviceManager.WPF.ViewModel
{
    /// <summary>
    /// The main window's data context: the device's live readings and the connection settings.
    /// </summary>
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// One backing field per int property below, named to match.
        /// </summary>
        private int rpm, speed, map, throttleTPS, lambda, waterTemperature, airTemperature, pot, altitude, fuelPressure, downSwitch, upSwitch, pedalTPS, errorCode;
        private double battery;
        private bool bluetoothDevice;
        private int bluetoothDeviceDelay;
        private string language;
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The object overload of Equals boxes value types and handles null. Example: RPM 3000
            // → 3000 raises nothing; 3000 → 3100 raises "RPM". Setting Language to null when it is
            // already null also raises nothing.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            // CallerMemberName supplies the calling property's name, e.g. "Battery". With no
            // subscribers the null-conditional call raises nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Realtime Values
        public int RPM { get { return rpm; } set { Set(ref rpm, value); } }
        public int Speed { get { return speed; } set { Set(ref speed, value); } }
        public int Map { get { return map; } set { Set(ref map, value); } }
        public int ThrottleTPS { get { return throttleTPS; } set { Set(ref throttleTPS, value); } }
        public int Lambda { get { return lambda; } set { Set(ref lambda, value); } }
        public int WaterTemperature { get { return waterTemperature; } set { Set(ref waterTemperature, value); } }
        public int AirTemperature { get { return airTemperature; } set { Set(ref airTemperature, value); } }
        public int POT { get { return pot; } set { Set(ref pot, value); } }
        /// <summary>
        /// The only double; a change of any size, e.g. 12.0 → 12.1, raises the event.
        /// </summary>
        public double Battery { get { return battery; } set { Set(ref battery, value); } }
        public int Altitude { get { return altitude; } set { Set(ref altitude, value); } }
        public int FuelPressure { get { return fuelPressure; } set { Set(ref fuelPressure, value); } }
        public int DownSwitch { get { return downSwitch; } set { Set(ref downSwitch, value); } }
        public int UpSwitch { get { return upSwitch; } set { Set(ref upSwitch, value); } }
        public int PedalTPS { get { return pedalTPS; } set { Set(ref pedalTPS, value); } }
        public int ErrorCode { get { return errorCode; } set { Set(ref errorCode, value); } }
        #endregion

        #region Settings
        /// <summary>
        /// Settings use the same Set, so a binding sees a change of setting exactly as it sees a
        /// new reading.
        /// </summary>
        public bool BluetoothDevice { get { return bluetoothDevice; } set { Set(ref bluetoothDevice, value); } }
        public int BluetoothDeviceDelay { get { return bluetoothDeviceDelay; } set { Set(ref bluetoothDeviceDelay, value); } }
        public string Language { get { return language; } set { Set(ref language, value); } }
        #endregion
    }
}
