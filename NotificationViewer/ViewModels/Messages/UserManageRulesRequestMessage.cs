using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NotificationViewer.ViewModels.Messages
{
    /// <summary>
    /// A request with a bool reply; HistoryViewModel.ManageRules ignores the reply.
    /// </summary>
    internal class UserManageRulesRequestMessage : RequestMessage<bool>
    {
    }
}
