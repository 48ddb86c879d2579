using System.Drawing;
using System.IO;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// A camera frame. Drawing changes the frame itself. GetBitmapSource, for WPF, is in
/// VideoFrameWpf.cs.
/// </summary>
interface IVideoFrame : IDisposable
{
    Size GetSize();
    bool IsEmpty();
    /// <summary>
    /// The frame encoded as a JPEG picture.
    /// </summary>
    MemoryStream GetMemoryStream();
    /// <summary>
    /// The frame owns the bitmap and disposes it.
    /// </summary>
    Bitmap GetBitmap();
    void DrawRectangle(OpenCvSharp.Rect rectangle);
    void DrawPoint(OpenCvSharp.Point point);
}
