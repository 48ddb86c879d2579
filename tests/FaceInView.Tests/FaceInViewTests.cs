/*
 * Runs the face camera pipeline on still pictures and checks what it reports and what the screen
 * reader side receives. RunCamera sets native environment variables naming the picture and a
 * messages file, then wires communicator, background and camera together the way the main window
 * does. It waits for frames and returns the first frame with the received lines. Other tests check
 * face centring, brightness, command-line parsing, the mapping of reader messages to actions, and
 * the single-instance guard, which needs a second process and so runs the assembly's Main and
 * reads its exit code.
 */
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

    /// <summary>
    /// Runs the camera on the picture, joined to the screen reader's stand-in as MainWindow joins them, until the
    /// given number of frames (or "no frame") is reported; gives the first frame and the lines the reader received.
    /// </summary>
    private static (FrameAvailableEventArgs? Frame, string[] Messages, BackgroundDescription Background) RunCamera(string picture, bool askForFile = false, int frames = 1)
    {
        // The final argument 1 lets each run overwrite the values an earlier run set.
        SetNativeEnvironmentVariable("FACEINVIEW_CAMERA_PICTURE", picture, 1);
        // A unique messages file per run keeps other runs' lines out of the result.
        var messages = Path.Combine(Path.GetTempPath(), $"fiv-reader-{Guid.NewGuid():N}.txt");
        SetNativeEnvironmentVariable("SCREEN_READER_MESSAGES", messages, 1);
        var communicator = new JawsCommunicator();
        var background = new BackgroundDescription(communicator) { FileIsProcessing = askForFile };
        var camera = new CameraProcessor(communicator, background);
        FrameAvailableEventArgs? frame = null;
        var count = 0;
        using var done = new ManualResetEventSlim();
        camera.FrameAvailableEvent += (_, e) =>
        {
            // Only the first frame is kept; later frames just advance the count.
            frame ??= e;
            if (++count == frames) done.Set();
        };
        // StartCamera and StopCamera also reset the UI, on the calling thread.
        camera.NoFrameAvailableEvent += (_, _) =>
        {
            // Only a no-frame report from the camera thread means the run ended without frames.
            if (Thread.CurrentThread.Name == "FIV-CameraThread") done.Set();
        };
        camera.StartCamera(0.75f);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        camera.StopCamera();
        SetNativeEnvironmentVariable("SCREEN_READER_MESSAGES", "", 1);
        // A missing file means the reader received no lines.
        var lines = File.Exists(messages) ? File.ReadAllLines(messages) : [];
        File.Delete(messages);
        return (frame, lines, background);
    }

    [Fact]
    public void CameraReportsTheFaceItSeesToTheReader()
    {
        var (frame, messages, _) = RunCamera(FacePicture);

        Assert.NotNull(frame);
        Assert.Equal(1, frame.numberOfFaces);
        var point = frame.facePoint!.PointPercent();
        Assert.InRange(point.X, 35, 65);
        Assert.InRange(point.Y, 20, 60);
        Assert.InRange(frame.brightness, 10, 90);
        Assert.StartsWith("Picture camera: grace_hopper.jpg", frame.cameraName);
        Assert.Equal("JW_FACEINVIEW_CLEARFACEDATA 0 0", messages[0]);
        // Face data packs X, Y and brightness into one number, 8 bits apart: X | Y<<8 |
        // brightness<<16.
        Assert.Equal($"JW_FACEINVIEW_FACEDATA 1 {point.X | point.Y << 8 | frame.brightness << 16}", messages[1]);
    }

    [Fact]
    public void WhileTheReaderAsksForAFileOnePictureOfTheFrameReachesIt()
    {
        // The picture handed to the reader is expected at this fixed temp path named after the
        // process id.
        var picture = Path.Combine(Path.GetTempPath(), $"FaceInView_{Environment.ProcessId}.jpg");

        // The test waits for three frames, yet only one WM_COPYDATA line may appear, so the
        // picture goes out once while a file is being processed, not once per frame.
        var (_, messages, background) = RunCamera(FacePicture, askForFile: true, frames: 3);

        Assert.Equal([$"WM_COPYDATA {picture}"], messages.Where(m => m.StartsWith("WM_COPYDATA")));
        using (var image = Image.FromFile(picture))
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
        // CleanUpTempFile is expected to delete the file handed over.
        background.CleanUpTempFile();
        Assert.False(File.Exists(picture));
    }

    [Fact]
    public void CameraReportsNoFaceInAPlainGrayPicture()
    {
        var picture = Path.Combine(Path.GetTempPath(), $"fiv-gray-{Environment.ProcessId}.png");
        using (var gray = new Bitmap(640, 480, PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(gray))
                graphics.Clear(Color.FromArgb(128, 128, 128));
            gray.Save(picture, ImageFormat.Png);
        }

        var (frame, messages, _) = RunCamera(picture);
        File.Delete(picture);

        Assert.NotNull(frame);
        Assert.Equal(0, frame.numberOfFaces);
        Assert.Null(frame.facePoint);
        // Mid gray 128 is 128/255, about 50.2 percent, reported as 50.
        Assert.Equal(50, frame.brightness);
        // With no face, both point slots hold 255: 255 | 255<<8 | 50<<16 = 3342335.
        Assert.Equal($"JW_FACEINVIEW_FACEDATA 0 {255 | 255 << 8 | 50 << 16}", messages[1]);
    }

    [Fact]
    public void CameraWithoutAPictureReportsNoFrame()
    {
        // With no readable picture there is no frame event, and the wait ends on the camera
        // thread's no-frame report.
        Assert.Null(RunCamera("/nonexistent/picture.png").Frame);
    }

    /// <summary>
    /// Run as a program, this assembly makes the single-instance check in a process of its own: exit code 1 when refused.
    /// </summary>
    public static int Main()
    {
        try
        {
            SingleInstance.CheckIfAnotherInstanceIsRunning();
            return 0;
        }
        catch (SingleInstanceException)
        {
            return 1;
        }
    }

    private static int CheckInAnotherProcess()
    {
        // The child runs this assembly with dotnet, which enters the Main above.
        using var process = System.Diagnostics.Process.Start("dotnet", [typeof(FaceInViewTests).Assembly.Location])!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void ASecondCopyIsRefused()
    {
        // This process takes the single-instance hold first, so the child must be refused; after
        // Close, a new child is let through.
        SingleInstance.CheckIfAnotherInstanceIsRunning();
        try
        {
            Assert.Equal(1, CheckInAnotherProcess());
        }
        finally
        {
            SingleInstance.Close();
        }
        Assert.Equal(0, CheckInAnotherProcess());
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

        // The message id is the one RegisterWindowMessage returns for the name, as the reader
        // would send it.
        var result = communicator.ProcessWindowMessage(IntPtr.Zero, (int)NativeMethods.RegisterWindowMessage(message), IntPtr.Zero, 75, ref handled);

        // handled is true exactly when an action comes back, and FACEDATA and unknown names give
        // none.
        Assert.Equal(action, result?.ToString());
        Assert.Equal(action != null, handled);
    }

    [Theory]
    [InlineData(new int[0], -1, -1)]
    [InlineData(new[] { 100, 50, 200, 100 }, 31, 21)]
    public void FacePointIsTheCentreOfTheFacesInPercent(int[] boxes, int x, int y)
    {
        var analyzer = new FaceAnalyzer();
        analyzer.SetFrameDimensions(new System.Drawing.Size(640, 480));
        // Each group of four numbers is x, y, width and height, and no feature points are given.
        var faces = boxes.Chunk(4).Select(b => new FaceWithFeatures(new Rect(b[0], b[1], b[2], b[3]), new List<OpenCvSharp.Point>())).ToList();

        // Box 100,50,200,100 in a 640×480 frame has its centre at 200,100, which is 31.25% and
        // 20.8%. The expected 31 and 21 mean rounding to nearest, and no faces give no point.
        var point = analyzer.AnalyzeFaceRectangles(faces)?.PointPercent();

        Assert.Equal(x < 0 ? null : new System.Drawing.Point(x, y), point);
    }

    [Theory]
    [InlineData(0, 0, 0, 0)]
    [InlineData(128, 128, 128, 50)]
    public void BrightnessIsTheMeanLuminanceInPercent(int red, int green, int blue, int expected)
    {
        using var bitmap = new Bitmap(40, 30, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(Color.FromArgb(red, green, blue));

        Assert.Equal(expected, new FrameAnalyzer().GetBrightness(bitmap));
    }

    [Theory]
    [InlineData("", "enu", false)]
    [InlineData("-minimized /lang DEU", "DEU", true)]
    [InlineData("/MINIMIZED /lang", "enu", true)]
    public void CommandLineGivesLanguageAndMinimized(string commandLine, string language, bool minimized)
    {
        // Flags may start with - or / in any case, and a trailing "/lang" with no value leaves the
        // language at enu. The "" case expects enu and not minimized whichever case ran before, so
        // each call starts from those defaults.
        CommandLineProcessor.Process(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(language, CommandLineProcessor.Language);
        Assert.Equal(minimized, CommandLineProcessor.StartMinimized);
    }
}
