/*
 * Holds the bindable state of one selectable answer: an icon, a label, a click command and a
 * selection flag, tagged with a value of type T so the owner can tell which answer was picked.
 * Changing IsSelected swaps the icon between the two names given to the constructor.
 */
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.FittingRating
{
    public class ChoiceViewModel<T> : MvxViewModel
    {
        private IconViewModel _icon;
        private LabelViewModel _label;
        private MvxCommand _clickCommand;
        private bool _isSelected;

        public ChoiceViewModel(string defaultIcon, string selectedIcon)
        {
            DefaultIcon = defaultIcon;
            SelectedIcon = selectedIcon;
        }

        public IconViewModel Icon
        {
            get
            {
                return _icon;
            }
            set
            {
                SetProperty(ref _icon, value);
            }
        }
        public LabelViewModel Label
        {
            get
            {
                return _label;
            }
            set
            {
                SetProperty(ref _label, value);
            }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // SetProperty returns true only when the value actually changed, so the icon is
                // updated only on a real change and only once an Icon has been assigned; setting
                // IsSelected before Icon leaves the icon name untouched.
                if(SetProperty(ref _isSelected, value) && Icon != null)
                {
                    Icon.IconName = _isSelected ? SelectedIcon : DefaultIcon;
                    Icon.Selected = true;
                }
            }
        }
        public MvxCommand ClickCommand
        {
            get
            {
                return _clickCommand;
            }
            set
            {
                SetProperty(ref _clickCommand, value);
            }
        }
        public string DefaultIcon { get; }
        public string SelectedIcon { get; }
        public T CategoryEnum { get; set; }
    }
}
