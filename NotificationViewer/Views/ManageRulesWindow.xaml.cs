/*
 * Code-behind for the rule management window. While it is active it handles error messages,
 * requests to open the create-rule dialog, and delete confirmations, replying to the view model
 * with the user's answer. Both dialog paths record whether the rules list held keyboard focus
 * beforehand. After replying, they queue a step that refocuses the selected rule, or the first
 * rule when none is selected. The Delete key on the list runs the view model's DeleteRuleCommand.
 */
using CommunityToolkit.Mvvm.Messaging;
using FSLogging;
using NotificationViewer.Localization;
using NotificationViewer.Services;
using NotificationViewer.ViewModels;
using NotificationViewer.ViewModels.Messages;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NotificationViewer.Views
{
    public partial class ManageRulesWindow : Window
    {
        private readonly IWindowManager m_windowManager;

        public ManageRulesWindow(
            ManageRulesViewModel viewModel,
            IMessenger messenger,
            IWindowManager windowManager)
        {
            ArgumentNullException.ThrowIfNull(viewModel, nameof(viewModel));
            ArgumentNullException.ThrowIfNull(messenger, nameof(messenger));
            ArgumentNullException.ThrowIfNull(windowManager, nameof(windowManager));

            InitializeComponent();

            DataContext = viewModel;
            Messenger = messenger;
            m_windowManager = windowManager;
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

            Messenger.Register<UserCreateRuleRequestMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            Messenger.Register<UserConfirmDeleteRuleRequestMessage>(this, (_, msg) =>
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

        private ManageRulesViewModel? ViewModel
        {
            get
            {
                return DataContext as ManageRulesViewModel;
            }
        }

        private void Receive(ErrorMessage msg)
        {
            // Log this for analysis
            Logging.FSLog(Logger.General, $"Error: {msg.Message}");

            MessageBox.Show(msg.Message, LocalizedStrings.GenericErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Receive(UserCreateRuleRequestMessage msg)
        {
            // Read before the dialog opens, because the modal dialog takes focus away from the
            // list.
            bool hasFocus = RulesList.IsKeyboardFocusWithin;

            bool result = m_windowManager.ShowDialog<CreateRuleWindow>(this);

            // The focus restore below is queued on the dispatcher, so it runs after this handler
            // returns and the requester has read the reply.
            msg.Reply(result);

            if (hasFocus)
            {
                Dispatcher.BeginInvoke(EnsureSelectedRuleIsFocused);
            }
        }

        private void Receive(UserConfirmDeleteRuleRequestMessage msg)
        {
            // Recorded before the message box takes focus, so the list can be refocused
            // afterwards.
            bool hasFocus = RulesList.IsKeyboardFocusWithin;

            var result = MessageBox.Show(LocalizedStrings.ConfirmRuleDeleteMessage, LocalizedStrings.ConfirmRuleDeleteTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only Yes counts as confirmation; No replies false.
            msg.Reply(result == MessageBoxResult.Yes);

            if (hasFocus)
            {
                Dispatcher.BeginInvoke(EnsureSelectedRuleIsFocused);
            }
        }

        [SuppressMessage("Style", "IDE0060", Justification = "The args paramater is here because this method is connected to the UI and it's an expected method signature")]
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void EnsureSelectedRuleIsFocused()
        {
            // Layout is updated first so that containers exist for any items that changed while
            // the dialog was open.
            RulesList.UpdateLayout();

            // A SelectedIndex of -1, meaning no selection, falls back to the first rule.
            int index = (RulesList.SelectedIndex > 0) ? RulesList.SelectedIndex : 0;

            var item = (ListBoxItem)RulesList.ItemContainerGenerator.ContainerFromIndex(index);
            // Null when the list is empty or the container is not realized, and then nothing is
            // focused.
            item?.Focus();
        }

        private void RulesList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown sees the key before the focused item does; the event is not marked
            // handled, so it keeps routing.
            if (e.Key == Key.Delete)
            {
                ViewModel!.DeleteRuleCommand.Execute(null);
            }
        }
    }
}
