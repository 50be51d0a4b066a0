/*
 * Fluent helpers that each change one part of a label's font style (alignment, weight or line
 * spacing) and return the same label, so calls can be chained, e.g. lbl.CenterAligned().Bolded().
 */
using Gandalf.ViewModels.Common;

namespace Gandalf
{
    public static class LabelViewModelExtensions
    {
        public static LabelViewModel CenterAligned(this LabelViewModel lbl)
        {
            // The style is read into a local, changed, then assigned back; if FontStyle is a
            // struct, editing the local alone would never reach the label, so the write-back must
            // stay.
            var font = lbl.FontStyle;
            font.HorizontalAlignment = Alignment.Center;
            lbl.FontStyle = font;
            return lbl;
        }

        public static LabelViewModel LeftAligned(this LabelViewModel lbl)
        {
            var font = lbl.FontStyle;
            font.HorizontalAlignment = Alignment.Left;
            lbl.FontStyle = font;
            return lbl;
        }

        public static LabelViewModel RightAligned(this LabelViewModel lbl)
        {
            var font = lbl.FontStyle;
            font.HorizontalAlignment = Alignment.Right;
            lbl.FontStyle = font;
            return lbl;  
        }

        public static LabelViewModel Bolded(this LabelViewModel lbl)
        {
            var font = lbl.FontStyle;
            // Uses the shared bold constant; Weighted below takes any weight string instead.
            font.Weight = FontStyle.FontWeightBold;
            lbl.FontStyle = font;
            return lbl;
        }

        public static LabelViewModel Weighted(this LabelViewModel lbl, string weight)
        {
            var font = lbl.FontStyle;
            font.Weight = weight;
            lbl.FontStyle = font;
            return lbl;
        }

        /// <summary>
        /// Value and unit are set together, so Spaced(1.5f, unit) means 1.5 in that unit rather
        /// than in whatever unit was there before.
        /// </summary>
        public static LabelViewModel Spaced(this LabelViewModel lbl, float space, LineSpaceUnit unit)
        {
            var font = lbl.FontStyle;
            font.LineSpace = space;
            font.LineSpaceUnit = unit;
            lbl.FontStyle = font;
            return lbl;
        }
    }
}
