using System.Windows;

namespace TuningLibrary.BL.SharedControls.Connection
{
    /// <summary>
    /// Shows that a connection is being made; its owner closes it.
    /// </summary>
    public partial class Connection : Window
    {
        public Connection()
        {
            InitializeComponent();
        }
    }
}
