/*
 * Prepares what one gain control shows: a title label, a slider holding the raw value, and a label
 * giving that value in decibels.
 */
using Gandalf.ViewModels.Common;
using System;
using Gandalf.Home;

namespace Gandalf.ViewModels.Favorites
{
	public class GainInfoViewModel
	{
		IFontStyles LightFontStyles = SharedThemeManager.LightTheme.FontStyles;

		public GainInfoViewModel(string title, float value)
		{
            DbLabel = new LabelViewModel() { Text = GetGainValueAsInt(value), FontStyle = LightFontStyles.SmartButtonActiveCenter };

			Slider = new SliderViewModel
			{
				Value = value,
				BackgroundColor = SharedThemeManager.LightTheme.Element,
				BackgroundEndColor = SharedThemeManager.LightTheme.Element,
				HighlightedColor = SharedThemeManager.LightTheme.Divider,
				ThumbColor = SharedThemeManager.LightTheme.Element,
				DisabledColor = SharedThemeManager.LightTheme.Element,
                StrokeColor = SharedThemeManager.LightTheme.Element,
				ShadowColor = PelnoDor.Empty
			};

            TitleLabel = new LabelViewModel { Text = title, FontStyle = LightFontStyles.SmartButtonActiveCenter };
		}

        /// <summary>
        /// Maps the value onto a 12 dB span running from +6 down to −6 and rounds to a whole
        /// number. Example: 0 gives "6 dB", 0.5 gives 6 − 6 = "0 dB", and 1 gives 6 − 12 = "-6 dB".
        /// </summary>
        private string GetGainValueAsInt(float value)
		{
            int result = 6 - (int)Math.Round(12 * value);
            return result + " dB";
		}

		public LabelViewModel DbLabel { get; set; }
		public SliderViewModel Slider { get; set; }
		public LabelViewModel TitleLabel { get; set; }
	}
}
