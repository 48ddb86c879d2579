using CommunityToolkit.Mvvm.Messaging.Messages;
using NotificationViewer.Services;

namespace NotificationViewer.ViewModels.Messages
{
    /// <summary>
    /// A request answered with a bool; on true, the senders check commands again or reload.
    /// </summary>
    internal class UserCreateRuleRequestMessage : RequestMessage<bool>
    {
    }
}
