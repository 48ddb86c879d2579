#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView.Interfaces;

/// <summary>
/// A point in a frame of the given size, in pixels.
/// </summary>
class ScalablePoint(double x, double y, System.Drawing.Size frameSize)
{
    /// <summary>
    /// The point as a percentage of the frame's width and height (0-100), rounded.
    /// </summary>
    public System.Drawing.Point PointPercent() =>
        new((int)Math.Round(x * 100 / frameSize.Width), (int)Math.Round(y * 100 / frameSize.Height));
}
