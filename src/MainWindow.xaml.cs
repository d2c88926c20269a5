using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AForge.Video;
using AForge.Video.DirectShow;

namespace ScreenLock
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the lock screen. It closes, which ends the program,
    /// when Recognition finds a registered user in the camera image.
    /// </summary>
    public partial class MainWindow : Window
    {
        // Delegate for the result of Recognition: the matched user, or null
        public delegate void RecognitionCallback(FRUser user);

        // Delegate to close all dialogs
        public delegate void CloseDialog();
        /// <summary>
        /// Raised when MainWindow closes, so that open Settings and Adduser windows close too.
        /// </summary>
        public static event CloseDialog CloseDialog_delegate;

        /// <summary>
        /// The registered users by ID, read from template.txt at start.
        /// </summary>
        public static Dictionary<string, FRUser> UserList = new Dictionary<string, FRUser>();

        public VideoCaptureDevice VideoSource;

        /// <summary>
        /// Latest webcam frame. It is written on the capture thread and read on the UI thread by
        /// the timer.
        /// </summary>
        Bitmap mb;
        private readonly object mFrameLock = new object();
        private DispatcherTimer mRecognitionTimer;
        private volatile bool mRecognizing = false;
        private Settings mSettings;

        public MainWindow()
        {
            InitializeComponent();
            LoadUserList();
            OpenCamera();

            mRecognitionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            mRecognitionTimer.Tick += RecognitionTimer_Tick;
            mRecognitionTimer.Start();
        }

        // Reads each line "ID===template base64!!!photo base64" as Adduser.Add_Click writes it
        private void LoadUserList()
        {
            string templeFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                  "/Fabrikam Labs/ScreenLock/";
            // Adduser and Settings write template.txt into this folder
            Directory.CreateDirectory(templeFolder);
            string templeFile = templeFolder + "template.txt";
            if (!File.Exists(templeFile))
                return;

            foreach (string line in File.ReadAllLines(templeFile))
            {
                string[] idAndRest = line.Split(new string[] { "===" }, 2, StringSplitOptions.None);
                if (idAndRest.Length < 2)
                    continue;
                string[] templeteAndPhoto = idAndRest[1].Split(new string[] { "!!!" }, 2, StringSplitOptions.None);
                if (templeteAndPhoto.Length < 2)
                    continue;
                UserList[idAndRest[0]] = new FRUser
                {
                    Id = idAndRest[0],
                    Templete = Convert.FromBase64String(templeteAndPhoto[0]),
                    Photo = templeteAndPhoto[1]
                };
            }
        }

        private void OpenCamera()
        {
            FilterInfoCollection WebCams = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (WebCams.Count == 0)
            {
                Status.Text = "No camera was found.";
                return;
            }
            // Only the first video input device is used.
            VideoSource = new VideoCaptureDevice(WebCams[0].MonikerString);
            VideoSource.NewFrame += new NewFrameEventHandler(VideoSource_NewFrame);
            VideoSource.Start();
        }

        private void VideoSource_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // Clones because the frame bitmap belongs to the capture source.
            Bitmap frame = (Bitmap)eventArgs.Frame.Clone();
            // Shown before it is shared, so the two threads never use one bitmap at once
            var bi = CommonFunc.ConvertBitmapImage(frame);
            lock (mFrameLock)
            {
                if (mb != null)
                    mb.Dispose();
                mb = frame;
            }
            // NewFrame runs on the capture thread, so the control is updated through the Dispatcher.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                CameraImage.Source = bi;
            }));
        }

        // About once a second, while no recognition is running, matches the newest frame
        private void RecognitionTimer_Tick(object sender, EventArgs e)
        {
            if (mRecognizing)
                return;
            Bitmap frame;
            lock (mFrameLock)
            {
                if (mb == null)
                    return;
                frame = (Bitmap)mb.Clone();
            }
            mRecognizing = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                new Recognition(CommonFunc.GetBase64(frame), Recognition_Callback).StartRecognition();
                mRecognizing = false;
            });
        }

        // Called with null when nothing matches: the screen stays locked.
        private void Recognition_Callback(FRUser user)
        {
            if (user == null)
                return;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                this.Close();
            }));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Only single dialog
            if ((mSettings == null) || (mSettings.IsVisible == false))
            {
                mSettings = new Settings();
                mSettings.Show();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            mRecognitionTimer.Stop();
            if (VideoSource != null && VideoSource.IsRunning)
            {
                VideoSource.SignalToStop();
            }
            if (CloseDialog_delegate != null)
            {
                CloseDialog_delegate();
            }
        }
    }
}
