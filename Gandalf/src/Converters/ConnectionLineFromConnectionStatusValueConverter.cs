/*
 * Converts a connection status into the icon drawn as the connection line. Success gives a solid
 * line in the element color. Progress gives an indeterminate small progress icon in the brand
 * color. Failed, connecting and any other value all give the dotted line in the brand color. A new
 * IconViewModel is built on every call.
 */
using System;
using System.Globalization;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using MvvmCross.Platform.Converters;

namespace Gandalf.Converters
{
    public class ConnectionLineFromConnectionStatusValueConverter : MvxValueConverter<ConnectionStatus, IconViewModel>
    {
        protected override IconViewModel Convert(ConnectionStatus status, Type targetType, object parameter, CultureInfo culture)
        {
            switch (status)
            {
                case ConnectionStatus.ConnectionSucceeded:
                    return new IconViewModel
                        {
                            IconName = "con_line_horizontal",
                            NormalColor = SharedThemeManager.LightTheme.Element
                        };
                // Only this case sets IsIndeterminate, so the progress icon animates without a
                // known amount.
                case ConnectionStatus.ConnectionProgress:
                    return new IconViewModel
                        {
                            IconName = "progress_small",
                            NormalColor = SharedThemeManager.LightTheme.Brand,
                            IsIndeterminate = true
                        };
                case ConnectionStatus.ConnectionFailed:
                    return new IconViewModel
                        {
                            IconName = "con_line_horizontal_dotted",
                            NormalColor = SharedThemeManager.LightTheme.Brand,
                        };
                // Connecting looks the same as a failed connection: dotted line, brand color.
                case ConnectionStatus.Connecting:
                    return new IconViewModel
                        {
                            IconName = "con_line_horizontal_dotted",
                            NormalColor = SharedThemeManager.LightTheme.Brand,
                        };
            }
            // Any enum value not matched above also falls back to the dotted brand-colored line.
            return new IconViewModel
                {
                    IconName = "con_line_horizontal_dotted",
                    NormalColor = SharedThemeManager.LightTheme.Brand,
                };
        }
    }
}
