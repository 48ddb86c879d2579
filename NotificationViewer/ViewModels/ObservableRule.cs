/*
 * Wraps a RuleData for editing and binding. The scalar setters write through to that RuleData. The
 * speech and braille actions are separate wrappers built once around the RuleData's own action
 * objects, so edits made through them also land in the RuleData. ToRuleData builds a new RuleData
 * with copied action objects, so the snapshot it returns does not follow later edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NotificationViewer.Services;

namespace NotificationViewer.ViewModels
{
    public class ObservableRule : ObservableObject
    {
        private RuleData m_ruleData;

        private ObservableSpeechAction m_speechAction;
        private ObservableBrailleAction m_brailleAction;

        public ObservableRule() : this(new())
        {

        }

        public ObservableRule(RuleData rule)
        {
            m_ruleData = rule;

            // The wrappers share the rule's action objects, so setting SpeechAction.ActionType
            // also changes m_ruleData.SpeechAction.
            m_speechAction = new(m_ruleData.SpeechAction);
            m_brailleAction = new(m_ruleData.BrailleAction);
        }

        public string? Id
        {
            get => m_ruleData.Id;
            set => SetProperty(m_ruleData.Id, value, m_ruleData, (obj, val) => obj.Id = val);
        }

        public RuleType Type
        {
            get => m_ruleData.Type;
            set => SetProperty(m_ruleData.Type, value, m_ruleData, (obj, val) => obj.Type = val);
        }
        public string? AppName
        {
            get => m_ruleData.AppName;
            set => SetProperty(m_ruleData.AppName, value, m_ruleData, (obj, val) => obj.AppName = val);
        }
        public string? MatchText
        {
            get => m_ruleData.MatchText;
            set => SetProperty(m_ruleData.MatchText, value, m_ruleData, (obj, val) => obj.MatchText = val);
        }
        public bool ExcludeFromHistory 
        {
            get => m_ruleData.ExcludeFromHistory;
            set => SetProperty(m_ruleData.ExcludeFromHistory, value, m_ruleData, (obj, val) => obj.ExcludeFromHistory = val);
        }
        public ObservableSpeechAction SpeechAction
        {
            get => m_speechAction;
            // Replacing the wrapper does not change m_ruleData.SpeechAction; only ToRuleData picks
            // up the new wrapper's values.
            set => SetProperty(ref m_speechAction, value);
        }
        public ObservableBrailleAction BrailleAction
        {
            get => m_brailleAction;
            set => SetProperty(ref m_brailleAction, value);
        }

        /// <summary>
        /// Reads the actions through the current wrappers and not from m_ruleData, so wrappers that
        /// were replaced are still copied.
        /// </summary>
        public RuleData ToRuleData()
        {
            return new RuleData
            {
                Id = Id,
                Type = Type,
                MatchText = MatchText,
                AppName = AppName,
                ExcludeFromHistory = ExcludeFromHistory,
                SpeechAction = new()
                {
                    ActionType = SpeechAction.ActionType,
                    ActionParameter = SpeechAction.ActionParameter,
                },
                BrailleAction = new()
                {
                    ActionType = BrailleAction.ActionType,
                    ActionParameter = BrailleAction.ActionParameter,
                },
            };
        }
    }
}
