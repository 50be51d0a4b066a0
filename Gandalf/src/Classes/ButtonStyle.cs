/*
 * Chooses a button's state colors from an app theme. The name "light", compared after lowercasing,
 * selects the brand-alternate color set, and any other non-blank name selects the element-based
 * set. A null theme or a blank name throws before any color is set.
 */
using Common;
using System;

namespace Gandalf.Classes
{
	public class ButtonStyle
	{
		const string SystemName = "light";

		public ButtonStyle(string name, IAppTheme theme)
		{
			if (theme == null) throw new ArgumentNullException("theme");
		    if (string.IsNullOrWhiteSpace(name)) 
                throw new ArgumentNullException(nameof(name));

            if (name.ToLower() == SystemName)
            {
                NormalColor = theme.BrandAlternate;
                SelectedColor = theme.BrandAlternate;
                // Pressed uses the brand color at half opacity. Both branches draw the disabled
                // state as Element at 30% alpha.
                PressedColor = theme.Brand.WithAlpha(0.5f);
                DisabledColor = theme.Element.WithAlpha(0.3f);
                DisabledSelectedColor = theme.Element;
            }
            else
            {
                NormalColor = theme.Element;
                PressedColor = theme.ElementContrast;
                SelectedColor = theme.Element;
                DisabledColor = theme.Element.WithAlpha(0.3f);
                // Here a selected button that is disabled takes the slider track color instead of
                // full Element.
                DisabledSelectedColor = theme.SliderTrack;
            }
		}

		public FontStyle FontStyle { get; private set; }

		public PelnoDor NormalColor { get; private set; }

		public PelnoDor SelectedColor { get; private set; }

		public PelnoDor PressedColor { get; private set; }

		public PelnoDor DisabledColor { get; private set; }

		public PelnoDor DisabledSelectedColor { get; private set; }
	}
}
