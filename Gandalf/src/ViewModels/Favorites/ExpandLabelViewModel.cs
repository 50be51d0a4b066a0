/*
 * Keeps a label's font size in step with an expanded or shrunk state, holding one size for each
 * state. Each size setter pushes its value into the current FontStyle only while the matching
 * state is active. IsExpanded applies the size for the new state and assigns the style back to
 * FontStyle. The two colour properties are only stored here.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using Gandalf.Utils;

namespace Gandalf.ViewModels.Favorites
{
    public class ExpandLabelViewModel : LabelViewModel
    {
        private float _expandTextSize;
        private PelnoDor shrinkTextColor;
        private PelnoDor expandTextColor;
       

        private float _shrinkTextSize;
        private bool _isExpanded;


        public float ExpandTextSize
        {
            get { return _expandTextSize; }
            set
            {
                _expandTextSize = value;
                // A new expanded size takes effect at once only while expanded; otherwise
                // IsExpanded applies it on the next switch to expanded.
                if (_isExpanded)
                {
                    var fontStyleble = FontStyle;
                    fontStyleble.Size = _expandTextSize;
                }
            }
        }

        public PelnoDor ShrinkTextColor
        {
            get { return shrinkTextColor; }
            set { shrinkTextColor = value; }
        }

        public PelnoDor ExpandTextColor
        {
            get { return expandTextColor; }
            set { expandTextColor = value; }
        }

        public float ShrinkTextSize
        {
            get { return _shrinkTextSize; }
            set
            {
                _shrinkTextSize = value;
                // Mirror of ExpandTextSize: the shrunk size is applied immediately only while the
                // label is not expanded.
                if (!_isExpanded)
                {
                    var fontStyleble = FontStyle;
                    fontStyleble.Size = _shrinkTextSize;
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Returns early when the state is unchanged, so setting the same value again does
                // not reassign FontStyle.
                if (_isExpanded == value) return;
                _isExpanded = value;
                var fontStyle = FontStyle;
                if (_isExpanded)
                {
                    fontStyle.Size = ExpandTextSize;
                }
                else
                {
                    fontStyle.Size = ShrinkTextSize;
                }
                // Assigning the edited style back to FontStyle makes the size change go through
                // the base property setter, not just a local variable.
                FontStyle = fontStyle;
            } 
        }
    } 
}
