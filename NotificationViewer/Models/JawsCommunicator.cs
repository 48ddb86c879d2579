/*
 * Sends an enable-rules flag to another process's window by posting a registered window message.
 * The constructor registers the message name once and keeps its ID. SetEnableRules then finds the
 * target window by its class name and posts the flag, logging failures instead of throwing them.
 */
using NotificationViewer.Services;

using FSLogging;

namespace NotificationViewer.Models;

/// <summary>
/// Provides support for sending messages to running JAWS process.
/// </summary>
internal class JawsCommunicator : IJawsCommunicator
{
    private const string JawsWindowClass = "JFW";
    private const string EnableRulesMessageString = "JW_NOTIFICATIONMANAGER_ENABLERULES";

    private readonly uint m_enableRulesMessage;

    public JawsCommunicator()
    {
        // Jaws messages
        try
        {
            // Every process that registers the same string gets the same ID, which lets the
            // receiving window recognize the message. If the call throws, the field keeps its
            // default of 0.
            m_enableRulesMessage = NativeMethods.RegisterWindowMessage(EnableRulesMessageString);
        }
        catch (Exception e)
        {
            Logger.General.FSLog($"Failed to register message {EnableRulesMessageString}: {e}");
        }
    }

    /// <inheritdoc/>
    public void SetEnableRules(bool enabled)
    {
        // 0 is never a registered message ID, so it marks a failed registration and nothing is
        // posted.
        if (m_enableRulesMessage == 0)
        {
            // Don't know message ID (should always know)
            return;
        }

        try
        {
            // A null window name matches any title, so the first top-level window of this class is
            // used.
            IntPtr jawsWindowHandle = NativeMethods.FindWindow(JawsWindowClass, null);
            if (jawsWindowHandle == IntPtr.Zero)
            {
                Logger.General.FSLog("Could not find Jaws window.");
                return;
            }

            int enableRulesValue = enabled ? 1 : 0;
            // PostMessage queues the message and returns without waiting. The flag goes in wParam
            // as 1 or 0, and lParam is unused.
            NativeMethods.PostMessage(jawsWindowHandle, m_enableRulesMessage, new IntPtr(enableRulesValue), IntPtr.Zero);
        }
        catch (Exception e)
        {
            Logger.General.FSLog($"Jaws communication failure: {e}");
        }
    }
}
