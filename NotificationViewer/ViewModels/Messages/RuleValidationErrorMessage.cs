/*
 * An ErrorMessage that also carries a property name. Only the message text is checked;
 * propertyName is stored as given.
 */
namespace NotificationViewer.ViewModels.Messages
{
    internal class RuleValidationErrorMessage : ErrorMessage
    {
        public RuleValidationErrorMessage(string propertyName, string message) : base(message)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; init; }
    }
}
