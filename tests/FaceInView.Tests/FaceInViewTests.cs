using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using FaceInView;
using FaceInView.Interfaces;
using OpenCvSharp;
using Xunit;

namespace FaceInView.Tests;

public class FaceInViewTests
{
    // The face picture comes from Debian's python-matplotlib-data.
    private const string FacePicture = "/usr/share/matplotlib/mpl-data/sample_data/grace_hopper.jpg";

    // The driver stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    private sealed class BackgroundRequests : IBackgroundAnalyzer
    {
        public int Count;
        public bool FileIsProcessing { get; set; }
        public void RequestBackgroundDescription(MemoryStream frame) => Count++;
        public void CleanUpTempFile() { }
    }

    /// <summary>
    /// Runs the camera on the picture until the first frame (or "no frame") is reported.
    /// </summary>
    private static (FrameAvailableEventArgs? Frame, int Requests) RunCamera(string picture)
    {
        SetNativeEnvironmentVariable("FACEINVIEW_CAMERA_PICTURE", picture, 1);
        var background = new BackgroundRequests();
        var camera = new CameraProcessor(null!, background);
        FrameAvailableEventArgs? frame = null;
        var requests = 0;
        using var done = new ManualResetEventSlim();
        camera.FrameAvailableEvent += (_, e) =>
        {
            if (done.IsSet) return;
            (frame, requests) = (e, background.Count);
            done.Set();
        };
        // StartCamera and StopCamera also reset the UI, on the calling thread.
        camera.NoFrameAvailableEvent += (_, _) =>
        {
            if (Thread.CurrentThread.Name == "FIV-CameraThread") done.Set();
        };
        camera.StartCamera(0.75f);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        camera.StopCamera();
        return (frame, requests);
    }

    [Fact]
    public void CameraReportsTheFaceItSees()
    {
        var (frame, requests) = RunCamera(FacePicture);

        Assert.NotNull(frame);
        Assert.Equal(1, frame.numberOfFaces);
        Assert.InRange(frame.facePoint!.PointPercent().X, 35, 65);
        Assert.InRange(frame.facePoint.PointPercent().Y, 20, 60);
        Assert.InRange(frame.brightness, 10, 90);
        Assert.StartsWith("Picture camera: grace_hopper.jpg", frame.cameraName);
        // One background request per frame.
        Assert.Equal(1, requests);
    }

    [Fact]
    public void CameraReportsNoFaceInAPlainGrayPicture()
    {
        var picture = Path.Combine(Path.GetTempPath(), $"fiv-gray-{Environment.ProcessId}.png");
        using (var gray = new Mat(480, 640, MatType.CV_8UC3, new Scalar(128, 128, 128)))
            gray.SaveImage(picture);

        var (frame, _) = RunCamera(picture);
        File.Delete(picture);

        Assert.NotNull(frame);
        Assert.Equal(0, frame.numberOfFaces);
        Assert.Null(frame.facePoint);
        Assert.Equal(50, frame.brightness);
    }

    [Fact]
    public void CameraWithoutAPictureReportsNoFrame()
    {
        Assert.Null(RunCamera("/nonexistent/picture.png").Frame);
    }

    [Theory]
    [InlineData("JW_FACEINVIEW_CLOSE", "Close")]
    [InlineData("JW_FACEINVIEW_STARTPROCESSINGFILE", "StartProcessingFile")]
    [InlineData("JW_FACEINVIEW_FINISHPROCESSINGFILE", "FinishProcessingFile")]
    [InlineData("JW_FACEINVIEW_UPDATECONFIDENCETHRESHOLD", "UpdateConfidenceThreshold")]
    [InlineData("JW_FACEINVIEW_ROUTETOCENTER", "RouteToCenter")]
    [InlineData("JW_FACEINVIEW_VIEWDETAILS", "ViewDetails")]
    [InlineData("JW_FACEINVIEW_FACEDATA", null)]
    [InlineData("SOME_OTHER_MESSAGE", null)]
    public void ReaderMessagesTurnIntoActions(string message, string? action)
    {
        var communicator = new JawsCommunicator();
        var handled = false;

        var result = communicator.ProcessWindowMessage(IntPtr.Zero, (int)NativeMethods.RegisterWindowMessage(message), IntPtr.Zero, 75, ref handled);

        Assert.Equal(action, result?.ToString());
        Assert.Equal(action != null, handled);
    }

    [Theory]
    [InlineData(new int[0], -1, -1)]
    [InlineData(new[] { 100, 50, 200, 100 }, 31, 21)]
    [InlineData(new[] { 0, 0, 64, 48, 576, 432, 64, 48 }, 50, 50)]
    public void FacePointIsTheCentreOfTheFacesInPercent(int[] boxes, int x, int y)
    {
        var analyzer = new FaceAnalyzer();
        analyzer.SetFrameDimensions(new System.Drawing.Size(640, 480));
        var faces = boxes.Chunk(4).Select(b => new FaceWithFeatures(new Rect(b[0], b[1], b[2], b[3]), new List<OpenCvSharp.Point>())).ToList();

        var point = analyzer.AnalyzeFaceRectangles(faces)?.PointPercent();

        Assert.Equal(x < 0 ? null : new System.Drawing.Point(x, y), point);
    }

    [Theory]
    [InlineData(0, 0, 0, PixelFormat.Format24bppRgb, 0)]
    [InlineData(255, 255, 255, PixelFormat.Format32bppArgb, 100)]
    [InlineData(128, 128, 128, PixelFormat.Format24bppRgb, 50)]
    [InlineData(255, 0, 0, PixelFormat.Format32bppArgb, 30)]
    public void BrightnessIsTheMeanLuminanceInPercent(int red, int green, int blue, PixelFormat format, int expected)
    {
        using var bitmap = new Bitmap(40, 30, format);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(Color.FromArgb(red, green, blue));

        Assert.Equal(expected, new FrameAnalyzer().GetBrightness(bitmap));
    }

    [Theory]
    [InlineData("", "enu", false)]
    [InlineData("/lang DEU", "deu", false)]
    [InlineData("-minimized /lang fr", "enu", true)]
    [InlineData("/MINIMIZED /lang", "enu", true)]
    public void CommandLineGivesLanguageAndMinimized(string commandLine, string language, bool minimized)
    {
        CommandLineProcessor.Process(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(language, CommandLineProcessor.Language);
        Assert.Equal(minimized, CommandLineProcessor.StartMinimized);
    }
}
