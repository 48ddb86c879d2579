/*
 * Averages the centres of all face boxes into one point, scaled against the frame size set
 * beforehand.
 */
using System.Drawing;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

class FaceAnalyzer : Interfaces.IFaceAnalyzer
{
    private Size _frameSize;

    public void SetFrameDimensions(Size frameSize)
    {
        _frameSize = frameSize;
    }

    /// <summary>
    /// Returns the mean of the face boxes' centres, or null without faces.
    /// </summary>
    public Interfaces.ScalablePoint? AnalyzeFaceRectangles(IList<Interfaces.FaceWithFeatures>? faces)
    {
        if (faces == null || faces.Count == 0) return null;

        // Dividing by 2.0 keeps half pixels; boxes at X 0 and 200, each 100 wide, give centres 50
        // and 250, so x is 150.
        var x = faces.Average(face => face.FaceBox.X + face.FaceBox.Width / 2.0);
        var y = faces.Average(face => face.FaceBox.Y + face.FaceBox.Height / 2.0);
        return new Interfaces.ScalablePoint(x, y, _frameSize);
    }
}
