/*
 * Parses command-line arguments at startup: either none, or exactly "-a" followed by a path, which
 * is stored with IsArg set. Single-instance handling and base startup then run in every case.
 */
using System.Windows;

namespace PasID {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        public bool IsArg = false;
        public string pathXML = "";

        public bool errWinShow = false;
        public bool errWinShow1 = false;

        protected override void OnStartup(StartupEventArgs e) {
            if(e.Args.Length > 0) {
                if(e.Args.Length == 2 && e.Args[0] == "-a") {
                    IsArg = true;
                    pathXML = e.Args[1];
                }
                else {
                    // Shutdown only requests exit code 1; execution continues through the lines
                    // below.
                    Shutdown(1);
                }
            }
            WpfSingleInstance.Make("PasID", this);
            base.OnStartup(e);
        }
    }
}
