// Stand-in for the AForge DirectShow camera (AForge.Video.DirectShow): one camera whose frames are
// read from an image file. The device's moniker is the file's path: AFORGE_CAMERA_IMAGE, or
// camera.png beside the program. Frames are raised on a timer thread, like a running camera.
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid(0x860BB310, 0x5D01, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
    }

    public class FilterInfo
    {
        public string MonikerString { get; private set; }

        public FilterInfo(string monikerString)
        {
            MonikerString = monikerString;
        }
    }

    public class FilterInfoCollection : CollectionBase
    {
        // Lists the camera when its image file exists; other categories have no devices.
        public FilterInfoCollection(Guid category)
        {
            if (category != FilterCategory.VideoInputDevice)
            {
                return;
            }
            string path = Environment.GetEnvironmentVariable("AFORGE_CAMERA_IMAGE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera.png");
            }
            if (File.Exists(path))
            {
                InnerList.Add(new FilterInfo(path));
            }
        }

        public FilterInfo this[int index]
        {
            get { return (FilterInfo)InnerList[index]; }
        }
    }

    public class VideoCaptureDevice
    {
        const int FramePeriod = 100; // ms, about 10 frames a second

        private string source;
        private Timer timer;
        private readonly object sync = new object();

        public event NewFrameEventHandler NewFrame;

        public VideoCaptureDevice(string deviceMoniker)
        {
            source = deviceMoniker;
        }

        public void Start()
        {
            lock (sync)
            {
                if (timer == null)
                {
                    timer = new Timer(Tick, null, 0, Timeout.Infinite);
                }
            }
        }

        // Stops the frames without waiting for one being raised, so a caller that a frame handler
        // waits on cannot deadlock.
        public void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void Tick(object state)
        {
            try
            {
                // The file is read into memory each time, so it is not locked and may be replaced.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(source)))
                using (Bitmap image = new Bitmap(ms))
                using (Bitmap frame = new Bitmap(image))
                {
                    NewFrameEventHandler handler = NewFrame;
                    if (handler != null)
                    {
                        handler(this, new NewFrameEventArgs(frame));
                    }
                }
            }
            catch (IOException)
            {
                // The file is missing or being written: no frame this time.
            }
            catch (ArgumentException)
            {
                // Not a readable image: no frame this time.
            }
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Change(FramePeriod, Timeout.Infinite);
                }
            }
        }
    }
}
