/*
 * Declares the user32 calls and constants JawsCommunicator uses to register message names, find
 * the screen reader's window, post notifications and send a path by WM_COPYDATA, plus an HRESULT
 * failure test.
 */
using System.Runtime.InteropServices;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

static class NativeMethods
{
    public enum HRESULT : int
    {
        S_OK = 0,
    }

    /// <summary>
    /// An HRESULT fails when its severity bit, the sign bit, is set.
    /// </summary>
    public static bool FAILED(HRESULT hr) => (int)hr < 0;

    public const uint WM_COPYDATA = 0x004A;
    public const uint SMTO_ABORTIFHUNG = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        /// <summary>
        /// Byte count of lpData; JawsCommunicator passes (length + 1) * 2 so the UTF-16 terminator
        /// is included, e.g. 11 chars give 24 bytes.
        /// </summary>
        public int cbData;
        public IntPtr lpData;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    public static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    /// <summary>
    /// Returns false when the message cannot be queued; it does not wait for the receiver.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);
}
