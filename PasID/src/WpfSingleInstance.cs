using System;
using System.Threading;
using System.Windows;

namespace PasID
{
    /// <summary>
    /// Keeps one running copy of the program: a second start wakes the running copy's window and
    /// ends itself.
    /// </summary>
    public static class WpfSingleInstance
    {
        // Kept for the life of the process, so the named event stays open while the program runs.
        private static EventWaitHandle wakeEvent;

        private static SingleInstanceModes mode = SingleInstanceModes.ForEveryUser;

        public static void Make(string name, Application app)
        {
            // ForEveryUser gives each user his own running copy; otherwise the name alone counts.
            string eventName = name + "_SingleInstance";
            if (mode == SingleInstanceModes.ForEveryUser)
            {
                eventName += "_" + Environment.UserDomainName + "_" + Environment.UserName;
            }

            bool created;
            wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out created);
            if (!created)
            {
                // Another copy runs: wake it and end this one.
                wakeEvent.Set();
                app.Shutdown();
                return;
            }

            // The first copy waits for later starts on a background thread.
            Thread waiter = new Thread(() =>
            {
                while (wakeEvent.WaitOne())
                {
                    app.Dispatcher.BeginInvoke(new Action(() => BringUp(app)));
                }
            });
            waiter.IsBackground = true;
            waiter.Start();
        }

        private static void BringUp(Application app)
        {
            Window w = app.MainWindow;
            if (w == null)
            {
                return;
            }
            if (w.WindowState == WindowState.Minimized)
            {
                w.WindowState = WindowState.Normal;
            }
            w.Show();
            w.Activate();
            // Topmost on and off lifts the window above the others where Activate alone may only
            // flash its taskbar button.
            w.Topmost = true;
            w.Topmost = false;
        }
    }
}
