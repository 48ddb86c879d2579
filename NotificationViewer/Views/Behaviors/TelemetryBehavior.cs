/*
 * Records navigation telemetry for buttons and menu items. Setting a non-null tracking name on one
 * of them subscribes a click handler. On each click the handler reads the name back from the
 * sender, finds the owning window and the most recent input device, and submits a Navigation data
 * point through the shared static TelemetryService. No data is recorded until that service is
 * assigned.
 */
using NotificationViewer.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NotificationViewer.Views.Behaviors
{
    internal class TelemetryBehavior
    {
        # region Usage Telemetry
        /// <summary>
        /// Shared by every tracked element. Clicks that happen while it is null are silently
        /// dropped.
        /// </summary>
        public static ITelemetry TelemetryService { get; set; }

        public static readonly DependencyProperty NavigationTrackingNameProperty =
            DependencyProperty.RegisterAttached(
                "NavigationTrackingName",
                typeof(string),
                typeof(TelemetryBehavior),
                new PropertyMetadata(null, new PropertyChangedCallback(OnNavigationTrackingNameChanged)));

        public static string GetNavigationTrackingName(DependencyObject obj) => (string)obj.GetValue(NavigationTrackingNameProperty);

        public static void SetNavigationTrackingName(DependencyObject obj, string value) => obj.SetValue(NavigationTrackingNameProperty, value);

        private static void OnNavigationTrackingNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
            {
                return;
            }

            // Only Button and MenuItem receive the click handler. Other element types keep the
            // name but report nothing.
            if (d is Button button)
            {
                button.Click += TrackNavigation;

                return;
            }

            if (d is MenuItem menuItem)
            {
                menuItem.Click += TrackNavigation;

                return;
            }
        }

        private static void TrackNavigation(object sender, RoutedEventArgs e)
        {
            if (TelemetryService == null)
            {
                return;
            }

            // The name is read at click time, so a later change to it is what gets reported. An
            // empty name skips the click.
            string trackingName = GetNavigationTrackingName(sender as DependencyObject);
            if (string.IsNullOrEmpty(trackingName))
            {
                return;
            }

            Window window = VisualTreeInspector.FindAncestor<Window>(sender as DependencyObject);

            // Attempt to acquire window from context menu location which may be from a different tree, e.g. None notification item, view history button or items
            if (window == null)
            {
                // A context menu sits in its own tree with no window ancestor, so its placement
                // target is used to find the window.
                if (sender is MenuItem contextMenuItem)
                {
                    if ((contextMenuItem.Parent as ContextMenu)?.PlacementTarget is UIElement placementTarget)
                    {
                        window = VisualTreeInspector.FindAncestor<Window>(placementTarget);
                    }
                }
            }

            // When no window is found, or it has no Name, an empty string is reported.
            string windowName = window?.Name ?? string.Empty;
            // The control type is the sender's runtime class name, for example "Button" or
            // "MenuItem".
            string navigationSource = sender.GetType().Name;

            // Reports the last device used for any input, which is not necessarily the device that
            // raised this click.
            string interactionType = InputManager.Current?.MostRecentInputDevice switch
            {
                KeyboardDevice => "keyboard",
                MouseDevice => "mouse",
                _ => "unknown",
            };

            TelemetryService.Submit(
                TelemetryDataPointName.Navigation,
                new[]
                {
                    ("Target", trackingName),
                    ("ControlType", navigationSource),
                    ("InteractionType", interactionType),
                    ("Window", windowName),
                });
        }
        # endregion Usage Telemetry
    }
}
