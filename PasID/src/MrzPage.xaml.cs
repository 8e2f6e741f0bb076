using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AForge.Video;
using AForge.Video.DirectShow;
using UaIdRLib;
using Bitmap = System.Drawing.Bitmap;

namespace PasID
{
    /// <summary>
    /// Scans the MRZ of the document with the camera, then waits for the document on the card
    /// reader and hands it over to DataPage.
    /// </summary>
    public partial class MrzPage : Page
    {
        // MessagePage.Show takes it on the UI thread while an error is shown (ShowError releases
        // it); the worker threads take and release it at each step, so they wait meanwhile.
        public static Mutex mutexObj = new Mutex();

        public Thread scanThread;   // frames -> recogniser -> MRZ
        public Thread findThread; // waits for the card
        public volatile bool stopScan;
        public volatile bool stopFind;
        public Process recognizer;  // the recogniser while it runs
        public VideoCaptureDevice LocalWebCam;
        public bool CamExist;

        static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(10);
        static readonly TimeSpan CardTimeout = TimeSpan.FromSeconds(60);
        const string MrzChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<";

        MainWindow win;
        string mrz;
        readonly object frameLock = new object();
        Bitmap lastFrame;         // the newest frame, not yet recognised
        DateTime lastFrameTime;
        bool framesSeen;
        readonly string framePath = Path.Combine(Path.GetTempPath(), "PasID_frame.png");

        public MrzPage()
        {
            InitializeComponent();
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;
        }

        // Each time the page is shown, scanning starts anew.
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            win = (MainWindow)Window.GetWindow(this);
            if ((scanThread != null && scanThread.IsAlive) || (findThread != null && findThread.IsAlive))
            {
                return;
            }
            StartScan();
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            stopScan = true;
            stopFind = true;
        }

        void StartScan()
        {
            textStatus.Text = "Піднесіть до камери сторінку документа з машинозчитуваною зоною (MRZ).";
            stopScan = false;
            stopFind = false;
            scanThread = new Thread(ScanMrz);
            scanThread.IsBackground = true;
            scanThread.Start();
        }

        // scanThread: runs the recogniser on the newest frame until an MRZ with valid check digits
        // is found, then stops the camera and starts findThread.
        void ScanMrz()
        {
            if (!StartCamera())
            {
                ShowError(EnumError.errCamConnect, "Камеру не знайдено. Підключіть камеру і спробуйте ще раз.");
                return;
            }
            while (!stopScan)
            {
                mutexObj.WaitOne();
                mutexObj.ReleaseMutex();
                bool stalled, seen;
                Bitmap frame = TakeFrame(out stalled, out seen);
                if (frame == null)
                {
                    if (stalled)
                    {
                        // No frames: the camera is held by another program, or it went away.
                        StopCamera();
                        if (seen)
                        {
                            ShowError(EnumError.errBreakConnect, "Зв'язок з камерою втрачено. Перевірте підключення камери.");
                        }
                        else
                        {
                            ShowError(EnumError.errCamBusy, "Камера не передає зображення: можливо, її використовує інша програма.");
                        }
                        if (stopScan)
                        {
                            return;
                        }
                        if (!StartCamera())
                        {
                            ShowError(EnumError.errCamConnect, "Камеру не знайдено. Підключіть камеру і спробуйте ще раз.");
                            return;
                        }
                    }
                    Thread.Sleep(100);
                    continue;
                }

                string text;
                try
                {
                    text = Recognize(frame);
                }
                catch (ExternalException)
                {
                    // Win32Exception: the recogniser is not installed; otherwise the frame could
                    // not be saved.
                    StopCamera();
                    ShowError(EnumError.errImageProc, "Помилка обробки зображення: не вдалося запустити програму розпізнавання tesseract.");
                    return;
                }
                finally
                {
                    frame.Dispose();
                }

                string found = FindMrz(text);
                if (found != null && !stopScan)
                {
                    mrz = found;
                    StopCamera();
                    findThread = new Thread(FindCard);
                    findThread.IsBackground = true;
                    findThread.Start();
                    return;
                }
            }
            StopCamera();
        }

        // findThread: waits for the document on the reader and hands it to DataPage. Errors
        // (no reader, no document in time, not a document) are shown and scanning starts again.
        void FindCard()
        {
            SetStatus("MRZ розпізнано. Покладіть документ на зчитувач карток.");
            DateTime start = DateTime.Now;
            while (!stopFind)
            {
                mutexObj.WaitOne();
                mutexObj.ReleaseMutex();
                IdCardReader ir = new IdCardReader();
                if (ir.connect())
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (!stopFind)
                        {
                            win.frame.Content = win.pWait;
                            win.pData.ReadCard(ir, mrz);
                        }
                    }));
                    return;
                }
                int er = ir.getLastErrorCode();
                if (er == IdCardReader.ER_NO_CARD && DateTime.Now - start < CardTimeout)
                {
                    Thread.Sleep(500);
                    continue;
                }
                ShowError(DataPage.ErrorCode(er), DataPage.ErrorText(er));
                Dispatcher.Invoke(new Action(() =>
                {
                    if (!stopFind)
                    {
                        StartScan();
                    }
                }));
                return;
            }
        }

        // The recogniser reads the frame from a file and prints the text it finds.
        string Recognize(Bitmap frame)
        {
            frame.Save(framePath, System.Drawing.Imaging.ImageFormat.Png);
            ProcessStartInfo si = new ProcessStartInfo("tesseract",
                "\"" + framePath + "\" stdout --psm 6 -c tessedit_char_whitelist=" + MrzChars);
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            if (recognizer != null)
            {
                recognizer.Dispose();
            }
            recognizer = new Process();
            recognizer.StartInfo = si;
            recognizer.Start();
            string text = recognizer.StandardOutput.ReadToEnd();
            recognizer.WaitForExit();
            return text;
        }

        /// <summary>
        /// Finds a TD3 (two lines of 44, "P") or TD1 (three lines of 30, "I") MRZ whose check
        /// digits hold; returns its lines joined, or null.
        /// </summary>
        static string FindMrz(string text)
        {
            List<string> lines = new List<string>();
            foreach (string line in text.Split('\n'))
            {
                lines.Add(line.Replace(" ", "").Replace("\r", "").ToUpper());
            }
            for (int i = 0; i < lines.Count; i++)
            {
                if (i + 1 < lines.Count && lines[i].Length == 44 && lines[i + 1].Length == 44
                    && lines[i][0] == 'P' && Td3Valid(lines[i + 1]))
                {
                    return lines[i] + lines[i + 1];
                }
                if (i + 2 < lines.Count && lines[i].Length == 30 && lines[i + 1].Length == 30 && lines[i + 2].Length == 30
                    && lines[i][0] == 'I' && Td1Valid(lines[i], lines[i + 1]))
                {
                    return lines[i] + lines[i + 1] + lines[i + 2];
                }
            }
            return null;
        }

        // Document number, birth date, expiry date, personal number and the composite digit.
        static bool Td3Valid(string l2)
        {
            return Check(l2.Substring(0, 9), l2[9]) && Check(l2.Substring(13, 6), l2[19])
                && Check(l2.Substring(21, 6), l2[27]) && Check(l2.Substring(28, 14), l2[42])
                && Check(l2.Substring(0, 10) + l2.Substring(13, 7) + l2.Substring(21, 22), l2[43]);
        }

        // A '<' in place of the number's digit marks a longer number continued in the optional
        // data; the composite digit still covers it.
        static bool Td1Valid(string l1, string l2)
        {
            return (l1[14] == '<' || Check(l1.Substring(5, 9), l1[14]))
                && Check(l2.Substring(0, 6), l2[6]) && Check(l2.Substring(8, 6), l2[14])
                && Check(l1.Substring(5, 25) + l2.Substring(0, 7) + l2.Substring(8, 7) + l2.Substring(18, 11), l2[29]);
        }

        // A filler digit counts as 0 (an empty personal number).
        static bool Check(string field, char digit)
        {
            int value = digit == '<' ? 0 : digit - '0';
            return new ChecksumCalculator().Checksum(field) == value;
        }

        bool StartCamera()
        {
            FilterInfoCollection cams = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (cams.Count == 0)
            {
                return false;
            }
            lock (frameLock)
            {
                lastFrameTime = DateTime.Now;
                framesSeen = false;
            }
            LocalWebCam = new VideoCaptureDevice(cams[0].MonikerString);
            LocalWebCam.NewFrame += Cam_NewFrame;
            LocalWebCam.Start();
            CamExist = true;
            return true;
        }

        void StopCamera()
        {
            if (CamExist)
            {
                LocalWebCam.Stop();
                LocalWebCam.NewFrame -= Cam_NewFrame;
                CamExist = false;
            }
            bool stalled, seen;
            Bitmap frame = TakeFrame(out stalled, out seen);
            if (frame != null)
            {
                frame.Dispose();
            }
        }

        // Camera thread: keeps the newest frame for scanThread and shows it on the page.
        public void Cam_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            Bitmap frame = new Bitmap(eventArgs.Frame);
            byte[] bmp;
            using (MemoryStream ms = new MemoryStream())
            {
                frame.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                bmp = ms.ToArray();
            }
            System.Windows.Media.Imaging.BitmapImage shown = DataPage.ImageFromBytes(bmp);
            lock (frameLock)
            {
                if (lastFrame != null)
                {
                    lastFrame.Dispose();
                }
                lastFrame = frame;
                lastFrameTime = DateTime.Now;
                framesSeen = true;
            }
            Dispatcher.BeginInvoke(new Action(() => imgCam.Source = shown));
        }

        // Takes the newest frame; stalled tells that none came for FrameTimeout.
        Bitmap TakeFrame(out bool stalled, out bool seen)
        {
            lock (frameLock)
            {
                Bitmap frame = lastFrame;
                lastFrame = null;
                stalled = frame == null && DateTime.Now - lastFrameTime > FrameTimeout;
                seen = framesSeen;
                return frame;
            }
        }

        void SetStatus(string text)
        {
            Dispatcher.Invoke(new Action(() => textStatus.Text = text));
        }

        /// <summary>
        /// Shows an error in MessagePage from any thread and returns when it is closed. With -a
        /// the error code goes to the XML file and the program closes.
        /// </summary>
        public static void ShowError(int code, string text)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow w = (MainWindow)Application.Current.MainWindow;
                if (w == null || !w.exist)
                {
                    return;
                }
                try
                {
                    MessagePage.Show(text, w);
                }
                finally
                {
                    mutexObj.ReleaseMutex();
                }
                if (((App)Application.Current).IsArg)
                {
                    DataPage.SaveXml(new OutData(code));
                    w.Close();
                }
            }));
        }

        /// <summary>
        /// Shows a warning from any thread; its text must hold a word MessagePage takes for a
        /// warning ("сайтів", "надішліть"), as warnings do not take mutexObj.
        /// </summary>
        public static void ShowWarning(string text)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow w = (MainWindow)Application.Current.MainWindow;
                if (w != null && w.exist)
                {
                    MessagePage.Show(text, w);
                }
            }));
        }
    }
}
