using OpenCvSharp;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView.Interfaces;

/// <summary>
/// A face's box and its landmarks (such as the eyes), in frame pixels.
/// </summary>
class FaceWithFeatures(Rect faceBox, IList<Point> marks)
{
    public Rect FaceBox { get; } = faceBox;

    public IList<Point> GetAllMarks() => marks;
}
