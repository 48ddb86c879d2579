/*
 * Bridges the app to a native notification and rule store. Notifications and rules come back from
 * exported functions as CoTaskMem-allocated UTF-16 JSON; each call copies it, frees it,
 * deserializes it into the Raw types and maps it onto the app's model classes. Rule writes go the
 * other way as marshaled structs. The constructor points the native side at the user settings
 * directory and starts a background task that waits on a named system event and raises
 * NotificationsChanged each time the event is signaled. Every public call catches and logs
 * exceptions, returning an empty list or false instead of throwing. Dispose cancels the background
 * wait.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

using NotificationViewer.Services;
using NotificationViewer.Models;

using FSLogging;

namespace NotificationViewer.Models;

/// <summary>
/// Interop interface for managing notifications and rules.
/// </summary>
internal class NotificationManagerInterop : INotificationProvider, IRuleProvider, IDisposable
{
    /// <summary>
    /// Raised on the background monitoring task, not the UI thread, so WPF handlers must go through
    /// the dispatcher before touching controls.
    /// </summary>
    public event EventHandler? NotificationsChanged;

    /// <summary>
    /// Dispose cancels this to end MonitorNamedEvents. Its token is also passed to Task.Run, so the
    /// task never starts if cancellation comes first.
    /// </summary>
    private readonly CancellationTokenSource m_cancelSource = new CancellationTokenSource();
    private readonly string? m_userSettingsPath;

    private bool m_disposed;

    #region Lifecycle

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="appConfig">Application runtime configuration.</param>
    public NotificationManagerInterop(IAppConfig appConfig)
    {
        // Stored only for SetStorageDirectory. The null-forgiving use there relies on the config
        // having supplied a path.
        m_userSettingsPath = appConfig.UserSettingsPath;
        // Runs before monitoring starts and before any other native call made through this
        // instance, so later reads and writes use this directory.
        SetStorageDirectory();
        // The task is neither awaited nor stored. It runs until the token is cancelled, or ends at
        // once if the named event cannot be opened.
        Task.Run(() => MonitorNamedEvents(m_cancelSource.Token), m_cancelSource.Token);
    }

    /// <summary>
    /// Frees resources used by this object. Call explicitly when destroying object.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion Lifecycle

    #region INotificationProvider

    /// <inheritdoc/>
    public List<NotificationData> GetAllNotifications()
    {
        try
        {
            Logger.General.FSLog("Native call: FindAllNotifications");
            IntPtr notificationsJsonPtr;
            // A false return is treated as "no notifications", not as an error.
            if (!NativeMethods.FindAllNotifications(out notificationsJsonPtr))
            {
                // Couldn't find any notifications
                return new List<NotificationData>();
            }

            // Have to manually marshal with auto freeing because native code uses CoTaskMem
            string? notificationsJson = Marshal.PtrToStringUni(notificationsJsonPtr);
            // PtrToStringUni has already copied the characters into a managed string, so the
            // native buffer is released here and must not be read again.
            Marshal.FreeCoTaskMem(notificationsJsonPtr);

            // Property names match case-sensitively by default, so the payload must use the
            // lowercase "notifications" key declared on NotificationsBlob.
            NativeMethods.NotificationsBlob? blob = System.Text.Json.JsonSerializer.Deserialize<NativeMethods.NotificationsBlob>(notificationsJson);
            // If any step throws, such as a null blob or a date string that DateTime.Parse
            // rejects, the catch below returns an empty list for the whole call.
            return blob!.Notifications.Select(rawItem => new NotificationData
            {
                Id = rawItem.Id,
                Content = rawItem.Content,
                AppName = rawItem.App,
                Timestamp = DateTime.Parse(rawItem.DateTime),
            }
            ).ToList();
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to get notifications: {e}");
            return new List<NotificationData>();
        }
    }

    #endregion INotificationProvider

    #region IRuleProvider

    /// <inheritdoc/>
    public List<RuleData> GetAllRules()
    {
        try
        {
            Logger.General.FSLog("Native call: FindAllRules");
            IntPtr rulesJsonPtr;
            // As with notifications, a false return means an empty rule list.
            if (!NativeMethods.FindAllRules(out rulesJsonPtr))
            {
                // Couldn't find any rules
                return new List<RuleData>();
            }

            // Have to manually marshal with auto freeing because native code uses CoTaskMem
            string? rulesJson = Marshal.PtrToStringUni(rulesJsonPtr);
            // The string has been copied, so the native buffer is freed before parsing starts.
            Marshal.FreeCoTaskMem(rulesJsonPtr);

            NativeMethods.RulesBlob? blob = System.Text.Json.JsonSerializer.Deserialize<NativeMethods.RulesBlob>(rulesJson);
            // The enum casts do not check their values, so an unknown number from native code
            // becomes an undefined RuleType or action type rather than an error.
            return blob!.Rules.Select(rawItem => new RuleData
            {
                Id = rawItem.Id,
                Type = (RuleType)rawItem.RuleType,
                AppName = rawItem.AppName,
                MatchText = rawItem.MatchText,
                ExcludeFromHistory = rawItem.ExcludeFromHistory,
                SpeechAction = new SpeechActionData
                {
                    ActionType = (SpeechActionType)rawItem.SpeechAction.ActionType,
                    ActionParameter = rawItem.SpeechAction.ActionParameter
                },
                BrailleAction = new BrailleActionData
                {
                    ActionType = (BrailleActionType)rawItem.BrailleAction.ActionType,
                    ActionParameter = rawItem.BrailleAction.ActionParameter
                },
            }
            ).ToList();
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to get rules: {e}");
            return new List<RuleData>();
        }
    }

    /// <inheritdoc/>
    public void SaveRule(RuleData ruleData)
    {
        try
        {
            Logger.General.FSLog($"Native call: SaveRule - {ruleData}");

            // Enums go back to ints and the nested actions become Raw structs, so the sequential
            // layout matches what the native export reads.
            NativeMethods.RawRuleData rawRuleData = new NativeMethods.RawRuleData(
                ruleData.Id,
                (int)ruleData.Type,
                ruleData.AppName,
                ruleData.MatchText,
                ruleData.ExcludeFromHistory,
                new NativeMethods.RawSpeechActionData((int)ruleData.SpeechAction.ActionType, ruleData.SpeechAction.ActionParameter),
                new NativeMethods.RawBrailleActionData((int)ruleData.BrailleAction.ActionType, ruleData.BrailleAction.ActionParameter));

            // The struct is marshaled with its strings as UTF-16 pointers. Failures are only
            // logged, so callers get no signal that the save did not happen.
            NativeMethods.SaveRule(rawRuleData);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to save rule: {e}");
        }
    }

    /// <inheritdoc/>
    public void DeleteRule(string ruleId)
    {
        try
        {
            Logger.General.FSLog($"Native call: DeleteRule with Id {ruleId}");
            // A null id is marshaled as a null pointer. Errors end in the log only.
            NativeMethods.DeleteRule(ruleId);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to delete rule: {e}");
        }
    }

    /// <inheritdoc/>
    public bool RuleExists(RuleData ruleData)
    {
        try
        {
            Logger.General.FSLog($"Native call: RuleExists  - {ruleData}");

            NativeMethods.RawRuleData rawRuleData = new NativeMethods.RawRuleData(
                ruleData.Id,
                (int)ruleData.Type,
                ruleData.AppName,
                ruleData.MatchText,
                ruleData.ExcludeFromHistory,
                new NativeMethods.RawSpeechActionData((int)ruleData.SpeechAction.ActionType, ruleData.SpeechAction.ActionParameter),
                new NativeMethods.RawBrailleActionData((int)ruleData.BrailleAction.ActionType, ruleData.BrailleAction.ActionParameter));

            // Builds the same raw struct as SaveRule. A failure is logged and returns false, so
            // callers cannot tell "does not exist" from "check failed".
            return NativeMethods.RuleExists(rawRuleData);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to check if rule exists: {e}");
            return false;
        }
    }

    #endregion IRuleProvider

    #region Virtuals

    /// <summary>
    /// Provides for cleanup of resources.
    /// </summary>
    /// <param name="disposing">True if destroying this object, False if garbage collecting.
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing once the flag is set.
        if (m_disposed) return;

        if (disposing == true)
        {
            // Cancelling signals the token's wait handle, which wakes WaitAny in
            // MonitorNamedEvents at index 0 so the loop ends.
            m_cancelSource.Cancel();
            m_cancelSource.Dispose();
        }

        m_disposed = true;
    }

    #endregion Virtuals

    #region Implementation

    /// <summary>
    /// Set storage directory on native interop.
    /// </summary>
    private void SetStorageDirectory()
    {
        try
        {
            Logger.General.FSLog($"Native call: SetStorageFileDirectory with path {m_userSettingsPath}");
            NativeMethods.SetStorageFileDirectory(m_userSettingsPath!);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Failed to set notification storage directory: {e}");
        }
    }

    /// <summary>
    /// Monitor named events. handle them on background task.
    /// </summary>
    /// <param name="cancelToken">Cancellation token to stop monitoring</param>
    private void MonitorNamedEvents(CancellationToken cancelToken)
    {
        //
        // Wait on event anytime data modified
        //
        EventWaitHandle modifyEvent;
        // The event must already exist. If it cannot be opened when monitoring starts, no change
        // notifications are raised for the life of this instance.
        if (!EventWaitHandle.TryOpenExisting(NativeMethods.NOTIFICATION_MANAGER_MODIFY_EVENT, out modifyEvent))
        {
            // Shouldn't ever happen normally
            return;
        }

        // The cancel handle comes first because WaitAny reports the lowest index when several
        // handles are signaled, so cancellation wins over a pending modification.
        WaitHandle[] waitHandles = new WaitHandle[] { cancelToken.WaitHandle, modifyEvent };
        bool done = false;
        while (!done)
        {
            int handleIndex = WaitHandle.WaitAny(waitHandles);
            switch (handleIndex)
            {
            case 0:
                Logger.General.FSLog("Cancelling event monitoring");
                done = true;
                break;

            case 1:
                //
                // Modification event
                //
                Logger.General.FSLog("Named event set: Notifications modified");
                // Handlers run synchronously on this task, so a slow handler delays noticing the
                // next modification or a cancellation.
                NotificationsChanged?.Invoke(this, EventArgs.Empty);
                break;
            }
        }

        // Reached only after cancellation ends the loop.
        modifyEvent.Dispose();
    }

    /// <summary>
    /// Contains low-level object for interacting with native code. Not for external use.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// Every import below loads from this one native library.
        /// </summary>
        internal const string NOTIFICATION_MANAGER_DLL_NAME = "NotificationManager.dll";
        /// <summary>
        /// Name of a system-wide named event shared with the native store. It has to match the
        /// native side character for character.
        /// </summary>
        internal const string NOTIFICATION_MANAGER_MODIFY_EVENT = "Jaws_NotificationManager_NotificationStorage_ModifyEvent";

        /// <summary>
        /// CharSet.Unicode passes the path as a UTF-16 string pointer.
        /// </summary>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void SetStorageFileDirectory([In] string storageDirectory);

        /// <summary>
        /// The bool return marshals by default as a 4-byte Win32 BOOL. On success, jsonBlob holds a
        /// CoTaskMem buffer that the caller must free.
        /// </summary>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FindAllNotifications(out IntPtr jsonBlob);

        /// <summary>
        /// Used for persisting data to JSON file. For testing only. Nothing calls this in production code.
        /// </summary>
        /// <param name="data"></param>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SaveNotification([In] RawNotificationData data);

        /// <summary>
        /// The struct is passed by value. Its string fields marshal as UTF-16 pointers because of
        /// the CharSet on RawRuleData.
        /// </summary>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SaveRule([In] RawRuleData data);

        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void DeleteRule([In] string? ruleId);

        /// <summary>
        /// Gets the same struct as SaveRule. The native side decides what counts as a match.
        /// </summary>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool RuleExists([In] RawRuleData data);

        /// <summary>
        /// Same ownership rule as FindAllNotifications: the caller frees the returned buffer with
        /// FreeCoTaskMem.
        /// </summary>
        [DllImport(NOTIFICATION_MANAGER_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool FindAllRules(out IntPtr jsonBlob);

        #region

        /// <summary>
        /// With sequential layout, field order is the native layout, so reordering or adding fields
        /// changes what the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RawNotificationData
        {
            /// <summary>
            /// System.Text.Json binds constructor parameters to members by CLR name, ignoring case.
            /// Parameter names must keep matching the field names, not the JSON names.
            /// </summary>
            [JsonConstructor]
            public RawNotificationData(string id, string content, string app, string dateTime)
            {
                Id = id;
                Content = content;
                App = app;
                DateTime = dateTime;
            }

            /// <summary>
            /// JsonInclude is required because the serializer skips public fields by default. The
            /// JSON key "NotificationId" maps onto Id.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("NotificationId")]
            public string Id;

            [JsonInclude]
            [JsonPropertyName("Content")]
            public string Content;

            [JsonInclude]
            [JsonPropertyName("App")]
            public string App;

            /// <summary>
            /// Kept as raw text and parsed by DateTime.Parse only when mapped in
            /// GetAllNotifications.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("DateTime")]
            public string DateTime;
        }

        /// <summary>
        /// Holds the root object of the notifications JSON.
        /// </summary>
        internal class NotificationsBlob
        {
            /// <summary>
            /// If the key is missing, the initializer leaves an empty array instead of null.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("notifications")]
            public RawNotificationData[] Notifications { get; init; } = Array.Empty<RawNotificationData>();
        }

        /// <summary>
        /// Used both to read rules from JSON and to pass a rule by value into SaveRule and
        /// RuleExists, so it carries JSON attributes and a native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RawRuleData
        {
            [JsonConstructor]
            public RawRuleData(string id, int ruleType, string appName, string matchText, bool excludeFromHistory,
                RawSpeechActionData speechAction, RawBrailleActionData brailleAction)
            {
                Id = id;
                RuleType = ruleType;
                AppName = appName;
                MatchText = matchText;
                ExcludeFromHistory = excludeFromHistory;
                SpeechAction = speechAction;
                BrailleAction = brailleAction;
            }

            [JsonInclude]
            [JsonPropertyName("RuleId")]
            public string Id;

            /// <summary>
            /// AllowReadingFromString accepts both 2 and "2" for this field.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("RuleType")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int RuleType;

            [JsonInclude]
            [JsonPropertyName("App")]
            public string AppName;

            [JsonInclude]
            [JsonPropertyName("MatchText")]
            public string MatchText;

            /// <summary>
            /// JsonBoolConverter lets true, "true", 1 and 1.0 all read as true.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("ExcludeFromHistory")]
            [JsonConverter(typeof(JsonBoolConverter))]
            public bool ExcludeFromHistory;

            /// <summary>
            /// Nested structs are embedded inline in the sequential layout, not passed as pointers.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("SpeechAction")]
            public RawSpeechActionData SpeechAction;

            [JsonInclude]
            [JsonPropertyName("BrailleAction")]
            public RawBrailleActionData BrailleAction;
        }

        /// <summary>
        /// Same shape as RawBrailleActionData, so both action kinds share one native and JSON
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RawSpeechActionData
        {
            [JsonConstructor]
            public RawSpeechActionData(int actionType, string? actionParameter)
            {
                ActionType = actionType;
                ActionParameter = actionParameter;
            }

            /// <summary>
            /// The number is cast to SpeechActionType without a range check.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("ActionType")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int ActionType;

            [JsonInclude]
            [JsonPropertyName("ActionParameter")]
            public string? ActionParameter;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct RawBrailleActionData
        {
            [JsonConstructor]
            public RawBrailleActionData(int actionType, string? actionParameter)
            {
                ActionType = actionType;
                ActionParameter = actionParameter;
            }

            /// <summary>
            /// The number is cast to BrailleActionType without a range check.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("ActionType")]
            [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
            public int ActionType;

            [JsonInclude]
            [JsonPropertyName("ActionParameter")]
            public string? ActionParameter;
        }

        /// <summary>
        /// Holds the root object of the rules JSON.
        /// </summary>
        internal class RulesBlob
        {
            /// <summary>
            /// Unlike the notifications key, this key is capitalized, and case must match exactly.
            /// </summary>
            [JsonInclude]
            [JsonPropertyName("Rules")]
            public RawRuleData[] Rules { get; init; } = Array.Empty<RawRuleData>();
        }

        #endregion
    }

    #endregion Implementation
}
