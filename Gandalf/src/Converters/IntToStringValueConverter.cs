/*
 * Binding converter that turns an int into text with ToString, ignoring the culture argument.
 */
using System;
using MvvmCross.Platform.Converters;
using System.Globalization;

namespace Gandalf.Converters
{
    public class IntToStringValueConverter : MvxValueConverter<int, string>
    {
        protected override string Convert(int value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString();
        }
    }
}
