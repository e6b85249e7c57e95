// Stands in for BitmapLuminanceSource of the package ZXing.Net.Bindings.Windows.Compatibility,
// which is not served here. It feeds the Bitmap's pixels to ZXing.Net's RGBLuminanceSource.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ZXing.Windows.Compatibility
{
    public class BitmapLuminanceSource : RGBLuminanceSource
    {
        public BitmapLuminanceSource(Bitmap bitmap)
            : base(ReadPixels(bitmap), bitmap.Width, bitmap.Height, BitmapFormat.BGRA32)
        {
        }

        // 32-bit ARGB pixels lie in memory as B, G, R, A; rows are copied one by one because the
        // stride may hold padding or be negative.
        private static byte[] ReadPixels(Bitmap bitmap)
        {
            int rowLength = bitmap.Width * 4;
            byte[] pixels = new byte[rowLength * bitmap.Height];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowLength, rowLength);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return pixels;
        }
    }
}
