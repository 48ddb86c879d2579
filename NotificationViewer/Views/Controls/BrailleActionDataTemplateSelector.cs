/*
 * Chooses the editor template for each braille action by its ActionType, mapping each of the three
 * shown types to its own settable template property. Any other type, and any item that is not an
 * ObservableBrailleAction, gets null, meaning this selector supplies no template.
 */
using System.Windows;
using System.Windows.Controls;

using NotificationViewer.Services;
using NotificationViewer.ViewModels;

namespace NotificationViewer.Views.Controls
{
    /// <summary>
    /// Selects the data template that should be used for an ObservableBrailleAction instance based on its type.
    /// </summary>
    public class BrailleActionDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ShowNothingTemplate { get; set; }

        public DataTemplate FlashMessageTemplate { get; set; }

        public DataTemplate ShortenFlashMessageTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ObservableBrailleAction action)
            {
                // A type added to BrailleActionType falls to the null arm until it gets its own
                // case and template property.
                return action.ActionType switch
                {
                    BrailleActionType.ShowNothing => ShowNothingTemplate,
                    BrailleActionType.FlashMessage => FlashMessageTemplate,
                    BrailleActionType.ShortenFlashMessage => ShortenFlashMessageTemplate,

                    // Shouldn't happen.
                    _ => null,
                };
            }

            // Shouldn't happen.
            return null;
        }
    }
}
