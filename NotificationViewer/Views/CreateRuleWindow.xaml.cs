/*
 * Code-behind for the rule-creation dialog. It binds the supplied CreateRuleViewModel as
 * DataContext and turns messenger messages into UI actions. While the window is active it listens
 * for error, validation, duplicate-rule, completion and sound-file requests. On deactivation it
 * drops every registration, so messages sent while another window has focus reach no handler here.
 * Errors are logged and shown in a message box, validation failures also move focus to the
 * offending field, and completion ends the dialog with a true result.
 */
using CommunityToolkit.Mvvm.Messaging;
using FSLogging;
using NotificationViewer.Localization;
using NotificationViewer.Services;
using NotificationViewer.ViewModels;
using NotificationViewer.ViewModels.Messages;
using System;
using System.IO;
using System.Windows;

namespace NotificationViewer.Views
{
    public partial class CreateRuleWindow : Window
    {
        /// <summary>
        /// Supplies the shared settings path and the language that together build the sound
        /// picker's starting folder.
        /// </summary>
        private IAppConfig m_appConfig;

        public CreateRuleWindow(
            CreateRuleViewModel viewModel,
            IMessenger messenger,
            IAppConfig appConfig)
        {
            ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));
            ArgumentNullException.ThrowIfNull(messenger, nameof(messenger));
            ArgumentNullException.ThrowIfNull(appConfig, nameof(appConfig));

            InitializeComponent();

            // Must come before DoManualLocalization, which reads AppName through the ViewModel
            // property, and that property is a cast of DataContext.
            DataContext = viewModel;
            Messenger = messenger;
            m_appConfig = appConfig;

            DoManualLocalization();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // NOTE: All Messenger.{Un}Register calls MUST come after base.{On}Activated/Deactivated in order
            // to ensure the messages are registered and unregistered BEFORE the ViewModel IsActive property
            // is set.

            Messenger.Register<ErrorMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            Messenger.Register<RuleValidationErrorMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            Messenger.Register<RuleAlreadyExistsMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            Messenger.Register<CreateRuleCompleteMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            Messenger.Register<UserSoundFileRequestMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            ViewModel.IsActive = true;
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            // NOTE: All Messenger.{Un}Register calls MUST come after base.{On}Activated/Deactivated in order
            // to ensure the messages are registered and unregistered BEFORE the ViewModel IsActive property
            // is set.

            Messenger.UnregisterAll(this);

            ViewModel.IsActive = false;
        }

        private IMessenger Messenger { get; set; }

        /// <summary>
        /// Null only if DataContext holds something other than a CreateRuleViewModel; the handlers
        /// below use the null-forgiving operator on the assumption that it is set.
        /// </summary>
        private CreateRuleViewModel? ViewModel
        {
            get
            {
                return DataContext as CreateRuleViewModel;
            }
        }

        private void Receive(ErrorMessage msg)
        {
            // Log this for analysis
            Logging.FSLog(Logger.General, $"Error: {msg.Message}");

            MessageBox.Show(msg.Message, LocalizedStrings.GenericErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Receive(RuleValidationErrorMessage msg)
        {
            Logging.FSLog(Logger.General, $"Validation Error: PropertyName={msg.PropertyName}, Message={msg.Message}");

            MessageBox.Show(msg.Message, LocalizedStrings.GenericErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);

            // Maps the failing view-model property to the control that should get focus. The
            // speech and braille cases also depend on the selected action's type. For example,
            // SelectedSpeechAction with ActionType PlaySound focuses SoundPathTextBox, while an
            // action type with no matching arm yields null and focus stays where it is.
            string? elementName = msg.PropertyName switch
            {
                nameof(CreateRuleViewModel.MatchText) => nameof(ContainsTextBox),
                nameof(CreateRuleViewModel.SelectedSpeechAction) when ViewModel!.SelectedSpeechAction.ActionType == SpeechActionType.Shorten => "SpeechShortenTextBox",
                nameof(CreateRuleViewModel.SelectedSpeechAction) when ViewModel!.SelectedSpeechAction.ActionType == SpeechActionType.PlaySound => "SoundPathTextBox",
                nameof(CreateRuleViewModel.SelectedBrailleAction) when ViewModel!.SelectedBrailleAction.ActionType == BrailleActionType.ShortenFlashMessage => "BrailleShortenTextBox",
                _ => null
            };

            if (elementName is not null)
            {
                // Elements are looked up by their name string, so a renamed XAML element is not
                // found and nothing receives focus.
                var element = VisualTreeInspector.FindDescendant<FrameworkElement>(this, elementName);
                element?.Focus();
            }
        }

        private void Receive(RuleAlreadyExistsMessage msg)
        {
            Logging.FSLog(Logger.General, $"RuleAlreadyExistsMessage");

            MessageBox.Show(msg.Message, LocalizedStrings.RuleAlreadyExistsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);

            // A duplicate rule is attributed to the match text, so focus returns to the contains
            // box for editing.
            string elementName = nameof(ContainsTextBox);

            var element = VisualTreeInspector.FindDescendant<FrameworkElement>(this, elementName);
            element?.Focus();
        }

        private void Receive(CreateRuleCompleteMessage msg)
        {
            // Setting DialogResult is only valid for a window opened with ShowDialog, and it makes
            // that call return true; Close is then called explicitly.
            DialogResult = true;

            Close();
        }

        private void Receive(UserSoundFileRequestMessage message)
        {
            // For example, SharedSettingsPath "Settings" and Language "en" give
            // "Settings\en\Sounds".
            string initialPath = Path.Combine(m_appConfig.SharedSettingsPath, m_appConfig.Language, "Sounds");

            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.InitialDirectory = initialPath;
            // DefaultExt only adds .wav to a typed name that has no extension; no Filter is set,
            // so any file type can be chosen.
            dialog.DefaultExt = ".wav";

            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true counts as a choice; on
            // cancel the reply is null, which tells the requester that no file was picked.
            message.Reply(result == true ? dialog.FileName : null);
        }

        /// <summary>
        /// There are some elements that don't support localization in XAML, do those here.
        /// </summary>
        private void DoManualLocalization()
        {
            // LimitToAppFormat is a composite format string, and its placeholder is filled with
            // the view model's AppName.
            AppSpecificCheckBox.Content = string.Format(LocalizedStrings.LimitToAppFormat, ViewModel!.AppName);
        }
    }
}
