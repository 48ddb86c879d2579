using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NotificationViewer.ViewModels.Messages
{
    /// <summary>
    /// A request message whose reply is a single string.
    /// </summary>
    internal class UserSoundFileRequestMessage : RequestMessage<string>
    {
    }
}
