using System;
using System.Runtime.InteropServices;

namespace LogManUI2
{
    internal static class UnsafeNativeMethods
    {
        // BCM_FIRST + 0x000C: shows or hides the elevation shield on a button.
        internal const uint BCM_SETSHIELD = 0x160C;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, IntPtr lParam);
    }
}
