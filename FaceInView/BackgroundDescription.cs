using System.IO;
using FSLogging;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Each time the screen reader asks for a file, the next frame is saved as a temporary picture and its path is
/// sent to it. The picture is not rewritten until it asks again.
/// </summary>
class BackgroundDescription(JawsCommunicator jawsCommunicator) : Interfaces.IBackgroundAnalyzer
{
    private readonly string _tempFile = Path.Combine(Path.GetTempPath(), $"FaceInView_{Environment.ProcessId}.jpg");
    private volatile bool _fileIsProcessing;
    private volatile bool _fileSent;

    public bool FileIsProcessing
    {
        get => _fileIsProcessing;
        set
        {
            _fileSent = false;
            _fileIsProcessing = value;
        }
    }

    public void RequestBackgroundDescription(MemoryStream frame)
    {
        if (!_fileIsProcessing || _fileSent) return;

        File.WriteAllBytes(_tempFile, frame.ToArray());
        _fileSent = true;
        jawsCommunicator.SendFilePathToJaws(_tempFile);
    }

    public void CleanUpTempFile()
    {
        try
        {
            File.Delete(_tempFile);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError(e);
        }
    }
}
