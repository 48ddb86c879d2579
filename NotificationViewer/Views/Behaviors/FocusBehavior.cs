using System.Windows;
using System.Windows.Controls;

namespace NotificationViewer.Views.Behaviors
{
    /// <summary>
    /// Attached properties used to control UI focus.
    /// </summary>
    internal static class FocusBehavior
    {
        /// <summary>
        /// When the containing window's content is rendered, will focus on the UI element in the following priority:
        /// 1. The currently selected ListBoxItem (or the first one) if this UI element is a ListBox with items.
        /// 2. This UI element.
        /// </summary>
        public static readonly DependencyProperty IsFirstFocusProperty =
            DependencyProperty.RegisterAttached(
                "IsFirstFocus",
                typeof(bool),
                typeof(FocusBehavior),
                new PropertyMetadata(false, new PropertyChangedCallback(OnIsFirstFocusChanged)));

        public static bool GetIsFirstFocus(DependencyObject obj) => (bool)obj.GetValue(IsFirstFocusProperty);

        public static void SetIsFirstFocus(DependencyObject obj, bool value) => obj.SetValue(IsFirstFocusProperty, value);

        /// <summary>
        /// Focus is deferred to ContentRendered because item containers do not exist before the
        /// window has rendered.
        /// </summary>
        private static void OnIsFirstFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement control)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                // If the element is not yet in a window, no handler is attached and the property
                // does nothing later.
                Window window = Window.GetWindow(control);
                if (window != null)
                {
                    // The handler is added each time the value turns true and is never removed, so
                    // setting it repeatedly adds more focus attempts.
                    window.ContentRendered += (_, _) =>
                    {
                        if (control is ListBox list && list.Items.Count > 0)
                        {
                            // A selected index of -1, or 0, both fall back to the first item.
                            int selectedIndex = list.SelectedIndex > 0 ? list.SelectedIndex : 0;
                            (list.ItemContainerGenerator.ContainerFromIndex(selectedIndex) as ListBoxItem)?.Focus();
                        }
                        else
                        {
                            control.Focus();
                        }
                    };
                }
            }
        }
    }
}
