/*
 * Fluent helpers that each assign fs to a local and set one property on it: weight "Bold", a
 * PelnoDor text color, upper-case forcing off, or a horizontal alignment. Each returns that local,
 * so calls chain, as in style.Bolded().NormalCased().
 */
using MvvmCross.Localization;

namespace Gandalf
{
    public static class FontStyleExtensions
    {
        public static FontStyle Bolded(this FontStyle fs)
        {
            FontStyle c = fs;
            c.Weight = "Bold";
            return c;
        }

        public static FontStyle Colored(this FontStyle fs, PelnoDor color)
        {
            FontStyle c = fs;
            c.TextColor = color;
            return c;
        }

        public static FontStyle NormalCased(this FontStyle fs)
        {
            FontStyle c = fs;
            c.ForceToUpperCase = false;
            return c;
        }

        public static FontStyle Aligned(this FontStyle fs, Alignment horizontalAligment)
        {
            FontStyle c = fs;
            c.HorizontalAlignment = horizontalAligment;
            return c;
        }
    }
}
