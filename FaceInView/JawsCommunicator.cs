using System.Runtime.InteropServices;
using FSLogging;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Exchanges registered window messages with the running screen reader (window class "JFW"). Each
/// message name is "JW_FACEINVIEW_" and the upper-case name of an Action or a Notification; the
/// same name yields the same message ID in every process.
/// </summary>
class JawsCommunicator
{
    public enum Action
    {
        Close,
        StartProcessingFile,
        FinishProcessingFile,
        // lParam carries the new threshold as a percentage.
        UpdateConfidenceThreshold,
        RouteToCenter,
        ViewDetails,
    }

    private enum Notification
    {
        // wParam carries this process's ID.
        Opened,
        Closed,
        // wParam carries the number of faces; lParam the face point's x% in bits 0-7, y% in bits
        // 8-15 (both 255 without a face point) and the brightness % in bits 16-23.
        FaceData,
        ClearFaceData,
        // Sent as the dwData of a WM_COPYDATA whose data is the UTF-16 path of a picture file.
        File,
    }

    private const string JawsWindowClass = "JFW";
    private const string MessagePrefix = "JW_FACEINVIEW_";

    private readonly Dictionary<uint, Action> _actions = new();
    private readonly Dictionary<Notification, uint> _notifications = new();

    public JawsCommunicator()
    {
        foreach (var action in Enum.GetValues<Action>())
        {
            _actions[Register(action.ToString())] = action;
        }

        foreach (var notification in Enum.GetValues<Notification>())
        {
            _notifications[notification] = Register(notification.ToString());
        }
    }

    private static uint Register(string name)
    {
        var message = NativeMethods.RegisterWindowMessage(MessagePrefix + name.ToUpperInvariant());
        if (message == 0)
            throw new JawsApiException($"Failed to register message {MessagePrefix}{name.ToUpperInvariant()}");

        return message;
    }

    /// <summary>
    /// Returns null, leaving handled alone, for messages that are not from the screen reader.
    /// </summary>
    public Action? ProcessWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (!_actions.TryGetValue((uint)msg, out var action)) return null;

        handled = true;
        return action;
    }

    public void NotifyOfOpened() => Post(Notification.Opened, Environment.ProcessId, 0);

    public void NotifyOfClosed() => Post(Notification.Closed, Environment.ProcessId, 0);

    public void ClearFaceDataInJaws() => Post(Notification.ClearFaceData, 0, 0);

    /// <summary>
    /// This runs on the camera thread, so the data is posted and never waited for.
    /// </summary>
    public void SendFaceDataToJaws(IList<Interfaces.FaceWithFeatures> faces, Interfaces.ScalablePoint? facePoint, int brightness)
    {
        var point = facePoint?.PointPercent() ?? new System.Drawing.Point(255, 255);
        Post(Notification.FaceData, faces?.Count ?? 0, point.X | point.Y << 8 | brightness << 16);
    }

    /// <summary>
    /// The path is copied to the screen reader by WM_COPYDATA, waiting at most one second.
    /// </summary>
    public void SendFilePathToJaws(string path)
    {
        var jawsWindow = FindJawsWindow();
        if (jawsWindow == IntPtr.Zero) return;

        var data = Marshal.StringToHGlobalUni(path);
        try
        {
            var copyData = new NativeMethods.COPYDATASTRUCT { dwData = (IntPtr)_notifications[Notification.File], cbData = (path.Length + 1) * 2, lpData = data };
            NativeMethods.SendMessageTimeout(jawsWindow, NativeMethods.WM_COPYDATA, IntPtr.Zero, ref copyData, NativeMethods.SMTO_ABORTIFHUNG, 1000, out _);
        }
        finally
        {
            Marshal.FreeHGlobal(data);
        }
    }

    private void Post(Notification notification, int wParam, int lParam)
    {
        var jawsWindow = FindJawsWindow();
        if (jawsWindow == IntPtr.Zero) return;

        if (!NativeMethods.PostMessage(jawsWindow, _notifications[notification], wParam, lParam))
            Logger.General.FSLogWarning($"Could not post {notification} to the screen reader");
    }

    /// <summary>
    /// Zero when the screen reader is not running; nothing is then sent.
    /// </summary>
    private static IntPtr FindJawsWindow() => NativeMethods.FindWindow(JawsWindowClass, null);
}
