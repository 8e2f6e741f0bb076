using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace PasID
{
    /// <summary>
    /// The program's name and version, opened from the certificate page.
    /// </summary>
    public partial class InfoPage : Page
    {
        public InfoPage()
        {
            InitializeComponent();
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            textName.Text = name.Name;
            textVersion.Text = "Версія " + name.Version;
        }

        void BackClick(object sender, RoutedEventArgs e)
        {
            // Back to the certificate page, the only page that opens this one.
            MainWindow win = (MainWindow)Window.GetWindow(this);
            win.frame.Content = win.pCert;
        }
    }
}
