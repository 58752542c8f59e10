using System.Windows;

namespace DeviceManager.WPF.Controls.DispatchControl
{
    /// <summary>
    /// The dispatch window the main window shows.
    /// </summary>
    public partial class DispatchControl : Window
    {
        public DispatchControl()
        {
            InitializeComponent();
        }
    }
}
