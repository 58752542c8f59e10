using System.Windows;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    /// <summary>
    /// The release notes of this version, shown modeless.
    /// </summary>
    public partial class ReleaseNotes : Window
    {
        public ReleaseNotes()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
