/*
 * Binding converter that inverts a boolean, so true binds as false and false as true.
 */
using System;
using MvvmCross.Platform.Converters;
using System.Globalization;

namespace Gandalf.Converters
{
    public class NegationValueConverter : MvxValueConverter<bool, bool>
    {
        protected override bool Convert(bool value, Type targetType, object parameter, CultureInfo culture)
        {
            return !value;
        }
    }
}
