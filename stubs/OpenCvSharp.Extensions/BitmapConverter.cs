// Stands in for OpenCvSharp4.Extensions (not served here): BitmapConverter.ToMat, its one member the code uses.
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions;

static class BitmapConverter
{
    /// <summary>
    /// Copies a 24-bit or 32-bit bitmap into a new Mat of 3 or 4 channels, in GDI+'s BGR(A) order.
    /// </summary>
    public static Mat ToMat(this Bitmap bitmap)
    {
        var channels = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
        if (channels != 3 && channels != 4)
            throw new NotSupportedException($"Pixel format {bitmap.PixelFormat} is not supported.");

        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            using var view = Mat.FromPixelData(bitmap.Height, bitmap.Width, MatType.CV_8UC(channels), data.Scan0, data.Stride);
            return view.Clone();
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
