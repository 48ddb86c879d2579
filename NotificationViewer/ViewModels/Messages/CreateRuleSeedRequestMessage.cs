using CommunityToolkit.Mvvm.Messaging.Messages;
using NotificationViewer.Services;

namespace NotificationViewer.ViewModels.Messages
{
    /// <summary>
    /// A request answered with a RuleData or null; both view models reply to it.
    /// </summary>
    public class CreateRuleSeedRequestMessage : RequestMessage<RuleData?>
    { 
    }
}
