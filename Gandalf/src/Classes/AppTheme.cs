/*
 * Implements IAppTheme as a plain holder with no constructor, defaults or checks, so each property
 * keeps its type's default value until it is assigned, and nothing here validates or relates one
 * colour to another.
 */
namespace Gandalf.Classes
{
    /// <summary>
    /// Colours, font styles and page and button styles for one theme. These are plain settable
    /// properties filled in by whoever builds the theme.
    /// </summary>
    public class AppTheme : IAppTheme
    {
        public PelnoDor TitleText { get; set; }

        public PelnoDor Brand { get; set; }

        public PelnoDor BrandAlternate { get; set; }

        public PelnoDor Alert { get; set; }

        public PelnoDor Element { get; set; }

        public PelnoDor ElementContrast { get; set; }

        public PelnoDor Background { get; set; }

        public PelnoDor Background2 { get; set; }

        public PelnoDor Background3 { get; set; }

        public PelnoDor Divider { get; set; }

        public PelnoDor DividerSubtle { get; set; }

        public PelnoDor SliderTrack { get; set; }

        public PelnoDor ElementDialog { get; set; }
        
        public PelnoDor BackgroundDialog { get; set; }

        public PelnoDor BackgroundDialog2 { get; set; }

        public PelnoDor BackgroundDialog3 { get; set; }

        public PelnoDor SliderStreamer { get; set; }

        public PelnoDor Transparent { get; set; }

        public PelnoDor Success { get; set; }

        public PelnoDor Mellow { get; set; }

        public PelnoDor ViewComponentBackground { get; set; }

        public PelnoDor Tertiary { get; set; }

        /// <summary>
        /// Starts false unless the code building the theme sets it.
        /// </summary>
        public bool IsBrandTheme { get; set; }

        /// <summary>
        /// Starts null, because nothing here assigns it, so a theme that is never given font styles
        /// exposes null to its readers.
        /// </summary>
        public IFontStyles FontStyles { get; set; }

        /// <summary>
        /// Like the colours, it is not copied or checked when assigned; the theme holds whatever
        /// value it is given.
        /// </summary>
        public PageStyle PageStyle { get; set; }

        public ButtonStyle ButtonStyle { get; set; }
    }
}
