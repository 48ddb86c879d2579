/*
 * Wraps a BrailleActionData for binding. The setters write directly into the wrapped object and
 * raise a change notification only when the value differs, so any holder of the same data instance
 * sees the edit. FriendlyName maps each kind to localized display text, and ToString returns that
 * text, so lists show it. FriendlyName raises no notification of its own when ActionType changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NotificationViewer.Localization;
using NotificationViewer.Services;

namespace NotificationViewer.ViewModels
{
    public class ObservableBrailleAction : ObservableObject
    {
        private BrailleActionData m_brailleAction;

        /// <summary>
        /// Wraps new data, so the kind starts as FlashMessage and the parameter as empty text.
        /// </summary>
        public ObservableBrailleAction() : this(new())
        { }

        public ObservableBrailleAction(BrailleActionData brailleAction)
        {
            m_brailleAction = brailleAction;
        }

        public BrailleActionType ActionType
        {
            get => m_brailleAction.ActionType;
            set => SetProperty(m_brailleAction.ActionType, value, m_brailleAction, (obj, val) => obj.ActionType = val);
        }
        public string ActionParameter
        {
            get => m_brailleAction.ActionParameter;
            set => SetProperty(m_brailleAction.ActionParameter, value, m_brailleAction, (obj, val) => obj.ActionParameter = val);
        }

        public override string ToString()
        {
            return FriendlyName;
        }

        public string FriendlyName
        {
            get
            {
                // Any value outside the three named kinds, such as a cast integer, falls back to
                // the enum's ToString, which gives its number.
                return ActionType switch
                {
                    BrailleActionType.ShowNothing => LocalizedStrings.ShowNothingBrailleActionType,
                    BrailleActionType.FlashMessage => LocalizedStrings.FlashMessageBrailleActionType,
                    BrailleActionType.ShortenFlashMessage => LocalizedStrings.ShortenFlashMessageBrailleActionType,
                    _ => ActionType.ToString()
                };
            }
        }
    }
}
