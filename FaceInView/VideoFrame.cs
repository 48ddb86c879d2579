using System.Drawing;
using System.IO;
using OpenCvSharp;
using Size = System.Drawing.Size;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// A frame held as a BGR Mat, which the frame owns.
/// </summary>
class VideoFrame(Mat mat) : IVideoFrame
{
    private Bitmap? _bitmap;

    public Size GetSize() => new(mat.Width, mat.Height);

    public bool IsEmpty() => mat.Empty();

    public MemoryStream GetMemoryStream() => new(mat.ImEncode(".jpg"));

    /// <summary>
    /// The bitmap is decoded from a BMP copy of the frame as it is now, once.
    /// </summary>
    public Bitmap GetBitmap() => _bitmap ??= new Bitmap(new MemoryStream(mat.ImEncode(".bmp")));

    public void DrawRectangle(Rect rectangle) => Cv2.Rectangle(mat, rectangle, Scalar.LimeGreen, 2);

    public void DrawPoint(OpenCvSharp.Point point) => Cv2.Circle(mat, point, 3, Scalar.Red, -1);

    public void Dispose()
    {
        _bitmap?.Dispose();
        mat.Dispose();
    }
}
