// Stand-in for the AForge video library (AForge.Video): the frame event types that PasID uses.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        private Bitmap frame;

        public NewFrameEventArgs(Bitmap frame)
        {
            this.frame = frame;
        }

        // The frame is disposed after the handlers return, so a handler that keeps it must clone it.
        public Bitmap Frame
        {
            get { return frame; }
        }
    }
}
