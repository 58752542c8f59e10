using System.Windows;

namespace DeviceManager.WPF
{
    /// <summary>
    /// The application; opens MainWindow (StartupUri).
    /// </summary>
    public partial class App : Application
    {
    }
}
