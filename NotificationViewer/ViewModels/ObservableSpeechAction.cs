/*
 * Wraps a SpeechActionData for binding. The setters write into the wrapped object and raise a
 * notification only when the value changes. FriendlyName gives localized text for Mute, Shorten,
 * PlaySound and SpeakFull, and ToString returns it. Prefix and Suffix have no localized case and
 * show their enum names.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NotificationViewer.Localization;
using NotificationViewer.Services;

namespace NotificationViewer.ViewModels
{
    public class ObservableSpeechAction : ObservableObject
    {
        private SpeechActionData m_speechAction;
        /// <summary>
        /// Wraps new data, so the kind starts as Mute with an empty parameter.
        /// </summary>
        public ObservableSpeechAction() : this(new())
        { }
        public ObservableSpeechAction(SpeechActionData speechAction) 
        {
            m_speechAction = speechAction; 
        }

        public SpeechActionType ActionType
        {
            get => m_speechAction.ActionType;
            set => SetProperty(m_speechAction.ActionType, value, m_speechAction, (obj, val) => obj.ActionType = val);
        }
        public string ActionParameter
        {
            get => m_speechAction.ActionParameter;
            set => SetProperty(m_speechAction.ActionParameter, value, m_speechAction, (obj, val) => obj.ActionParameter = val);
        }

        public override string ToString()
        {
            return FriendlyName;
        }

        public string FriendlyName
        {
            get
            {
                // Prefix, Suffix and any unnamed value take the last arm. For example, Prefix
                // displays as "Prefix".
                return ActionType switch
                {
                    SpeechActionType.Mute => LocalizedStrings.MuteSpeechActionType,
                    SpeechActionType.Shorten => LocalizedStrings.ShortenSpeechActionType,
                    SpeechActionType.PlaySound => LocalizedStrings.PlaySoundSpeechActionType,
                    SpeechActionType.SpeakFull => LocalizedStrings.SpeakFullSpeechActionType,
                    _ => ActionType.ToString()
                };
            }
        }
    }
}
