/*
 * Loads light and dark app themes lazily from an embedded color.xml resource, holds the current
 * theme and raises AppThemeChanged when it is set. It can also export the font styles of both
 * themes as JSON. LoadTheme picks the color elements whose name attribute starts with the theme
 * name, strips that prefix, and sets the matching AppTheme property by reflection. It then builds
 * the font, page and button styles from the filled theme.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Common;
using Gandalf.Classes;

namespace Gandalf
{
    public static class SharedThemeManager
    {
        private const string DebugPrefix = "#### SharedThemeManager: ";
        private const string LightThemeName = "Light";
        private const string DarkThemeName = "Dark";
        private const string ColorXml = "color.xml";
        private static IAppTheme _theme;

        public static event EventHandler AppThemeChanged;

        /// <summary>
        /// Sender is the type object, since the class is static and has no instance.
        /// </summary>
        private static void OnAppThemeChanged() => AppThemeChanged.Raise(typeof(SharedThemeManager), EventArgs.Empty);

        public static IAppTheme Theme
        {
            get
            {
                // Falls back to DarkTheme without storing it, so _theme stays null until a value
                // is assigned.
                if (_theme == null)
                {
                    return DarkTheme;
                }
                return _theme;
            }
            set
            {
                // Reference comparison: assigning the same instance raises no event.
                if (value == _theme)
                    return;
                _theme = value;
                OnAppThemeChanged();
            }
        }

        public static IAppTheme GetTheme(ColorStyles colorStyle) => colorStyle == ColorStyles.Light ? LightTheme : DarkTheme;

        /// <summary>
        /// Each theme is loaded at most once, on first access, through Lazy's default thread-safe
        /// mode.
        /// </summary>
        private static readonly Lazy<IAppTheme> darkTheme = new Lazy<IAppTheme>(() => { return LoadTheme(DarkThemeName, ColorXml); });
        private static readonly Lazy<IAppTheme> lightTheme = new Lazy<IAppTheme>(() => LoadTheme(LightThemeName, ColorXml));

        public static IAppTheme LightTheme => lightTheme.Value;
        public static IAppTheme DarkTheme => darkTheme.Value;

        /// <summary>
        /// These structs give the shape of the exported JSON; Newtonsoft serializes their public
        /// fields under the field names.
        /// </summary>
        private struct TextStyleColorExport
        {
            public float red;
            public float green;
            public float blue;
            public float alpha;
        }

        private struct TextStyleExportItem
        {
            public string name;
            public string font;
            public TextStyleColorExport color;
            public float alignment;
            public float lineHeight;
            public float size;
            public float spacing;
            public float textTransform;
        }

        private struct TextStyleExport
        {
            public TextStyleExportItem[] styles;
        }

        public static string GetTextStylesJson()
        {
            IFontStyles[] fontStyles = new IFontStyles[]
            {
                DarkTheme.FontStyles,
                LightTheme.FontStyles,
            };

            string[] styleNames = new[] {
                DarkThemeName,
                LightThemeName,
            };

            var export = new TextStyleExport();
            var styles = new System.Collections.Generic.List<TextStyleExportItem>();

            // Only properties whose type is FontStyle or derived from it are exported, each once
            // per theme. x walks styleNames in step with fontStyles, so the two arrays must stay
            // in the same order.
            foreach (var prop in typeof(IFontStyles).GetRuntimeProperties())
            {
                if (typeof(FontStyle).GetTypeInfo().IsAssignableFrom(prop.PropertyType.GetTypeInfo()))
                {
                    int x = 0;
                    foreach (var fontStyle in fontStyles)
                    {
                        var styleName = styleNames[x];
                        x++;

                        var ht = (FontStyle)prop.GetValue(fontStyle);
                        styles.Add(new TextStyleExportItem()
                        {
                            name = $"{prop.Name} ({styleName})",
                            font = ht.FullName,
                            color = new TextStyleColorExport()
                            {
                                red = ht.TextColor.Red / 255,
                                green = ht.TextColor.Green / 255,
                                blue = ht.TextColor.Blue / 255,
                                alpha = ht.TextColor.Alpha / 255,
                            },
                            alignment = (int)ht.HorizontalAlignment,
                            lineHeight = 0f,
                            size = ht.Size,
                            spacing = (ht.Tracking ?? 0) / 100f,
                            textTransform = 0f,
                        });
                    }
                }
            }

            export.styles = styles.ToArray();
            return Newtonsoft.Json.JsonConvert.SerializeObject(export);
        }

        private static IAppTheme LoadTheme(string name, string fileName)
        {
            var timer = new Stopwatch();
            timer.Start();
            var assembly = typeof(Resources.Strings).GetTypeInfo().Assembly;
            var names = assembly.GetManifestResourceNames();
            // Takes the first manifest resource whose name ends with "color.xml", ignoring case,
            // and throws when there is none.
            string resourceName = names.FirstOrDefault(n => n.EndsWith(fileName, StringComparison.CurrentCultureIgnoreCase));

            if (resourceName == null) throw new Exception($"Resource ending with {fileName} not found.");


            var result = new AppTheme();

            // Maps each AppTheme property name to its PropertyInfo so that stripped attribute
            // names can be matched directly.
            var propertyLookup = typeof(AppTheme).GetRuntimeProperties().ToDictionary(
                k => k.Name,
                v => v);

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                var xml = XDocument.Load(stream);
                foreach (var el in xml.Descendants("color"))
                {
                    var att = el.Attribute("name");
                    // With the name "Dark", an attribute "DarkBackground" is kept and maps to
                    // "Background"; attributes for the other theme are skipped.
                    if (att == null || !att.Value.StartsWith(name))
                        continue;

                    var val = el.Value;
                    PropertyInfo property;
                    // Attribute suffixes with no matching property are ignored silently.
                    if (propertyLookup.TryGetValue(att.Value.Substring(name.Length, att.Value.Length - name.Length), out property))
                    {
                        // The element text is converted with PelnoDor.FromHex and assigned through
                        // reflection.
                        property.SetValue(result, PelnoDor.FromHex(val));
                    }
                }
            }
            // The style objects are built only after all colors are assigned, so they receive the
            // filled theme.
            result.FontStyles = GetFontStyles(name, result);
            result.PageStyle = GetPageStyle(name, result);
            result.ButtonStyle = GetButtonStyle(name, result);
            timer.Stop();

            return result;

        }

        private static IFontStyles GetFontStyles(string name, IAppTheme theme)
        {
            return new FontStyles(theme);
        }

        private static PageStyle GetPageStyle(string name, IAppTheme theme) => new PageStyle(name, theme);

        private static ButtonStyle GetButtonStyle(string name, IAppTheme theme) => new ButtonStyle(name, theme);


    }
}
