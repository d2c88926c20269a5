// Stand-in for AForge.NET video capture (namespaces AForge.Video and AForge.Video.DirectShow),
// which no registry here serves; the camera itself is a device. It holds only the members that
// ScreenLock calls, written from those callers. The camera plays a still image: when the
// environment variable CAMERA_IMAGE names an image file, there is one video input device, whose
// moniker is that path; otherwise there is none.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; private set; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    public enum FilterCategory
    {
        VideoInputDevice
    }

    public class FilterInfo
    {
        public string MonikerString { get; set; }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public FilterInfoCollection(FilterCategory category)
        {
            string image = Environment.GetEnvironmentVariable("CAMERA_IMAGE");
            if (!string.IsNullOrEmpty(image))
            {
                Add(new FilterInfo { MonikerString = image });
            }
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
    }

    public class VideoCaptureDevice
    {
        private readonly string imageFile;
        private Thread thread;
        private ManualResetEvent stopEvent;

        public event AForge.Video.NewFrameEventHandler NewFrame;

        /// <summary>
        /// The device's one capability has the image's size.
        /// </summary>
        public VideoCaptureDevice(string moniker)
        {
            imageFile = moniker;
            using (Image image = Image.FromFile(moniker))
            {
                VideoCapabilities = new VideoCapabilities[] { new VideoCapabilities { FrameSize = image.Size } };
            }
        }

        public VideoCapabilities[] VideoCapabilities { get; private set; }

        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning
        {
            get { return thread != null && thread.IsAlive; }
        }

        // Raises NewFrame about ten times a second, on a background thread, until SignalToStop
        public void Start()
        {
            if (IsRunning)
                return;
            stopEvent = new ManualResetEvent(false);
            thread = new Thread(PlayImage) { IsBackground = true };
            thread.Start(stopEvent);
        }

        public void SignalToStop()
        {
            if (stopEvent != null)
                stopEvent.Set();
        }

        private void PlayImage(object stop)
        {
            do
            {
                using (Bitmap frame = new Bitmap(imageFile))
                {
                    AForge.Video.NewFrameEventHandler handler = NewFrame;
                    if (handler != null)
                        handler(this, new AForge.Video.NewFrameEventArgs(frame));
                }
            } while (!((ManualResetEvent)stop).WaitOne(100));
        }
    }
}
