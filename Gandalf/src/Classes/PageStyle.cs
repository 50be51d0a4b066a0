/*
 * Takes a page's background, fill and border colours from the theme's Background, Background2 and
 * Divider. Both arguments are checked, and the name must not be blank, but it is not stored.
 */
using System;

namespace Gandalf.Classes
{
    public class PageStyle
    {
        public PelnoDor BorderColor { get; set; }
        public PelnoDor FillColor { get; set; }
        public PelnoDor PageBackgroundColor { get; set; }

        /// <summary>
        /// Page Style Constructor
        /// </summary>
        public PageStyle(string name, IAppTheme theme)
        {

            if (theme == null) throw new ArgumentNullException("theme");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException("name");

            PageBackgroundColor = theme.Background;
            FillColor = theme.Background2;
            BorderColor = theme.Divider;
        }
    }
}
