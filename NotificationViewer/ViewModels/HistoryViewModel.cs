/*
 * Loads the notification history newest first, keeps a selected entry, and offers commands to
 * refresh the history, open rule management, and start a rule from the selected entry. The
 * commands that concern rules depend on ShouldEnableRules, and that setter also passes the value
 * to the jaws communicator. CreateRule and DontShowInHistory store a seed in m_seedData before
 * they send UserCreateRuleRequestMessage. While that request is handled, the handler can ask for
 * the seed with CreateRuleSeedRequestMessage, and Receive answers it. A change reported by the
 * provider only raises RefreshNeeded; the history is reloaded only when RefreshHistory runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NotificationViewer.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NotificationViewer.ViewModels.Messages;

namespace NotificationViewer.ViewModels
{
    public class HistoryViewModel : ObservableRecipient, IRecipient<CreateRuleSeedRequestMessage>
    {
        private readonly IAppConfig m_appConfig;
        private readonly INotificationProvider m_notificationProvider;
        private readonly IRuleProvider m_ruleProvider;
        private readonly IJawsCommunicator m_jawsCommunicator;
        private readonly ITelemetry m_telemetry;

        private NotificationData? m_selectedNotification;
        private ObservableCollection<NotificationData> m_notifications;
        private bool m_shouldEnableRules;
        /// <summary>
        /// Holds the seed for the next rule request. It stays null until CreateRule or
        /// DontShowInHistory runs, and after that it holds the most recent seed until another one
        /// replaces it.
        /// </summary>
        private RuleData? m_seedData;

        /// <summary>
        /// Raised for every NotificationsChanged event from the provider; this class does not
        /// reload the history when it fires.
        /// </summary>
        public event EventHandler? RefreshNeeded;

        public HistoryViewModel(
            IAppConfig appConfig,
            INotificationProvider notificationProvider,
            IRuleProvider ruleProvider,
            IJawsCommunicator jawsCommunicator,
            ITelemetry telemetry,
            IMessenger messenger) : base(messenger)
        {
            ArgumentNullException.ThrowIfNull(appConfig);
            ArgumentNullException.ThrowIfNull(notificationProvider);
            ArgumentNullException.ThrowIfNull(ruleProvider);
            ArgumentNullException.ThrowIfNull(jawsCommunicator);
            ArgumentNullException.ThrowIfNull(telemetry);
            ArgumentNullException.ThrowIfNull(messenger);

            m_appConfig = appConfig;
            m_notificationProvider = notificationProvider;
            m_ruleProvider = ruleProvider;
            m_jawsCommunicator = jawsCommunicator;
            m_telemetry = telemetry;

            // Must run before SendTelemetrySummary, which reads NotificationHistory.Count.
            Initialize();

            CreateRuleCommand = new RelayCommand(CreateRule, CanExecuteCreateRuleCommand);
            ManageRulesCommand = new RelayCommand(ManageRules, CanExecuteManageRulesCommand);
            RefreshHistoryCommand = new RelayCommand(RefreshHistory);
            DontShowInHistoryCommand = new RelayCommand(DontShowInHistory, CanExecuteDontShowInHistoryCommand);

            // Writes the field and not the property, so the starting value is not sent back to the
            // jaws communicator and raises no change notification.
            m_shouldEnableRules = m_appConfig.EnableRules;

            m_notificationProvider.NotificationsChanged += (object? o, EventArgs e) => { RaiseRefreshNeeded(); };

            SendTelemetrySummary();
        }

        public System.Windows.Input.ICommand CreateRuleCommand { get; }
        public System.Windows.Input.ICommand ManageRulesCommand { get; }
        public System.Windows.Input.ICommand RefreshHistoryCommand { get; }
        public System.Windows.Input.ICommand DontShowInHistoryCommand { get; }
        public bool ShouldEnableRules
        {
            get => m_shouldEnableRules;
            set
            {
                // SetProperty raises a change only when the value differs, but SetEnableRules and
                // the three CanExecute notifications run on every set, even when the value is
                // unchanged.
                SetProperty(ref m_shouldEnableRules, value);
                m_jawsCommunicator.SetEnableRules(value);
                (CreateRuleCommand as IRelayCommand)?.NotifyCanExecuteChanged();
                (ManageRulesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
                (DontShowInHistoryCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            }
        }
        public NotificationData? SelectedNotification
        {
            get => m_selectedNotification;
            set => SetProperty(ref m_selectedNotification, value);
        }
        public ObservableCollection<NotificationData> NotificationHistory
        {
            get => m_notifications;
            set => SetProperty(ref m_notifications, value);
        }

        public void Receive(CreateRuleSeedRequestMessage message)
        {
            // Sends back the stored seed, or null if no seed has been made. ObservableRecipient
            // registers this handler only while IsActive is true.
            message.Reply(m_seedData);
        }

        protected virtual void RaiseRefreshNeeded()
        {
            RefreshNeeded?.Invoke(this, EventArgs.Empty);
        }

        private void Initialize()
        {
            FSLogging.Logging.FSLog(Logger.General, "Initializing history");
            // OrderByDescending is deferred, so Count() below and the collection constructor each
            // run the sort over the one result from the provider.
            var history = m_notificationProvider.GetAllNotifications().OrderByDescending(item => item.Timestamp);
            FSLogging.Logging.FSLog(Logger.General, $"Got {history.Count()} notifications");
            // Replaces the collection instead of editing it, so bindings see a new
            // NotificationHistory; the selection then falls to the newest entry, or to null when
            // the history is empty.
            NotificationHistory = new ObservableCollection<NotificationData>(history);
            SelectedNotification = NotificationHistory.FirstOrDefault();
        }

        private bool CanExecuteCreateRuleCommand()
        {
            return ShouldEnableRules;
        }
        private bool CanExecuteManageRulesCommand()
        {
            // Asks the rule provider every time CanExecute is queried, so the command turns on
            // only when rules are enabled and at least one rule exists.
            return ShouldEnableRules && m_ruleProvider.GetAllRules().Any();
        }
        private bool CanExecuteDontShowInHistoryCommand()
        {
            return ShouldEnableRules;
        }

        private void CreateRule()
        {
            // Seeds the rule with the selected entry's content and app name; both are null when
            // nothing is selected.
            m_seedData = new()
            {
                MatchText = SelectedNotification?.Content,
                AppName = SelectedNotification?.AppName
            };

            // In CommunityToolkit, reading Response throws InvalidOperationException if no
            // recipient replied.
            var result = Messenger.Send<UserCreateRuleRequestMessage>();
            // A true reply means a rule may now exist, so the manage command checks its CanExecute
            // again.
            if (result.Response)
            {
                (ManageRulesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            }
        }

        private void ManageRules()
        {
            // The reply is ignored, and CanExecute is checked again anyway, because the rules may
            // have been deleted while they were being managed.
            Messenger.Send<UserManageRulesRequestMessage>();
            (ManageRulesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        }

        private void RefreshHistory()
        {
            // Initialize resets the selection to the newest entry, so the Id is saved first in
            // order to select the same entry again.
            var selectedId = SelectedNotification?.Id;

            Initialize();
            if (selectedId is not null)
            {
                // Matches by Id because the reload creates a new collection. If the entry is gone,
                // the selection becomes null; if nothing was selected before, the newest entry
                // stays selected.
                SelectedNotification = NotificationHistory.FirstOrDefault(n => n.Id == selectedId);
            }
        }

        private void DontShowInHistory()
        {
            // Seeds a rule that hides matching entries from history while keeping speech at
            // SpeakFull.
            m_seedData = new()
            {
                MatchText = SelectedNotification?.Content,
                AppName = SelectedNotification?.AppName,
                ExcludeFromHistory = true,
                SpeechAction = new()
                {
                    ActionType = SpeechActionType.SpeakFull,
                },
            };
            var result = Messenger.Send<UserCreateRuleRequestMessage>();
            if (result.Response)
            {
                (ManageRulesCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            }
        }

        private void SendTelemetrySummary()
        {
            // Sends the history count once, at construction; later refreshes send nothing.
            m_telemetry.Submit(TelemetryDataPointName.History, new List<(string, string)>
            {
                ("Count", NotificationHistory.Count.ToString()),
            });
        }
    }
}
