using System.Windows.Media.Imaging;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// The one WPF member of a frame, kept apart so that the other frame code uses no WPF types.
/// </summary>
static class VideoFrameWpf
{
    /// <summary>
    /// Decodes the frame's pixels into a new frozen source, which stays valid after the frame is
    /// disposed.
    /// </summary>
    public static BitmapSource GetBitmapSource(this IVideoFrame videoFrame)
    {
        using var stream = videoFrame.GetMemoryStream();
        var source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        source.Freeze();
        return source;
    }
}
