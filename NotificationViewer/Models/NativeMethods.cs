/*
 * Declares three user32 entry points by their Unicode names: one registers a named window message,
 * one finds a top-level window by class or title, and one posts a message without waiting for it
 * to be handled.
 */
using System.Runtime.InteropServices;

namespace NotificationViewer.Models;

/// <summary>
/// user32 calls used to send window messages to the screen reader.
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    internal static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    internal static extern IntPtr FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
