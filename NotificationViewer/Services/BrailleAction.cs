/*
 * Defines the braille action kinds and a mutable holder that pairs a kind with a text parameter.
 * The holder starts as FlashMessage with empty text.
 */
namespace NotificationViewer.Services
{
    public enum BrailleActionType
    {
        ShowNothing,
        FlashMessage,
        ShortenFlashMessage
    }

    public class BrailleActionData
    {
        public BrailleActionType ActionType { get; set; } = BrailleActionType.FlashMessage;
        public string ActionParameter { get; set; } = string.Empty;
    }
}
