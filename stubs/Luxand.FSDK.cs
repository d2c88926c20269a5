// Stand-in for the Luxand FaceSDK (namespace Luxand, class FSDK): a commercial library that no
// registry here serves. It holds only the members that ScreenLock calls, written from those
// callers. A face is the bounding box of the pixels that differ clearly from the image's
// background colour (its top-left pixel); its template is that box as a small grid of grey levels.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Luxand
{
    public static class FSDK
    {
        // A pixel is part of the face when a colour channel differs from the background by more
        private const int BackgroundDifference = 40;
        // The template is a grid of TemplateSize x TemplateSize grey levels
        private const int TemplateSize = 16;

        /// <summary>
        /// The bitmap of each handle, removed when its CImage is collected.
        /// </summary>
        private static readonly Dictionary<int, Bitmap> images = new Dictionary<int, Bitmap>();
        private static int lastHandle = 0;

        public struct TPoint
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The face's centre and width; w is 0 when there is no face.
        /// </summary>
        public struct TFacePosition
        {
            public int xc;
            public int yc;
            public int w;
        }

        public class CImage
        {
            public int ImageHandle { get; private set; }

            public CImage(Image image)
            {
                lock (images)
                {
                    ImageHandle = ++lastHandle;
                    images.Add(ImageHandle, new Bitmap(image));
                }
            }

            ~CImage()
            {
                lock (images)
                {
                    images.Remove(ImageHandle);
                }
            }

            public TFacePosition DetectFace()
            {
                TFacePosition face = new TFacePosition();
                int width, height;
                int[] pixels = ReadPixels(ImageHandle, out width, out height);
                int left = width, right = -1, top = height, bottom = -1;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (ColourDifference(pixels[y * width + x], pixels[0]) > BackgroundDifference)
                        {
                            left = Math.Min(left, x);
                            right = Math.Max(right, x);
                            top = Math.Min(top, y);
                            bottom = Math.Max(bottom, y);
                        }
                    }
                }
                if (right >= 0)
                {
                    face.xc = (left + right) / 2;
                    face.yc = (top + bottom) / 2;
                    face.w = right - left + 1;
                }
                return face;
            }

            // One face at the most
            public TFacePosition[] DetectMultipleFaces()
            {
                TFacePosition face = DetectFace();
                return face.w == 0 ? new TFacePosition[0] : new TFacePosition[] { face };
            }
        }

        // The corners of the face's box
        public static void DetectFacialFeaturesInRegion(int image, ref TFacePosition facePosition, out TPoint[] facialFeatures)
        {
            int left = facePosition.xc - facePosition.w / 2, right = left + facePosition.w - 1;
            int top = facePosition.yc - facePosition.w / 2, bottom = top + facePosition.w - 1;
            facialFeatures = new TPoint[]
            {
                new TPoint { x = left, y = top }, new TPoint { x = right, y = top },
                new TPoint { x = left, y = bottom }, new TPoint { x = right, y = bottom }
            };
        }

        /// <summary>
        /// The face's box resampled to the grid, each cell averaged with its mirror cell, so that
        /// a mirrored camera frame gives the template of the same face in a photo file.
        /// </summary>
        public static void GetFaceTemplateInRegion(int image, ref TFacePosition facePosition, out byte[] faceTemplate)
        {
            int width, height;
            int[] pixels = ReadPixels(image, out width, out height);
            int size = facePosition.w;
            int left = facePosition.xc - size / 2, top = facePosition.yc - size / 2;
            int[] cells = new int[TemplateSize * TemplateSize];
            for (int row = 0; row < TemplateSize; row++)
            {
                for (int column = 0; column < TemplateSize; column++)
                {
                    int sum = 0, count = 0;
                    int y0 = top + row * size / TemplateSize, y1 = Math.Max(top + (row + 1) * size / TemplateSize, y0 + 1);
                    int x0 = left + column * size / TemplateSize, x1 = Math.Max(left + (column + 1) * size / TemplateSize, x0 + 1);
                    for (int y = Math.Max(y0, 0); y < Math.Min(y1, height); y++)
                    {
                        for (int x = Math.Max(x0, 0); x < Math.Min(x1, width); x++)
                        {
                            Color c = Color.FromArgb(pixels[y * width + x]);
                            sum += (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                            count++;
                        }
                    }
                    cells[row * TemplateSize + column] = count == 0 ? 0 : sum / count;
                }
            }
            faceTemplate = new byte[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                int mirror = i - i % TemplateSize + TemplateSize - 1 - i % TemplateSize;
                faceTemplate[i] = (byte)((cells[i] + cells[mirror]) / 2);
            }
        }

        /// <summary>
        /// Similarity from 0 to 1: 1 for equal templates, lower as their grey levels differ.
        /// </summary>
        public static void MatchFaces(ref byte[] faceTemplate1, ref byte[] faceTemplate2, ref float similarity)
        {
            int length = Math.Min(faceTemplate1.Length, faceTemplate2.Length);
            long difference = 0;
            for (int i = 0; i < length; i++)
            {
                difference += Math.Abs(faceTemplate1[i] - faceTemplate2[i]);
            }
            similarity = length == 0 ? 0 : 1 - difference / (255f * length);
        }

        private static int ColourDifference(int argb1, int argb2)
        {
            Color c1 = Color.FromArgb(argb1), c2 = Color.FromArgb(argb2);
            return Math.Max(Math.Abs(c1.R - c2.R), Math.Max(Math.Abs(c1.G - c2.G), Math.Abs(c1.B - c2.B)));
        }

        private static int[] ReadPixels(int image, out int width, out int height)
        {
            Bitmap bitmap;
            lock (images)
            {
                bitmap = images[image];
            }
            width = bitmap.Width;
            height = bitmap.Height;
            int[] pixels = new int[width * height];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
            }
            bitmap.UnlockBits(data);
            return pixels;
        }
    }
}
