/*
 * An ErrorMessage subtype that adds no data; it keeps the same check on the text.
 */
namespace NotificationViewer.ViewModels.Messages
{
    internal class RuleAlreadyExistsMessage : ErrorMessage
    {
        public RuleAlreadyExistsMessage(string message) : base(message)
        { 
        }
    }
}
