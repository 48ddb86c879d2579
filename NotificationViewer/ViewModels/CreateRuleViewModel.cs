/*
 * Backs a dialog for creating or modifying a notification rule. On construction it requests a seed
 * RuleData through the messenger, fills the form fields from it, and builds one observable entry
 * for each speech and braille action type, selecting the entries that match the seed. The three
 * commands then work on that shared state: SelectSound stores a chosen file on the play-sound
 * entry, PlaySound checks and plays the selected file, and CreateRule checks the form, builds a
 * RuleData, saves it and announces completion. Validation failures and errors are reported as
 * messenger messages rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

using FSLogging;

using NotificationViewer.Localization;
using NotificationViewer.Services;
using NotificationViewer.ViewModels.Messages;

namespace NotificationViewer.ViewModels
{
    public class CreateRuleViewModel : ObservableRecipient
    {
        /// <summary>
        /// Checks whether an equivalent rule exists and saves the finished rule.
        /// </summary>
        private readonly IRuleProvider m_ruleProvider;
        private readonly ITelemetry m_telemetry;

        /// <summary>
        /// Id taken from the seed. Null or empty means a new rule. It is copied onto the saved
        /// rule, so a modified rule keeps its id.
        /// </summary>
        private string m_id = null;
        private string m_title = string.Empty;
        private string m_matchText = string.Empty;
        private string m_appName = string.Empty;
        /// <summary>
        /// Only Initialize sets this true, and only when the seed names a specific app rather than
        /// the global name.
        /// </summary>
        private bool m_isAppSpecificAllowed = false;
        private bool m_isAppSpecific = false;
        private bool m_shouldExcludeFromHistory = false;
        private ObservableSpeechAction m_selectedSpeechAction = null;
        private ObservableBrailleAction m_selectedBrailleAction = null;

        public CreateRuleViewModel(IRuleProvider ruleProvider, ITelemetry telemetry, IMessenger messenger) : base(messenger)
        {
            ArgumentNullException.ThrowIfNull(ruleProvider, nameof(ruleProvider));
            ArgumentNullException.ThrowIfNull(telemetry, nameof(telemetry));
            ArgumentNullException.ThrowIfNull(messenger, nameof(messenger));

            m_ruleProvider = ruleProvider;
            m_telemetry = telemetry;

            Initialize();

            SelectSoundCommand = new RelayCommand(SelectSound);
            PlaySoundCommand = new RelayCommand(PlaySound);
            CreateRuleCommand = new RelayCommand(CreateRule);
        }

        # region Properties Bound to UI
        public string Title
        {
            get => m_title;
            set { SetProperty(ref m_title, value); }
        }

        public string MatchText
        {
            get => m_matchText;
            set { SetProperty(ref m_matchText, value); }
        }

        public string AppName
        {
            get => m_appName;
            set { SetProperty(ref m_appName, value); }
        }

        public bool IsAppSpecificAllowed
        {
            get => m_isAppSpecificAllowed;
            set { SetProperty(ref m_isAppSpecificAllowed, value); }
        }

        public bool IsAppSpecific
        {
            get => m_isAppSpecific;
            set { SetProperty(ref m_isAppSpecific, value); }
        }

        public bool ShouldExcludeFromHistory
        {
            get => m_shouldExcludeFromHistory;
            set { SetProperty(ref m_shouldExcludeFromHistory, value); }
        }

        public ObservableSpeechAction SelectedSpeechAction
        {
            get => m_selectedSpeechAction;
            set { SetProperty(ref m_selectedSpeechAction, value); }
        }

        /// <summary>
        /// Holds one entry per SpeechActionType. Each entry keeps its own ActionParameter, so
        /// switching the selection does not clear text or a path already entered for another type.
        /// </summary>
        public ObservableCollection<ObservableSpeechAction> SpeechActions { get; private set; }

        public ObservableBrailleAction SelectedBrailleAction
        {
            get => m_selectedBrailleAction;
            set { SetProperty(ref m_selectedBrailleAction, value); }
        }

        public ObservableCollection<ObservableBrailleAction> BrailleActions { get; private set; }

        public ICommand SelectSoundCommand { get; }

        public ICommand PlaySoundCommand { get; }

        public ICommand CreateRuleCommand { get; }
        # endregion Properties Bound to UI

        # region Commands
        private void SelectSound()
        {
            // The reply is the chosen path. A null reply leaves the play-sound entry unchanged.
            string soundFile = Messenger.Send<UserSoundFileRequestMessage>();
            if (soundFile != null)
            {
                Logging.FSLog(Logger.General, "User selected sound " + soundFile);

                // Only play sounds is valid here
                SpeechActions
                    .Single(r => r.ActionType == SpeechActionType.PlaySound)
                    .ActionParameter = soundFile;
            }
        }

        private void PlaySound()
        {
            // Plays only when the play-sound action is selected. Otherwise the command does
            // nothing.
            if (SelectedSpeechAction.ActionType != SpeechActionType.PlaySound)
            {
                return;
            }

            // Sends a validation message and stops if the path is empty or no file exists there.
            if (!ValidateSpeechAction())
            {
                return;
            }

            try
            {
                string file = SelectedSpeechAction.ActionParameter;
                Logging.FSLog(Logger.General, "Playing sound " + file);

                // Failures raised while creating or playing the player are caught below and
                // reported as a localized error instead of crashing the dialog.
                var player = new SoundPlayer(file);
                player.Play();
            }
            catch (Exception exception)
            {
                Logging.FSLogError(Logger.General, $"Sound playback exception: {exception}");

                Messenger.Send(new ErrorMessage(LocalizedStrings.SoundPlaybackError));
            }
        }

        private void CreateRule()
        {
            if (!ValidateRule())
            {
                Logging.FSLog(Logger.General, "Rule failed validation.");
                return;
            }

            // The rule type is always Contains. AppName becomes the global name unless
            // IsAppSpecific is set. Only trailing whitespace is trimmed, so "Meeting  " is saved
            // as "Meeting" while leading spaces stay.
            RuleData rule = new RuleData()
            {
                Id = m_id,
                Type = RuleType.Contains,
                AppName = IsAppSpecific ? AppName : RuleData.GlobalAppName,
                MatchText = MatchText.TrimEnd(),
                ExcludeFromHistory = ShouldExcludeFromHistory,
                SpeechAction = new SpeechActionData()
                {
                    ActionType = SelectedSpeechAction.ActionType,
                    ActionParameter = SelectedSpeechAction.ActionParameter,
                },
                BrailleAction = new BrailleActionData()
                {
                    ActionType = SelectedBrailleAction.ActionType,
                    ActionParameter = SelectedBrailleAction.ActionParameter,
                },
            };

            // The duplicate check blocks only new rules (empty id). A modified rule is saved even
            // when RuleExists reports a match, for example an edit that changed nothing.
            if (m_ruleProvider.RuleExists(rule) && String.IsNullOrEmpty(rule.Id))
            {
                Logging.FSLog(Logger.General, "Functionally equivalent rule already exists");

                Messenger.Send(new RuleAlreadyExistsMessage(LocalizedStrings.RuleAlreadyExistsMessage));
                return;
            }

            // The rule is saved first, then telemetry is sent, then completion is announced.
            // Completion is reported only after the save call returns.
            m_ruleProvider.SaveRule(rule);
            SendTelemetryForNewRule(rule);
            Messenger.Send(new CreateRuleCompleteMessage());
        }
        # endregion Commands

        # region Private
        private void Initialize()
        {
            Logging.FSLog(Logger.General, "Requesting seed data...");
            // The reply is taken straight as RuleData, so a missing seed handler or null seed fails
            // here.
            RuleData seed = Messenger.Send<CreateRuleSeedRequestMessage>();
            Logging.FSLog(Logger.General, $"Seed = {seed}");

            m_id = seed.Id;

            // The seed id chooses the title: an empty id gives the create title, any other id
            // gives the modify title.
            Title = String.IsNullOrEmpty(m_id) ? LocalizedStrings.CreateRuleWindowTitle : LocalizedStrings.ModifyRuleWindowTitle;

            // A seed with no app name or the global name leaves AppName empty and app-specific
            // mode off.
            if (!String.IsNullOrEmpty(seed.AppName) && seed.AppName != RuleData.GlobalAppName)
            {
                AppName = seed.AppName;
                IsAppSpecificAllowed = true;
                IsAppSpecific = true;
            }

            // A null seed match text becomes empty, so the trimming and validation checks later
            // never see null.
            MatchText = seed.MatchText ?? "";

            // Speech Actions
            var speechActions = Enum.GetValues(typeof(SpeechActionType)).Cast<SpeechActionType>()
                .Select(actionType => new ObservableSpeechAction { ActionType = actionType, ActionParameter = string.Empty });
            // Entries follow the enum's declaration order and start with empty parameters.
            SpeechActions = new ObservableCollection<ObservableSpeechAction>(speechActions);

            // A missing speech action falls back to the enum's default value with an empty
            // parameter.
            var selectedSpeechAction = seed.SpeechAction ?? new SpeechActionData();
            // The seed's parameter is copied onto the matching entry, so the selected action opens
            // with its stored text or sound path.
            SelectedSpeechAction = SpeechActions.Single(a => a.ActionType == selectedSpeechAction.ActionType);
            SelectedSpeechAction.ActionParameter = selectedSpeechAction.ActionParameter;

            // Braille Actions
            var brailleActions = Enum.GetValues(typeof(BrailleActionType)).Cast<BrailleActionType>()
                .Select(actionType => new ObservableBrailleAction { ActionType = actionType, ActionParameter = string.Empty });
            BrailleActions = new ObservableCollection<ObservableBrailleAction>(brailleActions);

            // Uses the same fallback as speech: a missing braille action selects the enum default
            // with an empty parameter.
            var selectedBrailleAction = seed.BrailleAction ?? new BrailleActionData();
            SelectedBrailleAction = BrailleActions.Single(a => a.ActionType == selectedBrailleAction.ActionType);
            SelectedBrailleAction.ActionParameter = selectedBrailleAction.ActionParameter;

            ShouldExcludeFromHistory = seed.ExcludeFromHistory;
        }

        private void SendTelemetryForNewRule(RuleData rule)
        {
            // Change is always reported as "add". App, SpeechAction and BrailleAction come from
            // the saved rule, with both action types sent as their enum names.
            m_telemetry.Submit(
                TelemetryDataPointName.RulesChanged,
                new[]
                {
                    ("Change", "add"),
                    ("App", rule.AppName),
                    ("SpeechAction", rule.SpeechAction.ActionType.ToString()),
                    ("BrailleAction", rule.BrailleAction.ActionType.ToString()),
                });
        }

        private bool ValidateRule()
        {
            // Null, empty or blank text is rejected here, since the saved text is trimmed.
            if (string.IsNullOrWhiteSpace(MatchText))
            {
                Messenger.Send(new RuleValidationErrorMessage("MatchText", LocalizedStrings.MatchTextNotSpecifiedError));
                return false;
            }

            // The checks short-circuit: braille is checked only when speech passes. Each failed
            // attempt sends exactly one validation message.
            return ValidateSpeechAction() && ValidateBrailleAction();
        }

        /// <summary>
        /// Only Shorten and PlaySound need a parameter. Mute, SpeakFull and any other type always
        /// pass.
        /// </summary>
        private bool ValidateSpeechAction()
        {
            switch (SelectedSpeechAction.ActionType)
            {
                case SpeechActionType.Shorten:
                    if (string.IsNullOrEmpty(SelectedSpeechAction.ActionParameter))
                    {
                        Messenger.Send(new RuleValidationErrorMessage("SelectedSpeechAction", LocalizedStrings.ShortSpeechTextNotSpecifiedError));
                        return false;
                    }

                    break;

                case SpeechActionType.PlaySound:
                    string soundFile = SelectedSpeechAction.ActionParameter;
                    if (string.IsNullOrEmpty(soundFile))
                    {
                        Messenger.Send(new RuleValidationErrorMessage("SelectedSpeechAction", LocalizedStrings.SoundNotSpecifiedError));
                        return false;
                    }

                    // File.Exists also returns false for paths that cannot be accessed, so these
                    // are reported as not found.
                    if (!File.Exists(soundFile))
                    {
                        Messenger.Send(new RuleValidationErrorMessage("SelectedSpeechAction", LocalizedStrings.SoundNotFoundError));
                        return false;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Only ShortenFlashMessage needs text. ShowNothing, FlashMessage and any other type always
        /// pass.
        /// </summary>
        private bool ValidateBrailleAction()
        {
            switch (SelectedBrailleAction.ActionType)
            {
                case BrailleActionType.ShortenFlashMessage:
                    if (string.IsNullOrEmpty(SelectedBrailleAction.ActionParameter))
                    {
                        Messenger.Send(new RuleValidationErrorMessage("SelectedBrailleAction", LocalizedStrings.ShortBrailleTextNotSpecifiedError));
                        return false;
                    }

                    break;
            }

            return true;
        }
        # endregion Private
    }
}
