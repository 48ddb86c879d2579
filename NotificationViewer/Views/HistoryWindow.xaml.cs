/*
 * Code-behind for the notification history window. It binds HistoryViewModel, shows errors, and
 * opens the create-rule and manage-rules dialogs modally when asked, replying with each dialog's
 * result. Message handlers exist only between activation and deactivation. Refresh requests from
 * the view model are queued on the dispatcher; if the view model is inactive by then, a flag
 * defers the refresh to the next activation. After refreshing, the window scrolls to the selected
 * notification and, if the list held keyboard focus, refocuses that item.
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

namespace NotificationViewer.Views
{
    public partial class HistoryWindow : Window
    {
        private readonly IWindowManager m_windowManager;
        /// <summary>
        /// Set when a refresh arrives while the view model is inactive, for example while a dialog
        /// owned by this window has focus; it is cleared and acted on in OnActivated.
        /// </summary>
        private bool m_refreshOnNextActivate = false;

        public HistoryWindow(
            HistoryViewModel viewModel,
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

            // BeginInvoke runs the check on the window's UI thread after the current work
            // finishes, whatever thread raised the event.
            ViewModel.RefreshNeeded += (object? o, EventArgs e) =>
            {
                Dispatcher.BeginInvoke(RunOrScheduleRefresh);
            };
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

            Messenger.Register<UserManageRulesRequestMessage>(this, (_, msg) =>
            {
                Receive(msg);
            });

            ViewModel.IsActive = true;

            // Checked only after IsActive is set to true, so the deferred refresh runs against an
            // active view model; the flag is cleared first so the refresh happens once.
            if (m_refreshOnNextActivate)
            {
                m_refreshOnNextActivate = false;
                Dispatcher.BeginInvoke(RefreshHistory);
            }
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

        private HistoryViewModel? ViewModel
        {
            get
            {
                return DataContext as HistoryViewModel;
            }
        }

        [SuppressMessage("Style", "IDE0060", Justification = "The args paramater is here because this method is connected to the UI and it's an expected method signature")]
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Receive(ErrorMessage msg)
        {
            // Log this for analysis
            Logging.FSLog(Logger.General, $"Error: {msg.Message}");

            MessageBox.Show(msg.Message, LocalizedStrings.GenericErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Receive(UserCreateRuleRequestMessage msg)
        {
            // Opens the dialog owned by this window and blocks until it closes; the returned bool
            // is sent back as the reply.
            bool result = m_windowManager.ShowDialog<CreateRuleWindow>(this);

            msg.Reply(result);
        }

        private void Receive(UserManageRulesRequestMessage msg)
        {
            bool result = m_windowManager.ShowDialog<ManageRulesWindow>(this);

            msg.Reply(result);
        }

        private void RunOrScheduleRefresh()
        {
            if (ViewModel!.IsActive)
            {
                RefreshHistory();
            }
            else
            {
                m_refreshOnNextActivate = true;
            }
        }

        private void RefreshHistory()
        {
            // Captured before the refresh because repopulating the list can move keyboard focus
            // away from it.
            bool hadKeyboardFocus = HistoryList.IsKeyboardFocusWithin;

            ViewModel!.RefreshHistoryCommand.Execute(null);
            // Forces layout so that containers for the new items exist before ScrollIntoView uses
            // them.
            HistoryList.UpdateLayout();

            HistoryList.ScrollIntoView(HistoryList.SelectedItem);

            if (hadKeyboardFocus)
            {
                // Deferred so that focus is set after the dispatcher has processed the pending
                // layout work.
                Dispatcher.BeginInvoke(EnsureSelectedNotificationIsFocused);
            }
        }

        private void EnsureSelectedNotificationIsFocused()
        {
            // With no selection, SelectedIndex is -1 and falls back to the first item; an index of
            // 0 stays 0 either way.
            int index = (HistoryList.SelectedIndex > 0) ? HistoryList.SelectedIndex : 0;

            // ContainerFromIndex returns null when the list is empty or that container is not
            // realized, and then nothing is focused.
            var item = (ListBoxItem)HistoryList.ItemContainerGenerator.ContainerFromIndex(index);
            item?.Focus();
        }
    }
}
