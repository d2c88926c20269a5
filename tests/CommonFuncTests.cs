using System.Drawing;
using Xunit;

namespace ScreenLock.Tests
{
    public class CommonFuncTests
    {
        // The stored photo, as Adduser makes it and Recognition reads it back
        [Fact]
        public void StoredPhotoIs320WideInProportion()
        {
            Bitmap photo = new Bitmap(800, 600);
            using (Graphics g = Graphics.FromImage(photo))
            {
                g.Clear(Color.Tan);
            }

            Image stored = CommonFunc.Base64ToImage(CommonFunc.GetBase64(CommonFunc.ZoomImage(photo, 320)));

            Assert.Equal(320, stored.Width);
            Assert.Equal(240, stored.Height);
        }
    }
}
