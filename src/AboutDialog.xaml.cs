using System.Windows;

namespace EBVibration
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            // Loads the XAML, so tb_build exists when MainWindow fills it.
            InitializeComponent();
        }
    }
}
