#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// A processed frame and its results. The frame is disposed once the event returns.
/// </summary>
class FrameAvailableEventArgs(IVideoFrame videoFrame, int numberOfFaces, Interfaces.ScalablePoint? facePoint, int brightness, TimeSpan processingTime, string cameraName) : EventArgs
{
    public readonly IVideoFrame videoFrame = videoFrame;
    public readonly int numberOfFaces = numberOfFaces;
    public readonly Interfaces.ScalablePoint? facePoint = facePoint;
    public readonly int brightness = brightness;
    public readonly TimeSpan processingTime = processingTime;
    public readonly string cameraName = cameraName;
}

class ErrorEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}
