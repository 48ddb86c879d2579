using System.IO;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView.Interfaces;

interface IFaceDetector
{
    /// <summary>
    /// Finds the faces in an encoded picture whose confidence is at least the threshold (0-1).
    /// </summary>
    IList<FaceWithFeatures> FindFaces(MemoryStream inputStream, float threshold);
}

interface IFaceAnalyzer
{
    void SetFrameDimensions(System.Drawing.Size frameSize);
    ScalablePoint? AnalyzeFaceRectangles(IList<FaceWithFeatures>? faces);
}

interface IBackgroundAnalyzer
{
    /// <summary>
    /// Set while the screen reader asks for a picture to describe.
    /// </summary>
    bool FileIsProcessing { get; set; }
    void RequestBackgroundDescription(MemoryStream frame);
    void CleanUpTempFile();
}
