/*
 * Runs the camera on a background task and turns each frame into face, position and brightness
 * data for JAWS and the UI. StartCamera creates a cancellation source and a task that opens the
 * capture device and then loops. Each pass grabs a frame, detects faces, locates the face and
 * measures brightness, sends the results to JAWS, requests a background description, draws the
 * face boxes and raises FrameAvailableEvent. A missing frame or a failed analysis raises
 * NoFrameAvailableEvent instead. An exception that escapes the loop faults the task, and its
 * continuation raises ErrorEvent, stops the thread and raises CloseEvent.
 */
using System.Drawing;
using System.Threading;
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// This class encapsulates the camera capture and processing.
/// It communicates with the UI layer by raising events. It is
/// otherwise independent of a particular UI layer, so it could in
/// theory be replaced with a different one.
/// </summary>
internal class CameraProcessor
{
    /// <summary>
    /// Raised on the camera thread, and the frame is disposed when the loop iteration ends, so
    /// handlers must finish with it before they return.
    /// </summary>
    public event EventHandler<FrameAvailableEventArgs> FrameAvailableEvent;
    public event EventHandler NoFrameAvailableEvent;
    public event EventHandler<ErrorEventArgs> ErrorEvent;
    public event EventHandler CloseEvent;

    /// <summary>
    /// Opened on the camera thread by PrepareForCapture and closed by StopCameraThread on whichever
    /// thread stops the camera.
    /// </summary>
    private readonly IVideoCapture _capture = new VideoCaptureViaKernelDriver();
    private readonly JawsCommunicator _jawsCommunicator;
    private readonly Interfaces.IBackgroundAnalyzer _backgroundDescription;
    private readonly Interfaces.IFaceDetector _detector;
    private System.Threading.Tasks.Task _cameraTask;
    private readonly Interfaces.IFaceAnalyzer _faceAnalyzer = new FaceAnalyzer();
    private readonly IFrameAnalyzer _frameAnalyzer = new FrameAnalyzer();
    /// <summary>
    /// Replaced on every start and set to null on every stop; the task body reads its Token when
    /// the task begins to run.
    /// </summary>
    private System.Threading.CancellationTokenSource _tokenSource = new();
    /// <summary>
    /// A fraction; MainWindow derives it from a percentage, so 75 becomes 0.75.
    /// </summary>
    private float _confidenceThreshold = 0.75f;
    private Size _frameSize;
    private string _cameraName;

    public CameraProcessor(JawsCommunicator jawsCommunicator, Interfaces.IBackgroundAnalyzer backgroundDescription)
    {
        _detector = new BlazeFaceOnnx.BlazeFaceDetector();

        _jawsCommunicator = jawsCommunicator;
        _backgroundDescription = backgroundDescription;

        if (_detector == null)
            Close();
    }

    private void ProcessCameraFrames(CancellationToken? token)
    {
        Thread.CurrentThread.Name = "FIV-CameraThread";

        // If the device cannot be opened, the method just returns and the task completes normally,
        // so neither an error event nor a close event is raised.
        if (!PrepareForCapture()) return;

        while (true)
        {
            // Adds at least 30 ms to every pass, even when frames arrive faster.
            Thread.Sleep(30);

            // This check sits outside the try, so cancellation is not logged here. Because the
            // task was created with the same token, the task ends Canceled rather than Faulted,
            // and the OnlyOnFaulted handler does not run.
            token?.ThrowIfCancellationRequested();

            try
            {
                // Disposed at the end of this iteration, after every event raised for the frame
                // has returned.
                using var videoFrame = _capture.GetFrame();

                if (videoFrame == null)
                {
                    ResetUI();
                    continue;
                }

                // Set before GetFrameAnalysis so that the face analyzer holds the current frame's
                // dimensions when it processes the rectangles.
                _frameSize = videoFrame.GetSize();
                _faceAnalyzer.SetFrameDimensions(_frameSize);

                // Times only detection, face analysis and brightness; the UI shows this as the
                // processing time.
                var stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                var (frameAnalysisValid, faces, facePoint, brightness) = GetFrameAnalysis(videoFrame);
                stopwatch.Stop();

                if (!frameAnalysisValid)
                {
                    ResetUI();
                    continue;
                }

                _cameraName = _capture.GetCameraName();
                // Face data goes to JAWS before the background description request and before the
                // boxes are drawn onto the frame.
                _jawsCommunicator?.SendFaceDataToJaws(faces, facePoint, brightness);

                if (!videoFrame.IsEmpty())
                {
                    _backgroundDescription?.RequestBackgroundDescription(videoFrame.GetMemoryStream());
                }

                // Drawing comes after detection and analysis, so the overlay is not part of what
                // was analysed.
                VisualizeFaceRects(videoFrame, faces);
                // faces is null when there is no detector, and that counts as zero faces.
                UpdateUI(videoFrame, faces?.Count ?? 0, facePoint, brightness, stopwatch.Elapsed, _cameraName);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
                // Rethrowing ends the loop and faults the task, which triggers
                // CameraThreadExceptionHandler.
                throw;
            }
        }
    }

    private bool PrepareForCapture()
    {
        try
        {
            _capture.Open();
        }
        catch (VideoDriverException e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            return false;
        }

        return true;
    }

    private void StartCameraThread()
    {
        // A fresh source is needed on each start because StopCameraThread cancels the previous one
        // and clears it.
        _tokenSource = new CancellationTokenSource();
        _cameraTask = new System.Threading.Tasks.Task(() =>
        {
            ProcessCameraFrames(_tokenSource.Token);
        }, _tokenSource.Token);

        // Runs only when the loop throws something other than cancellation for this token.
        _cameraTask.ContinueWith(CameraThreadExceptionHandler, null, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        _cameraTask.Start();
    }

    public void StartCamera(float confidenceThreshold)
    {
        SetConfidenceThreshold(confidenceThreshold);

        try
        {
            // Only a non-null _cameraTask counts as running, and only StopCameraThread clears it.
            if (IsCameraThreadRunning())
            {
                return;
            }

            // Ensure previous camera thread is closed.
            StopCameraThread();

            // Removes face data left in JAWS before the new thread starts sending.
            _jawsCommunicator?.ClearFaceDataInJaws();

            StartCameraThread();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
        }
    }

    public void StopCamera()
    {
        StopCameraThread();
    }

    private void StopCameraThread()
    {
        if (_tokenSource != null)
        {
            // The loop sees cancellation only at the top of its next pass, after the current frame
            // and the 30 ms sleep.
            _tokenSource.Cancel();
        }

        try
        {
            // Waits at most one second, and the device is closed afterwards even if the thread is
            // still busy. For a cancelled or faulted task, Wait throws, and the catch logs it.
            _cameraTask?.Wait(1000);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
        }

        _cameraTask = null;
        _tokenSource = null;

        _capture.Close();

        // Every stop leaves the UI in the no-image state.
        ResetUI();
    }

    /// <summary>
    /// Draws each face box and every landmark onto the frame itself; a null list draws nothing.
    /// </summary>
    private static void VisualizeFaceRects(IVideoFrame videoFrame, IList<Interfaces.FaceWithFeatures> faces)
    {
        if (faces == null)
        {
            return;
        }

        foreach (var face in faces)
        {
            videoFrame.DrawRectangle(face.FaceBox);
            var landmarks = face.GetAllMarks();

            foreach (var landmark in landmarks)
            {
                videoFrame.DrawPoint(landmark);
            }
        }
    }

    internal void SetConfidenceThreshold(float confidenceThreshold)
    {
        _confidenceThreshold = confidenceThreshold;
    }

    /// <summary>
    /// Returns (valid, faces, point, brightness). An empty frame or any exception gives (false,
    /// null, null, 0), which the loop treats the same as a missing frame.
    /// </summary>
    private (bool, IList<Interfaces.FaceWithFeatures>, Interfaces.ScalablePoint, int) GetFrameAnalysis(IVideoFrame videoFrame)
    {
        try
        {
            if (videoFrame.IsEmpty())
            {
                return (false, null, null, 0);
            }

            var inputStream = videoFrame.GetMemoryStream();
            // Without a detector, faces stays null and the analyzer receives null.
            var faces = _detector?.FindFaces(inputStream, _confidenceThreshold);
            var facePoint = _faceAnalyzer.AnalyzeFaceRectangles(faces);

            var bitmap = videoFrame.GetBitmap();
            var brightness = _frameAnalyzer.GetBrightness(bitmap);

            return (true, faces, facePoint, brightness);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            return (false, null, null, 0);
        }
    }

    private bool IsCameraThreadRunning()
    {
        return _cameraTask != null;
    }

    /// <summary>
    /// Runs as a task continuation rather than on the UI thread. The error event comes first so the
    /// user is told before the window closes; with MainWindow's handlers, this waits until the
    /// message box is dismissed. StopCameraThread then logs the fault again when its Wait throws.
    /// </summary>
    private void CameraThreadExceptionHandler(Task task, object? state)
    {
        var exception = task.Exception;

        if (exception == null)
        {
            return;
        }

        Console.WriteLine(exception);
        FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {exception}");

        ErrorEvent?.Invoke(this, new ErrorEventArgs("Unable to retrieve camera frame. Face in View will now close."));

        StopCameraThread();

        Close();
    }

    /// <summary>
    /// Called on the camera thread, so subscribers must marshal to their own UI thread.
    /// </summary>
    internal void UpdateUI(IVideoFrame videoFrame, int numberOfFaces, Interfaces.ScalablePoint facePoint, int brightness, TimeSpan processingTime, string cameraName)
    {
        FrameAvailableEvent?.Invoke(this, new FrameAvailableEventArgs(videoFrame, numberOfFaces, facePoint, brightness, processingTime, cameraName));
    }

    private void ResetUI()
    {
        NoFrameAvailableEvent?.Invoke(this, EventArgs.Empty);
    }

    private void Close()
    {
        CloseEvent?.Invoke(this, EventArgs.Empty);
    }
}
