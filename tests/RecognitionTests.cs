using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace ScreenLock.Tests
{
    public class RecognitionTests
    {
        /// <summary>
        /// A camera frame as MainWindow hands it to Recognition: a plain background, and a face
        /// of the width when it is above 0.
        /// </summary>
        private static string Frame(int faceWidth)
        {
            Bitmap frame = new Bitmap(640, 480);
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.LightBlue);
                if (faceWidth > 0)
                    g.FillEllipse(Brushes.Tan, 200, 100, faceWidth, faceWidth * 4 / 3);
            }
            return CommonFunc.GetBase64(frame);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(60)]
        public void NoFaceOrTooSmallFaceCallsBackWithNull(int faceWidth)
        {
            // The callback captures this list; Recognition calls it once.
            List<FRUser> results = new List<FRUser>();
            new Recognition(Frame(faceWidth), user => results.Add(user)).StartRecognition();

            Assert.Null(Assert.Single(results));
        }
    }
}
