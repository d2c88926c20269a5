/*
 * Registers a new face user from an ID and a photo, taken either from an image file or from a
 * webcam shot, and stores it in the shared MainWindow.UserList. Each photo goes through Luxand
 * FSDK face detection and template extraction into mFRUser. Add stays enabled only while a face
 * photo exists and the ID is non-empty and not already in the list. Add_Click then rewrites the
 * template file from the whole list and raises UpdateUserlist_delegate so Settings can refresh.
 * Webcam frames arrive on the capture thread and are handed to the UI thread through mb under
 * mFrameLock.
 */
using Luxand;
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Threading;
using AForge.Video;
using AForge.Video.DirectShow;

namespace ScreenLock
{
    /// <summary>
    /// Interaction logic for Adduser.xaml
    /// </summary>
    public partial class Adduser : Window
    {
        // Delegate to update userlist
        public delegate void UpdateUserlist();
        /// <summary>
        /// Static, so each subscriber stays referenced until it unsubscribes. Add_Click raises it
        /// when a subscriber exists.
        /// </summary>
        public static event UpdateUserlist UpdateUserlist_delegate;

        private string UserID = String.Empty;
        /// <summary>
        /// Base64 of a ZoomImage copy of the chosen photo or shot. Empty means there is no usable
        /// face photo, and every Add enablement check treats empty as disabled.
        /// </summary>
        private string Photobase64 = String.Empty;
        /// <summary>
        /// The single record this window fills: Templete is set when a face is found, Id is set
        /// once the ID passes the duplicate check, and Photo is set in Add_Click.
        /// </summary>
        private FRUser mFRUser;
        /// <summary>
        /// Enumerated on the first Open Camera click. It is reset to null when no device exists, so
        /// the next click enumerates again.
        /// </summary>
        FilterInfoCollection WebCams;
        public VideoCaptureDevice VideoSource;

        /// <summary>
        /// Latest webcam frame. It is written on the capture thread and read on the UI thread when
        /// "Shot" is clicked, each under mFrameLock.
        /// </summary>
        Bitmap mb;
        private readonly object mFrameLock = new object();

        public Adduser()
        {
            InitializeComponent();
            mFRUser = new FRUser();

            // Add is enabled only later, once a face photo and a new, non-empty ID both exist.
            Add.IsEnabled = false;

            // The event is static, so it is released in Window_Closing; otherwise the closed
            // window would stay referenced by it.
            MainWindow.CloseDialog_delegate += MainWindow_CloseDialog_delegate;

        }
        /******* MainWindow delegate : Close all dialog when closing MainWindow ******/
        private void MainWindow_CloseDialog_delegate()
        {
            this.Close();
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // SignalToStop only asks the capture thread to stop and returns without waiting for
            // it.
            if (VideoSource != null && VideoSource.IsRunning)
            {
                VideoSource.SignalToStop();
            }
            MainWindow.CloseDialog_delegate -= MainWindow_CloseDialog_delegate;

        }

        // Close window
        private void CloseWindows_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SelectPhoto_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                InitialDirectory = "c:\\",
                RestoreDirectory = true
            };
            dialog.Filter = "JPeg Image|*.jpg|Png Image|*.png";
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Console.WriteLine("SelectPhoto_Click = " + dialog.FileName);
                // Cleared first, so a file without a face leaves no photo behind.
                Photobase64 = "";

                // The file is opened twice because each Image.FromStream call takes its own
                // stream. Each is closed once its image is read, so the file is not left locked.
                FSDK.CImage image1;
                using (Stream file = dialog.OpenFile())
                {
                    System.Drawing.Image image = System.Drawing.Image.FromStream(file);
                    RecordPhoto.Source = CommonFunc.ConvertBitmapImage(image);
                    Photobase64 = CommonFunc.GetBase64(CommonFunc.ZoomImage(image, 320));
                }
                using (Stream file = dialog.OpenFile())
                {
                    image1 = new FSDK.CImage(System.Drawing.Image.FromStream(file));
                }
                // DetectFace reports a zero width when no face is found. That case clears the
                // photo, shows Photo_wMSG and keeps Add disabled.
                Luxand.FSDK.TFacePosition facePosition = image1.DetectFace();
                if (facePosition.w == 0)
                {
                    Console.WriteLine("SelectPhoto_Click NO FACE");
                    Photobase64 = "";

                    Photo_wMSG.Visibility = Visibility.Visible;
                    Add.IsEnabled = false;
                }
                else
                {
                    Photo_wMSG.Visibility = Visibility.Collapsed;
                    Luxand.FSDK.TPoint[] facialFeatures;
                    Luxand.FSDK.DetectFacialFeaturesInRegion(image1.ImageHandle, ref facePosition, out facialFeatures);

                    byte[] FaceTemplate;
                    Luxand.FSDK.GetFaceTemplateInRegion(image1.ImageHandle, ref facePosition, out FaceTemplate);
                    // Replaced by any later photo or shot, so the template always belongs to the
                    // last face seen.
                    mFRUser.Templete = FaceTemplate;

                    // Same rule as ID_TextBox_TextChanged: an empty ID or photo disables Add, an
                    // ID already in UserList shows ID_wMSG, and otherwise Id is recorded and Add
                    // is enabled.
                    if (ID_TextBox.Text.Equals(string.Empty) || Photobase64.Equals(string.Empty))
                    {
                        Add.IsEnabled = false;
                    }
                    else if (MainWindow.UserList.ContainsKey(ID_TextBox.Text))
                    {
                        this.ID_wMSG.Visibility = Visibility.Visible;
                        Add.IsEnabled = false;
                    }
                    else
                    {
                        ID_wMSG.Visibility = Visibility.Collapsed;
                        mFRUser.Id = ID_TextBox.Text;

                        if (ID_TextBox.Text.Equals(string.Empty))
                        {
                            Add.IsEnabled = false;
                        }
                        else
                        {
                            Add.IsEnabled = true;
                        }
                    }

                    
                }

                // The preview set from the stream above is replaced by one loaded from the file
                // path.
                RecordPhoto.Source = CommonFunc.LoadImage(dialog.FileName);
            }
        }


        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Photo is copied in only now, so the last selected photo or shot is the one stored.
            mFRUser.Photo = Photobase64;
            // Dictionary.Add throws on an existing key; the ID checks keep Add disabled while the
            // ID is already in the list.
            MainWindow.UserList.Add(ID_TextBox.Text, mFRUser);
            

            string templeFilename = "template.txt";
            // The file lives under the user's Personal folder. The directory is not created here,
            // so if it is missing the StreamWriter throws and the catch rolls the addition back.
            string templeFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                "/Fabrikam Labs/ScreenLock/" + templeFilename;

            try
            {
                
                // With append false, the whole file is rewritten from UserList, one line per user
                // in the form ID===base64 template!!!photo base64.
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(templeFile, false))
                {
                    foreach (KeyValuePair<string, FRUser> userlist in MainWindow.UserList)
                    {
                        sw.WriteLine(userlist.Key + "===" + Convert.ToBase64String(userlist.Value.Templete) + "!!!" + userlist.Value.Photo);

                    }
                }
            }
            catch (Exception ex)
            {
                // Not saved: the user leaves the list again and the window stays open
                MainWindow.UserList.Remove(ID_TextBox.Text);
                System.Windows.MessageBox.Show("The user could not be saved: " + ex.Message);
                return;
            }

            // No subscriber when the Settings window was closed before Add
            if (Adduser.UpdateUserlist_delegate != null)
            {
                // Settings rebuilds its list from UserList when this event fires.
                Adduser.UpdateUserlist_delegate();
            }
            this.Close();

        }

        private void Age_TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
           
           Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
           // PreviewTextInput sees typed text only, so any typed non-digit, such as "a", is
           // rejected.
           e.Handled = regex.IsMatch(e.Text);
        }

        private void ID_TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only letters, digits, underscore and hyphen pass. Typing a space or "." is blocked,
            // so IDs stay free of the "===" and "!!!" separators used in the file.
            Regex regex = new Regex("[^A-Za-z0-9_-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void Txt_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Console.WriteLine("Txt_PreviewKeyDown = ");
            // Ctrl+V is swallowed so pasting cannot bypass the PreviewTextInput filters; every
            // other key passes through.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.V)
                {
                    e.Handled = true;
                    return;
                }
            }
            e.Handled = false;
           
        }

        private void ID_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on each edit, so the warning and Add state follow the ID as it is typed.
            // mFRUser.Id only takes IDs that are not already in UserList, and an empty ID still
            // leaves Add disabled.
            if (MainWindow.UserList.ContainsKey(ID_TextBox.Text))
            {
                this.ID_wMSG.Visibility = Visibility.Visible;
                Add.IsEnabled = false;
            }
            else
            {
                ID_wMSG.Visibility = Visibility.Collapsed;
                mFRUser.Id = ID_TextBox.Text;

                if (ID_TextBox.Text.Equals(string.Empty) || Photobase64.Equals(string.Empty))
                {
                    Add.IsEnabled = false;
                }
                else
                {
                    Add.IsEnabled = true;
                }

            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void OPenCamera_Click(object sender, RoutedEventArgs e)
        {
            // The button caption is the mode. "Shot" means capture is running and this click takes
            // the picture; any other caption opens the camera.
            if (OPenCamera.Content.Equals("Shot"))
            {
                // The photo stays empty unless the frame taken below contains a face.
                Photobase64 = "";
                OPenCamera.Content = "Open Camera";
                SelectPhoto.IsEnabled = true;


                if (VideoSource.IsRunning)
                {
                    VideoSource.SignalToStop();
                }
                Thread.Sleep(200);

                // Clones because mb may be replaced and disposed by a later frame. With no frame
                // yet there is no shot, and Add stays disabled.
                Bitmap shot;
                lock (mFrameLock)
                {
                    shot = mb == null ? null : (Bitmap)mb.Clone();
                }
                if (shot == null)
                {
                    return;
                }
                // From here the path matches SelectPhoto_Click: the photo is encoded first, then
                // face detection decides whether it is kept.
                Photobase64 = CommonFunc.GetBase64(CommonFunc.ZoomImage(shot, 320));
                FSDK.CImage image1 = new FSDK.CImage(shot);
                Luxand.FSDK.TFacePosition facePosition = image1.DetectFace();
                // With no face, the photo is cleared and Add stays disabled; the button already
                // reads "Open Camera" again, so the user can retake.
                if (facePosition.w == 0)
                {
                    Console.WriteLine("SelectPhoto_Click NO FACE");
                    Photo_wMSG.Visibility = Visibility.Visible;
                    Photobase64 = "";
                    Add.IsEnabled = false;
                    return;
                }
                Photo_wMSG.Visibility = Visibility.Collapsed;

                Luxand.FSDK.TPoint[] facialFeatures;
                Luxand.FSDK.DetectFacialFeaturesInRegion(image1.ImageHandle, ref facePosition, out facialFeatures);

                byte[] FaceTemplate;
                Luxand.FSDK.GetFaceTemplateInRegion(image1.ImageHandle, ref facePosition, out FaceTemplate);
                mFRUser.Templete = FaceTemplate;

                // The same enablement rule as for a selected file, applied after a successful
                // shot.
                if (ID_TextBox.Text.Equals(string.Empty) || Photobase64.Equals(string.Empty))
                {
                    Add.IsEnabled = false;
                    
                    return;
                }
                else if (MainWindow.UserList.ContainsKey(ID_TextBox.Text))
                {
                    this.ID_wMSG.Visibility = Visibility.Visible;
                    Add.IsEnabled = false;
                    return;
                }
                else
                {
                    ID_wMSG.Visibility = Visibility.Collapsed;
                    mFRUser.Id = ID_TextBox.Text;
                    if (ID_TextBox.Text.Equals(string.Empty))
                    {

                        Add.IsEnabled = false;
                        return;
                    }
                    else
                    {

                        Add.IsEnabled = true;
                        return;
                    }
                }
            }
            else
            {


                if (WebCams == null)
                {

                    #region get WebCams
                    // Only the first video input device is used. With no devices, WebCams returns
                    // to null and the caption stays "Open Camera".
                    WebCams = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                    if (WebCams.Count == 0)
                    {
                        WebCams = null;
                        return;
                    }
                    VideoSource = new VideoCaptureDevice(WebCams[0].MonikerString);
                    #region change pixel
                    foreach (var capabilty in VideoSource.VideoCapabilities)
                    {
                        #region use 1280 * 720
                        Console.WriteLine("capabilty.FrameSize = {0}", capabilty.FrameSize);
                        // Picks the first capability whose width times height is 921600 pixels,
                        // such as 1280 x 720. If none matches, VideoResolution keeps the device
                        // default.
                        if ((capabilty.FrameSize.Height * capabilty.FrameSize.Width) == 921600)
                        {
                            VideoSource.VideoResolution = capabilty;
                            break;
                        }
                        #endregion
                    }
                    #endregion

                    // Attached only once, when the device is created, so reopening the camera does
                    // not add a second handler.
                    VideoSource.NewFrame += new NewFrameEventHandler(VideoSource_NewFrame);
                    #endregion
                }
                else if(VideoSource.IsRunning)
                {
                    // When reopening, the device may still be running from before; it is signalled
                    // to stop and then Start is called below.
                    VideoSource.SignalToStop();
                }

                // In capture mode, file selection and Add stay disabled until a shot succeeds.
                OPenCamera.Content = "Shot";
                SelectPhoto.IsEnabled = false;
                Photobase64 = "";
                Add.IsEnabled = false;
                VideoSource.Start();
            }

        }

        private void VideoSource_NewFrame(object sender, AForge.Video.NewFrameEventArgs eventArgs)
        {
            // Cloned so this handler owns the bitmap it keeps in mb. The clone is mirrored
            // horizontally, so both the preview and the shot are mirrored.
            Bitmap frame = (System.Drawing.Bitmap)eventArgs.Frame.Clone();
            frame.RotateFlip(RotateFlipType.RotateNoneFlipX);
            
            try
            {
                // Frozen, so that the bitmap created on the capture thread can be used by the UI thread.
                var bi = CommonFunc.ConvertBitmapImage(frame);

                // BeginInvoke queues the preview update on the UI thread without blocking the
                // capture thread.
                Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                {
                    RecordPhoto.Source = bi;

                }));
            }
            catch (Exception ex)
            {
            }            

            // The frame is shown before it is shared, so the two threads never use one bitmap at once
            lock (mFrameLock)
            {
                // The previous frame is disposed when it is replaced. The shot path clones under
                // the same lock, so it never reads a disposed frame.
                if (mb != null)
                    mb.Dispose();
                mb = frame;
            }
        }
    }
}
