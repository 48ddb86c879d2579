using System.Drawing;
using OpenCvSharp;
using OpenCvSharp.Extensions;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

interface IFrameAnalyzer
{
    int GetBrightness(Bitmap bitmap);
}

class FrameAnalyzer : IFrameAnalyzer
{
    /// <summary>
    /// Returns the mean luminance of the picture in percent: 0 for black, 100 for white.
    /// </summary>
    public int GetBrightness(Bitmap bitmap)
    {
        using var mat = bitmap.ToMat();
        using var gray = new Mat();
        Cv2.CvtColor(mat, gray, ColorConversionCodes.BGR2GRAY);
        return (int)Math.Round(Cv2.Mean(gray).Val0 * 100 / 255);
    }
}
