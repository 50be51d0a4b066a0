/*
 * Serves MvvmCross localized text from a ResourceManager. It builds a dotted key from the
 * namespace, type and name, then looks it up in CurrentLanguage.
 */
using System.Globalization;
using MvvmCross.Localization;

namespace Test.Core
{
    using System.Resources;

    public class ResxTextProvider : IMvxTextProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTextProvider(ResourceManager resourceManager)
        {
			_resourceManager = resourceManager;
			// The culture is captured once, at construction. Assigning CurrentLanguage later
			// changes the language of every later lookup.
			CurrentLanguage = CultureInfo.CurrentCulture;
        }

        public CultureInfo CurrentLanguage { get; set; }

        /// <summary>
        /// Example: ("App", "Main", "Title") gives "App.Main.Title", and an empty typeKey gives
        /// "App.Title".
        /// </summary>
        public string GetText(string namespaceKey, string typeKey, string name)
        {
            var key = name;
            if (!string.IsNullOrEmpty(typeKey))
            {
                key = string.Format("{0}.{1}", typeKey, key);
            }
            if (!string.IsNullOrEmpty(namespaceKey))
            {
                key = string.Format("{0}.{1}", namespaceKey, key);
            }
            return _resourceManager.GetString(key, CurrentLanguage);
        }

		public string GetText(string namespaceKey, string typeKey, string name, params object[] formatArgs)
		{
			var text = GetText(namespaceKey, typeKey, name);
			// Null or empty text is returned unchanged, so string.Format is never called with a
			// null format.
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}
			return string.Format(text, formatArgs);
		}
    }
}
