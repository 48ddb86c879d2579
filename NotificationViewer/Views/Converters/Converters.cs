using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NotificationViewer.Views.Converters
{
    /// <summary>
    /// Converts bools to generic values.
    /// Required by BooleanToVisibilityConverter.
    /// </summary>
    public class BooleanConverter<T> : IValueConverter
    {
        public BooleanConverter(T trueValue, T falseValue)
        {
            True = trueValue;
            False = falseValue;
        }

        public T True { get; set; }

        public T False { get; set; }

        public virtual object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Anything that is not a boolean, including null, falls through to False rather than
            // throwing.
            return value is bool && (bool)value ? True : False;
        }

        public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Returns true only when the value equals True; any other value, including False or a
            // value of another type, converts back to false.
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }

    /// <summary>
    /// Converts boolean to Visibility - False is Collapsed.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// False maps to Collapsed rather than Hidden, so the element
        /// takes no layout space.
        /// </summary>
        public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed)
        {
        }
    }

    /// <summary>
    /// Converts from an app's AppName property to its friendly name.
    /// </summary>
    internal class AppNameToFriendlyAppNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only RuleData.GlobalAppName is replaced by the localized global-rule name; other
            // strings pass through unchanged and non-strings become empty.
            return value is string appNameString
                ? (appNameString == Services.RuleData.GlobalAppName ? Localization.LocalizedStrings.GlobalRuleAppName : appNameString)
                : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Converting from friendly AppName to AppName is unsupported.");
        }
    }

    /// <summary>
    /// Converts from a DateTime instance to the corresponding friendly time string.
    /// </summary>
    internal class DateTimeToFriendlyTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime dateTime)
            {
                // The format string takes the time as its first argument and a day label as its
                // second.
                string formatString = Localization.LocalizedStrings.FriendlyTimeFormat;
                string timeString = dateTime.ToString("t");

                DateTime yesterday = DateTime.Today.AddDays(-1);
                // Today shows only the time; yesterday appends the localized suffix; older dates
                // append the month and day, e.g. "3:15 PM" with the "M" pattern's day. Future
                // dates count as today.
                return dateTime.Date > yesterday ? timeString : (
                    dateTime.Date == yesterday ? string.Format(formatString, timeString, Localization.LocalizedStrings.YesterdayTimeSuffix) :
                        string.Format(formatString, timeString, dateTime.ToString("M"))
                );
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Converting from friendly time to DateTime is unsupported.");
        }
    }
}
