/*
 * Defines the speech action kinds and a mutable holder of a kind and a text parameter. With no
 * initializer, the kind starts as Mute, the enum's zero value.
 */
namespace NotificationViewer.Services
{
    public enum SpeechActionType
    {
        Mute,
        Shorten,
        Prefix,
        Suffix,
        PlaySound,
        SpeakFull
    }

    public class SpeechActionData
    {
        public SpeechActionType ActionType { get; set; }
        public string ActionParameter { get; set; } = string.Empty;
    }
}
