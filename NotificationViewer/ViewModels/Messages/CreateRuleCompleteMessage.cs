/*
 * Declares an internal message class with no members or data.
 */
namespace NotificationViewer.ViewModels.Messages
{
    internal class CreateRuleCompleteMessage
    {
    }
}
