/*
 * Camera source contract: open, read name and frames, then close.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

interface IVideoCapture
{
    void Open();
    string GetCameraName();
    IVideoFrame GetFrame();
    void Close();
}
