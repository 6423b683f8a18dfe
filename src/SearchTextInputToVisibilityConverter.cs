/*
 * Decides whether the search placeholder shows by combining two bound flags; the placeholder is
 * collapsed when values[0] is false or values[1] is true, and visible otherwise or when either
 * value is not a bool. Converting back is not supported, so the binding is one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace iExplorer
{
    internal class SearchTextInputToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Needs at least two values; for example (true, false) gives Visible, (false, false)
            // gives Collapsed and (true, true) gives Collapsed.
            if (values[0] is bool && values[1] is bool)
            {
                bool hasText = (bool)values[0] == false;
                bool isFocused = (bool)values[1];
                if (isFocused || hasText)
                {
                    return Visibility.Collapsed;
                }
            }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
