using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenLock
{
    /// <summary>
    /// Image conversions shared by the windows and Recognition.
    /// </summary>
    public static class CommonFunc
    {
        // Image for an Image control
        public static BitmapImage ConvertBitmapImage(Image image)
        {
            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Bmp);
            return StreamToBitmapImage(ms);
        }

        /// <summary>
        /// The image scaled to the width, its height in proportion.
        /// </summary>
        public static Image ZoomImage(Image image, int width)
        {
            Bitmap zoomed = new Bitmap(width, image.Height * width / image.Width);
            using (Graphics g = Graphics.FromImage(zoomed))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, zoomed.Width, zoomed.Height);
            }
            return zoomed;
        }

        // The image as JPEG, in base64
        public static string GetBase64(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// The stream is not closed: Image.FromStream needs it while the image lives.
        /// </summary>
        public static Image Base64ToImage(string base64)
        {
            return Image.FromStream(new MemoryStream(Convert.FromBase64String(base64)));
        }

        public static BitmapImage Base64StringToBitmapImage(string base64)
        {
            return StreamToBitmapImage(new MemoryStream(Convert.FromBase64String(base64)));
        }

        // The file is read whole, so it is not left open
        public static BitmapImage LoadImage(string path)
        {
            return StreamToBitmapImage(new MemoryStream(File.ReadAllBytes(path)));
        }

        /// <summary>
        /// Frozen, so that a BitmapImage made on the capture thread can be shown by the UI thread.
        /// </summary>
        private static BitmapImage StreamToBitmapImage(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = stream;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
    }
}
