/*
 * Defines the light or dark colour style choice and the theme contract that supplies named
 * PelnoDor colours, a brand flag, font styles, and page and button styles.
 */
namespace Gandalf
{
    public enum ColorStyles
    {
        /// <summary>
        /// Undefined sits at -1 so that Light and Dark keep the values 0 and 1.
        /// </summary>
        Undefined = -1,
        Light = 0,
        Dark = 1
    }

    /// <summary>
    /// Every member is get-only, so a theme is read through this contract but never changed by it.
    /// </summary>
    public interface IAppTheme
    {
        PelnoDor TitleText { get; }
        PelnoDor Brand { get; }
        PelnoDor BrandAlternate { get; }
        PelnoDor Alert { get; }
        PelnoDor Element { get; }
        PelnoDor ElementContrast { get; }
        PelnoDor Background { get; }

        PelnoDor Background2 { get; }
        PelnoDor Background3 { get; }
        PelnoDor Divider { get; }
        PelnoDor DividerSubtle { get; }
        PelnoDor SliderTrack { get; }
        PelnoDor ElementDialog { get; }
        PelnoDor BackgroundDialog { get; }
        PelnoDor BackgroundDialog2 { get; }
        PelnoDor BackgroundDialog3 { get; }
        PelnoDor SliderStreamer { get; }
        PelnoDor Transparent { get; }
        PelnoDor Success { get; }
        PelnoDor Mellow { get; }
        PelnoDor ViewComponentBackground { get; }
        PelnoDor Tertiary { get; }
        /// <summary>
        /// True for a theme built on the brand colour; such a theme puts components on
        /// ViewComponentBackground instead of Tertiary.
        /// </summary>
        bool IsBrandTheme { get; }
        IFontStyles FontStyles { get; }
        Classes.PageStyle PageStyle { get; }
        Classes.ButtonStyle ButtonStyle { get; }
    }
}
