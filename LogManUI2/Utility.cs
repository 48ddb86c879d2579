/*
 * Marks a button with the Windows elevation shield by sending BCM_SETSHIELD; the button is
 * switched to the system flat style first so the shield is drawn.
 */
using System;

using Microsoft.Win32;

using System.Windows.Forms;

namespace LogManUI2
{
    public class Utility
    {
        static public void AddShieldToButton(Button b)
        {
            b.FlatStyle = FlatStyle.System;
            UnsafeNativeMethods.SendMessage(b.Handle,
                    UnsafeNativeMethods.BCM_SETSHIELD,
                    0, (IntPtr)0x1);
        }

    }
}
