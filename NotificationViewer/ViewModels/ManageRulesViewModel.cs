/*
 * Lists the stored rules, each wrapped in an ObservableRule, keeps a selected rule, and offers
 * commands to modify or delete it. Each command sends a request through the messenger and acts
 * only on a true reply: it reloads every rule from the provider and selects a rule by its
 * position. While a modify request is being handled, the handler can ask for the selected rule
 * with CreateRuleSeedRequestMessage, which Receive answers. Telemetry sends the rule count at
 * construction and one data point for each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NotificationViewer.Localization;
using NotificationViewer.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NotificationViewer.ViewModels.Messages;

namespace NotificationViewer.ViewModels
{
    public class ManageRulesViewModel : ObservableRecipient, IRecipient<CreateRuleSeedRequestMessage>
    {
        private readonly IRuleProvider m_ruleProvider;
        private readonly ITelemetry m_telemetry;

        private ObservableRule? m_selectedRule;
        private ObservableCollection<ObservableRule> m_rules;

        public ManageRulesViewModel(
            IRuleProvider ruleProvider,
            ITelemetry telemetry,
            IMessenger messenger) : base(messenger)
        {
            ArgumentNullException.ThrowIfNull(ruleProvider);
            ArgumentNullException.ThrowIfNull(telemetry);
            ArgumentNullException.ThrowIfNull(messenger);

            m_ruleProvider = ruleProvider;
            m_telemetry = telemetry;
            // Runs before the commands exist, so its NotifyCanExecuteChanged calls do nothing on
            // this first pass.
            Initialize();

            ModifyRuleCommand = new RelayCommand(ModifyRule, CanExecuteModifyRuleCommand);
            DeleteRuleCommand = new RelayCommand(DeleteRule, CanExecuteDeleteRuleCommand);

            SendTelemetrySummary();
        }

        public ICommand ModifyRuleCommand { get; }
        public ICommand DeleteRuleCommand { get; }

        public ObservableRule? SelectedRule
        {
            get => m_selectedRule;
            set => SetProperty(ref m_selectedRule, value);
        }

        public ObservableCollection<ObservableRule> Rules
        {
            get => m_rules;
            set => SetProperty(ref m_rules, value);
        }

        public void Receive(CreateRuleSeedRequestMessage message)
        {
            // Sends back a copy made by ToRuleData, so the handler gets a snapshot and not the
            // live wrapper. The null-forgiving operator relies on a rule being selected, and
            // ModifyRule checks that before it sends its request.
            message.Reply(SelectedRule!.ToRuleData());
        }

        private bool CanExecuteModifyRuleCommand()
        {
            // Both commands depend only on the rules being non-empty, not on a selection, so
            // ModifyRule and DeleteRule check for a null selection themselves.
            return Rules.Any();
        }
        private bool CanExecuteDeleteRuleCommand()
        {
            return Rules.Any();
        }

        private void Initialize()
        {
            FSLogging.Logging.FSLog(Logger.General, "Initializing rules");
            var rules = m_ruleProvider.GetAllRules();
            FSLogging.Logging.FSLog(Logger.General, $"Got {rules.Count} rules.");
            // Makes new wrappers every time, so an ObservableRule held from before the reload is
            // no longer in Rules.
            Rules = new ObservableCollection<ObservableRule>(rules.Select(r => new ObservableRule(r)));
            // Selects the first rule, or null when there are no rules.
            SelectedRule = Rules.FirstOrDefault();

            (ModifyRuleCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            (DeleteRuleCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        }

        private void ModifyRule()
        {
            if (SelectedRule is null)
            {
                Messenger.Send(new ErrorMessage(LocalizedStrings.NoRuleSelectedError));
                return;
            }

            // The edit is done by whoever answers this request; on a true reply this class only
            // reloads and selects again.
            var result = Messenger.Send<UserCreateRuleRequestMessage>();

            if (result.Response)
            {
                FSLogging.Logging.FSLog(Logger.General, "User modified rule");
                // The position is read before the reload replaces every wrapper. Rules[index] is
                // in range only when the reloaded list still has at least index + 1 rules.
                int index = Rules.IndexOf(SelectedRule);
                Initialize();
                SelectedRule = Rules[index];
                // Sends telemetry from the reloaded rule at that position.
                SendTelemetryForRuleChange("modify", SelectedRule.ToRuleData());
            }
        }

        private void DeleteRule()
        {
            if (SelectedRule is null)
            {
                Messenger.Send(new ErrorMessage(LocalizedStrings.NoRuleSelectedError));
                return;
            }

            var result = Messenger.Send<UserConfirmDeleteRuleRequestMessage>();

            if (result.Response)
            {
                int index = Rules.IndexOf(SelectedRule);
                // For example, deleting index 3 selects index 2, and deleting index 0 selects 0.
                // Deleting index 1 also selects 0, the item before it.
                int newIndex = index > 1 ? index - 1 : 0;

                FSLogging.Logging.FSLog(Logger.General, "User confirmed, deleting rule " + SelectedRule.Id);
                // SelectedRule still refers to the old wrapper until Initialize runs, so the
                // telemetry below reports the values of the deleted rule.
                m_ruleProvider.DeleteRule(SelectedRule.Id);
                SendTelemetryForRuleChange("delete", SelectedRule.ToRuleData());

                Initialize();
                // When exactly one rule is removed, newIndex is out of range only when the last
                // rule is deleted. For example, deleting index 0 from 1 rule leaves 0 rules, so
                // the selection stays null from Initialize.
                if (newIndex < Rules.Count)
                {
                    SelectedRule = Rules[newIndex];
                }
            }
        }

        private void SendTelemetrySummary()
        {
            m_telemetry.Submit(TelemetryDataPointName.ManageRules, new List<(string, string)>
            {
                ("Count", Rules.Count.ToString()),
            });
        }
        
        /// <summary>
        /// Sends the kind of change, the app name, and the speech and braille action kinds for one
        /// rule.
        /// </summary>
        private void SendTelemetryForRuleChange(string description, RuleData rule)
        {
            m_telemetry.Submit(TelemetryDataPointName.RulesChanged, new List<(string, string)>
            {
                ("Change", description),
                ("App", rule.AppName),
                ("SpeechAction", rule.SpeechAction.ActionType.ToString()),
                ("BrailleAction", rule.BrailleAction.ActionType.ToString()),
            });
        }
    }
}
