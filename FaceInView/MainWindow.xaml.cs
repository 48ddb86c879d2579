/*
 * Main window that builds the JAWS communicator, the background description and the camera
 * processor, shows each processed frame with its figures, and relays JAWS window messages. The
 * constructor parses the command line before localization, and runs the single-instance check
 * before the communicator is created. Any startup failure is logged and closes the window, in most
 * cases after a message box. Loading the window starts the camera and hooks the window procedure;
 * closing it stops the camera and tells JAWS. Camera events arrive on the camera thread and go to
 * the UI thread through Dispatcher.Invoke, which blocks the camera loop until the UI is done.
 */
using FaceInView.Localization;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    private readonly JawsCommunicator _jawsCommunicator;
    private readonly Interfaces.IBackgroundAnalyzer _backgroundDescription;
    private readonly CameraProcessor _cameraProcessor;
    private ITelemetry? _telemetry;
    /// <summary>
    /// A fraction shown in the UI and passed to the camera; JAWS changes it as a whole percentage.
    /// </summary>
    private float _confidenceThreshold = 0.75f;

    public MainWindow()
    {
        try
        {
            // Parsed first because Language and StartMinimized are read later.
            CommandLineProcessor.Process();

            // Catches exceptions that no catch block handles, including ones from worker threads.
            AppDomain.CurrentDomain.UnhandledException += MainWindow_UnhandledException;

            PoLocalizer localizer = new();
            // Must come before every Localize call, both below and in the handlers.
            localizer.InitializeAssembly(CommandLineProcessor.Language);

            // A SingleInstanceException from here closes the window without showing a message.
            SingleInstance.CheckIfAnotherInstanceIsRunning();

            _jawsCommunicator = new JawsCommunicator();
            _backgroundDescription = new BackgroundDescription(_jawsCommunicator);
            _cameraProcessor = new CameraProcessor(_jawsCommunicator, _backgroundDescription);
            // Handlers are attached before MainWindow_Loaded starts the camera, so no event is
            // raised before they are in place.
            _cameraProcessor.FrameAvailableEvent += OnFrameAvailable;
            _cameraProcessor.NoFrameAvailableEvent += OnNoFrameAvailable;
            _cameraProcessor.ErrorEvent += OnError;
            _cameraProcessor.CloseEvent += OnClose;

            // The XAML elements exist only after this call; Title, FrameImage and the text blocks
            // are used below.
            InitializeComponent();
            Title = LocalizerDotNetAPI.Localizer.Localize("FaceInView.WindowTitle", "Face in View - Seamless Experience");
            var frameImageName = LocalizerDotNetAPI.Localizer.Localize("FaceInView.FrameImage", "image from camera");
            AutomationProperties.SetName(FrameImage, frameImageName);
            // Shows the no-image state until the first frame arrives.
            ResetUI();

            InitializeTelemetry();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            _telemetry?.Submit(TelemetryDataPointName.FIV_APPLICATION_STARTED);
        }
        catch (JawsApiException e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            MessageBox.Show(LocalizerDotNetAPI.Localizer.Localize("FaceInView.ErrorMessage", "Unable to initialize JAWS API. Face in View will now close."));
            Close();
        }
        catch (SingleInstanceException e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            Close();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");
            MessageBox.Show(LocalizerDotNetAPI.Localizer.Localize("FaceInView.ErrorMessage", "Unable to initialize detector. Face in View will now close."));
            Close();
        }

        // Reached after any caught failure that happened before BackgroundDescription was created,
        // because the field is then still null.
        if (_backgroundDescription == null)
        {
            Close();
        }
    }

    private void InitializeTelemetry()
    {
        _telemetry = new TelemetryInterop();
    }

    private void MainWindow_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The null-conditional call skips telemetry that is not yet created or has already been
        // disposed.
        _telemetry?.Submit(TelemetryDataPointName.FIV_APPLICATION_EXCEPTION, "Exception", e.ExceptionObject?.ToString() ?? "unknown exception");

        Console.WriteLine(e.ExceptionObject);
        FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e.ExceptionObject}");
        MessageBox.Show(LocalizerDotNetAPI.Localizer.Localize("FaceInView.ErrorMessage", "Unhandled exception. Face in View will now close."));

        // The exception may come from a worker thread, such as the camera's.
        Dispatcher.Invoke(Close);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        _backgroundDescription?.CleanUpTempFile();
        // The camera stops before JAWS face data is cleared. Once the thread has ended within the
        // one-second wait, it sends no data after the clear.
        _cameraProcessor?.StopCamera();
        _jawsCommunicator?.NotifyOfClosed();
        _jawsCommunicator?.ClearFaceDataInJaws();

        _telemetry?.Submit(TelemetryDataPointName.FIV_APPLICATION_STOPPED, "CloseMethod", "");
        ((IDisposable)_telemetry)?.Dispose();
        // Set to null so later handlers, such as the unhandled-exception one, skip telemetry.
        _telemetry = null;

        SingleInstance.Close();
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (CommandLineProcessor.StartMinimized)
        {
            WindowState = WindowState.Minimized;
        }

        // JAWS is told the window is open before any frame data is sent.
        _jawsCommunicator?.NotifyOfOpened();

        // Start camera, present it in UI.
        _cameraProcessor?.StartCamera(_confidenceThreshold);

        // Install WndProc hook so that we get JAWS messages
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // Done in Loaded because the window's HwndSource exists by then; earlier, FromVisual can
        // return null.
        source?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // handled is passed through for the communicator to set; a null action means nothing to do
        // here.
        var action = _jawsCommunicator?.ProcessWindowMessage(hwnd, msg, wParam, lParam, ref handled);

        if (action == null) return IntPtr.Zero;

        switch (action)
        {
            case JawsCommunicator.Action.Close:
                // Queued rather than run at once, so the window closes after this hook has
                // returned.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, Close);
                break;

            case JawsCommunicator.Action.StartProcessingFile:
                if (_backgroundDescription != null) _backgroundDescription.FileIsProcessing = true;
                _telemetry?.Submit(TelemetryDataPointName.FIV_FILE_PROCESSING_STARTED);
                break;

            case JawsCommunicator.Action.FinishProcessingFile:
                if (_backgroundDescription == null) return IntPtr.Zero;
                _backgroundDescription.FileIsProcessing = false;
                break;

            case JawsCommunicator.Action.UpdateConfidenceThreshold:
                // lParam carries the threshold as a whole percentage.
                UpdateConfidenceThreshold((int)lParam);
                break;

            case JawsCommunicator.Action.RouteToCenter:
                _jawsCommunicator?.NotifyOfOpened();
                break;

            case JawsCommunicator.Action.ViewDetails:
            default:
                // The hook returns zero for every message, whatever the action.
                return IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    private void UpdateConfidenceThreshold(int confidenceThreshold)
    {
        // For example, 75 becomes 0.75. The camera uses it from its next frame, and the UI shows
        // 75% on its next update.
        _confidenceThreshold = confidenceThreshold / 100.0f;
        _cameraProcessor?.SetConfidenceThreshold(_confidenceThreshold);
        _telemetry?.Submit(TelemetryDataPointName.FIV_CONFIDENCE_THRESHOLD_CHANGE, "ConfidenceThreshold", _confidenceThreshold.ToString());
    }

    internal void UpdateUI(IVideoFrame videoFrame, int numberOfFaces, Interfaces.ScalablePoint facePoint, int brightness, TimeSpan processingTime, string cameraName)
    {
        DisplayVideoFrame(videoFrame);

        string numberOfFacesFormat = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Number Of Faces:\n{0}");
        TextBlockNumberOfFaces.Text = String.Format(numberOfFacesFormat, numberOfFaces);
        if (facePoint == null)
        {
            TextBlockFaceLocation.Text = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Face Location:\nn/a");
        }
        else
        {
            var faceLocation = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Face Location:\nx={0}% y={1}%");
            // The coordinates come from PointPercent as percentages of the frame.
            TextBlockFaceLocation.Text = String.Format(faceLocation, facePoint?.PointPercent().X, facePoint?.PointPercent().Y);
        }

        var confidence = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Confidence:\n{0}%");
        // Shows the window's own threshold, turned back into a whole percentage by truncation.
        TextBlockConfidence.Text = String.Format(confidence, (int)(_confidenceThreshold * 100));

        var brightnessFormat = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Brightness:\n{0}%");
        TextBlockBrightness.Text = String.Format(brightnessFormat, brightness);

        var processingTimeFormat = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Frame processing time:\n{0}ms");
        // Truncated to whole milliseconds, so 12.8 ms shows as 12.
        TextBlockFrameProcessingTime.Text = String.Format(processingTimeFormat, (int)processingTime.TotalMilliseconds);

        var cameraFormat = LocalizerDotNetAPI.Localizer.Localize("FaceInView.UI", "Camera device:\n{0}");
        TextBlockCameraName.Text = String.Format(cameraFormat, cameraName);
    }

    private void ShowOrHideVideoFrame(IVideoFrame videoFrame)
    {
        // A null frame clears the image source.
        FrameImage.Source = videoFrame?.GetBitmapSource();

        var showVideoFrame = videoFrame != null;

        FrameImage.Visibility = showVideoFrame ? Visibility.Visible : Visibility.Hidden;
        FrameImage.IsEnabled = showVideoFrame;
        NoImageText.Visibility = showVideoFrame ? Visibility.Hidden : Visibility.Visible;
        NoImageText.IsEnabled = !showVideoFrame;

        // Focus moves to whichever element stays visible, so it never rests on a hidden one.
        if (showVideoFrame && NoImageText.IsFocused)
        {
            FrameImage.Focus();
        }

        if (!showVideoFrame && FrameImage.IsFocused)
        {
            NoImageText.Focus();
        }
    }

    private void DisplayVideoFrame(IVideoFrame videoFrame)
    {
        try
        {
            // This code must run in the application main thread.
            ShowOrHideVideoFrame(videoFrame);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            FSLogging.Logging.FSLogError(Logger.Base, $"Exception: {e}");

            // If showing the frame fails, falls back to the no-image state.
            ShowOrHideVideoFrame(null);
        }
    }

    internal void ResetUI()
    {
        // Zero faces, no position, an empty camera name, and a null frame that hides the image.
        UpdateUI(null, 0, null, 0, new TimeSpan(), "");
    }

    // This function must not run in main thread.
    private void OnFrameAvailable(object sender, FrameAvailableEventArgs e)
    {
        // Invoke blocks the camera thread until UpdateUI finishes, so the frame is not yet
        // disposed while the UI reads it.
        Dispatcher.Invoke(() => UpdateUI(e.videoFrame, e.numberOfFaces, e.facePoint, e.brightness, e.processingTime, e.cameraName));
    }

    private void OnNoFrameAvailable(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(ResetUI);
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            // The camera's message also serves as the default text for the localized lookup.
            MessageBox.Show(LocalizerDotNetAPI.Localizer.Localize("FaceInView.ErrorMessage", e.Message));
        });
    }

    private void OnClose(object? sender, EventArgs e)
    {
        // Closing the window runs MainWindow_Closing, which stops the camera and notifies JAWS.
        Dispatcher.Invoke(Close);
    }
}
