/*
 * Chooses the editor template for each speech action by its ActionType, mapping each of the four
 * shown types to its own settable template property. Any other type, and any item that is not an
 * ObservableSpeechAction, gets null, meaning this selector supplies no template.
 */
using System.Windows;
using System.Windows.Controls;

using NotificationViewer.Services;
using NotificationViewer.ViewModels;

namespace NotificationViewer.Views.Controls
{
    /// <summary>
    /// Selects the data template that should be used for an ObservableSpeechAction instance based on its type.
    /// </summary>
    public class SpeechActionDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MuteTemplate { get; set; }

        public DataTemplate ShortenTemplate { get; set; }

        public DataTemplate PlaySoundTemplate { get; set; }

        public DataTemplate SpeakFullTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ObservableSpeechAction action)
            {
                // A template property left unset also returns null for its type. A new
                // SpeechActionType value needs both a case here and a property.
                return action.ActionType switch
                {
                    SpeechActionType.Mute => MuteTemplate,
                    SpeechActionType.Shorten => ShortenTemplate,
                    SpeechActionType.PlaySound => PlaySoundTemplate,
                    SpeechActionType.SpeakFull => SpeakFullTemplate,

                    // Shouldn't happen.
                    _ => null,
                };
            }

            // Shouldn't happen.
            return null;
        }
    }
}
