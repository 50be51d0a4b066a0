/*
 * Stores brand colors as a JSON user setting and applies them to the shared dark and light themes.
 * GetColors turns the stored string back into CustomColors and falls back to an empty instance.
 * UseColors copies any non-blank hex values into the themes and then rebuilds each theme's font
 * and button styles from the updated theme.
 */
using System;
using Gandalf.Classes;
using Newtonsoft.Json;
using Persistence;

namespace Gandalf.Managers.CustomBrandManager
{
	public class CustomBrandManager : ICustomBrandManager
	{
		private readonly IPersistenceManager PersistenceManager;

		private const string CustomColorsField = "CustomColors";


		public CustomBrandManager(IPersistenceManager persistenceManager)
		{
			PersistenceManager = persistenceManager;
		}

		public void UseColors()
		{
			// Every exception is swallowed, so a failure partway through keeps whatever
			// assignments were already made.
			try
			{
				var newTheme = GetColors();
				if (newTheme != null)
				{
					var darkTheme = SharedThemeManager.DarkTheme as AppTheme;
					var lightTheme = SharedThemeManager.LightTheme as AppTheme;
					// A blank or missing BrandAlternate leaves the dark theme's current value in
					// place.
					if (!string.IsNullOrWhiteSpace(newTheme.BrandAlternate))
					{
						darkTheme.BrandAlternate = PelnoDor.FromHex(newTheme.BrandAlternate);
					}

					if (!string.IsNullOrWhiteSpace(newTheme.Brand))
					{
						// The single Brand hex sets four properties: dark Brand, light Brand,
						// light BrandAlternate and light ElementContrast.
						darkTheme.Brand = lightTheme.Brand = lightTheme.BrandAlternate = lightTheme.ElementContrast = PelnoDor.FromHex(newTheme.Brand);
					}

					// The styles are rebuilt after the color changes, whether or not any color was
					// set.
					darkTheme.FontStyles = new FontStyles(darkTheme);
					lightTheme.FontStyles = new FontStyles(lightTheme);

					darkTheme.ButtonStyle = new ButtonStyle("Dark", darkTheme);
					lightTheme.ButtonStyle = new ButtonStyle("Light", lightTheme);
				}
			}
			catch (Exception)
			{
			}
		}

		public void SetColors(CustomColors newTheme)
		{
			PersistenceManager.SetUserSetting(CustomColorsField, JsonConvert.SerializeObject(newTheme));
		}

		public CustomColors GetColors()
		{
			var data = PersistenceManager.GetUserSettingAsString(CustomColorsField);
			// If the stored string fails to parse or deserializes to null, this empty default,
			// with both properties null, is returned.
			var newTheme = new CustomColors();

			try
			{
				var settings = JsonConvert.DeserializeObject<CustomColors>(data);
				if (settings != null)
					newTheme = settings;
			}
			catch (Exception) 
			{
			}

			return newTheme;
		}
	}
	/// <summary>
	/// Both properties hold hex strings that UseColors passes to FromHex.
	/// </summary>
	public class CustomColors
	{
		public string Brand { get; set; }
		public string BrandAlternate { get; set; }
	}
}
