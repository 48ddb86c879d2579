using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NotificationViewer.ViewModels.Messages
{
    /// <summary>
    /// A request answered with a bool; DeleteRule deletes only when the reply is true.
    /// </summary>
    internal class UserConfirmDeleteRuleRequestMessage : RequestMessage<bool>
    {
    }
}
