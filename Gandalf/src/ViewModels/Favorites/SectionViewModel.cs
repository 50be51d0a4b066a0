/*
 * Pairs a section header with its content and keeps their expanded state in step. Setting IsExpand
 * passes the value to whichever of the two is present and then notifies bindings.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Favorites
{
    public class SectionViewModel : MvxViewModel
    {
        private bool _isExpand;

        public SectionHeaderViewModel SectionHeaderViewModel { get; set; }
        public SectionContentViewModel SectionContentViewModel { get; set; }

        public bool IsExpand
        {
            get { return _isExpand; }
            set
            {
                // The field is updated before the children, so a child reacting to the change
                // already sees the new value.
                _isExpand = value;
                if (SectionHeaderViewModel != null)
                {
                    SectionHeaderViewModel.IsExpand = _isExpand;
                }

                if (SectionContentViewModel != null)
                    SectionContentViewModel.IsExpand = _isExpand;

                // Notifies on every set, even when the value is unchanged.
                RaisePropertyChanged(() => IsExpand);
            }
        }
    }

    /// <summary>
    /// Common base type for section contents, so SectionViewModel can hold any of them.
    /// </summary>
    public class SectionContentViewModel : SectionElementViewModel
    {
        public SectionContentViewModel()
        { }
    }
}
