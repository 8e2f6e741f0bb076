/*
 * A modal dialog centred on its owner window; hyperlinks in it are opened outside the window, and
 * Show returns the inverse of its checkbox state.
 */
using System.Windows; 
using System.Windows.Navigation;
using System.Diagnostics;

namespace PasID
{
    /// <summary>
    /// Логика взаимодействия для WinVersion.xaml
    /// </summary>
    public partial class WinVersion : Window
    {
        public WinVersion()
        {
            InitializeComponent();
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        static public bool? Show(Window parent)
        {
            WinVersion w = new WinVersion() { Owner = parent, WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.Height };
            w.ShowDialog();
            // Checked yields false, unchecked true and indeterminate null; the value ShowDialog
            // returns is ignored.
            return w.chAsk.IsChecked!=null? !(bool)w.chAsk.IsChecked: null;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Assigning DialogResult closes the modal dialog.
            DialogResult = chAsk.IsChecked!=null ? (bool)!chAsk.IsChecked:null;

        }
    }
}
