using System.Globalization;
using System.Windows;

namespace NotificationViewer.Views.Behaviors
{
    /// <summary>
    /// Attached properties used to control UI fonts and layout with localized strings.
    /// </summary>
    internal static class WindowBehavior
    {
        /// <summary>
        /// On this element's initialization, sets this element's FlowDirection as right-to-left if the UI is localized to
        /// a CultureInfo that reads right-to-left.
        ///
        /// Supported by Window elements.
        /// </summary>
        public static readonly DependencyProperty FlowDirectionFollowsCultureProperty =
            DependencyProperty.RegisterAttached(
                "FlowDirectionFollowsCulture",
                typeof(bool),
                typeof(WindowBehavior),
                new PropertyMetadata(false, new PropertyChangedCallback(OnFlowDirectionFollowsCultureChanged)));

        public static bool GetFlowDirectionFollowsCulture(DependencyObject obj) => (bool)obj.GetValue(FlowDirectionFollowsCultureProperty);

        public static void SetFlowDirectionFollowsCulture(DependencyObject obj, bool value) => obj.SetValue(FlowDirectionFollowsCultureProperty, value);

        /// <summary>
        /// Only takes effect on a Window; on other elements the property is ignored.
        /// </summary>
        private static void OnFlowDirectionFollowsCultureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window window)
            {
                return;
            }

            // Setting false never resets FlowDirection, and the culture is checked once, when the
            // value changes.
            if ((bool)e.NewValue && CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                window.FlowDirection = FlowDirection.RightToLeft;
            }
        }
    }
}
