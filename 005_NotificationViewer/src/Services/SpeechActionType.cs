namespace NotificationViewer.Services
{
    /// <summary>
    /// Spoken output for a notification that matches a rule.
    /// </summary>
    public enum SpeechActionType
	{
        Mute,
        Shorten,
        PlaySound,
        SpeakFull,
    }
}
