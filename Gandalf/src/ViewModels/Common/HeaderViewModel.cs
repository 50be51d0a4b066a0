/*
 * Builds a top toolbar from a title label, a list of buttons and a demo-mode model. Fluent Add
 * methods append a text button, a close button or a back button. Each button is built by
 * ButtonViewModelFactory with the header's ColorStyle, and each method returns the header for
 * chaining. The close button is typed Cancel so that CancelButton and FindHeaderCloseButton can
 * find it later. SetupColors first takes the bar colours from the theme, then pushes the header's
 * ColorStyle to every button and to the title.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.Common
{
    public class HeaderViewModel : BaseBarViewModel
    {
        private ObservableCollection<ToolbarButtonViewModel> _buttonList;

        public ObservableCollection<ToolbarButtonViewModel> ButtonList
        {
            get { return _buttonList; }
            set
            {
                _buttonList = value;
                RaisePropertyChanged(() => ButtonList);
            }
        }

        /// <summary>
        /// The setter ignores its value; the property always reflects the first Cancel button in
        /// the current list, or null if there is none.
        /// </summary>
        public ToolbarButtonViewModel CancelButton
        {
            get { return FindHeaderCloseButton(); }
            set { }
        }

        public LabelViewModel Title { get; set; }
        public DemoModeViewModel DemoModeViewModel { get; set; }

        /// <summary>
        /// The title, button list and demo-mode model are all created here, so the Add methods and
        /// SetupColors find them in place.
        /// </summary>
        public HeaderViewModel()
            : base()
        {
            Title = new HeaderLabelViewModel();
            ButtonList = new ObservableCollection<ToolbarButtonViewModel>();
            DemoModeViewModel = new DemoModeViewModel();
        }

        public HeaderViewModel AddButton(String title, IMvxCommand clickCommand, Alignment alignment)
        {
            // Each Add method recreates the list if a caller assigned null to ButtonList, so
            // adding after such a reset still works.
            if (ButtonList == null)
            {
                ButtonList = new ObservableCollection<ToolbarButtonViewModel>();
            }
            // Text buttons get an empty icon name and the alignment the caller chooses.
            this.ButtonList.Add(ButtonViewModelFactory.CreateToolbarButton(String.Empty, title, clickCommand, this.ColorStyle, alignment));
            return this;
        }

        public HeaderViewModel AddCloseButton(IMvxViewModel viewModelToClose)
        {
            // Wraps the close in an action, so the given view model is closed when the button is
            // tapped rather than now.
            AddCloseButton(() => Close(viewModelToClose));
            return this;
        }

        public HeaderViewModel AddCloseButton(Action closeAction)
        {
            if (ButtonList == null)
            {
                ButtonList = new ObservableCollection<ToolbarButtonViewModel>();
            }
            MvxCommand closeCommand = new MvxCommand(closeAction);
            // Close buttons always sit on the right with the "icon_close_m" icon and no title.
            ToolbarButtonViewModel closeToolBarBtnVM = ButtonViewModelFactory.CreateToolbarButton("icon_close_m", String.Empty, closeCommand, this.ColorStyle, Alignment.Right);
            // The Cancel type is what CancelButton and FindHeaderCloseButton match on; a second
            // close button is ignored by them because they return the first match.
            closeToolBarBtnVM.ButtonType = ToolbarButtonType.Cancel;

            //Set color for icon
            closeToolBarBtnVM.Icon.NormalColor = closeToolBarBtnVM.Icon.NormalColor;
            ButtonList.Add(closeToolBarBtnVM);
            return this;
        }

        public HeaderViewModel AddBackButton(IMvxViewModel viewModelToClose)
        {
            if (ButtonList == null)
            {
                ButtonList = new ObservableCollection<ToolbarButtonViewModel>();
            }
            MvxCommand closeCommand = new MvxCommand(() => Close(viewModelToClose));
            // Back buttons sit on the left with an arrow icon and, like close buttons, close the
            // given view model when tapped.
            ToolbarButtonViewModel closeToolBarBtnVM = ButtonViewModelFactory.CreateToolbarButton("icon_arrow_back_m", String.Empty, closeCommand, this.ColorStyle, Alignment.Left);
            // Typed Navigation, not Cancel, so CancelButton does not return a back button.
            closeToolBarBtnVM.ButtonType = ToolbarButtonType.Navigation;

            //Set color for icon
            closeToolBarBtnVM.Icon.NormalColor = closeToolBarBtnVM.Icon.NormalColor;
            this.ButtonList.Add(closeToolBarBtnVM);
            return this;
        }

        internal override void SetupColors()
        {
            // The bar fill and border are set first, then the children are restyled with the
            // header's ColorStyle.
            base.SetupColors();           
            foreach (var item in ButtonList)
            {
                // sets the color on the buttons
                item.ColorStyle = this.ColorStyle;
            }
            Title.ColorStyle = this.ColorStyle;
        }

        public ToolbarButtonViewModel FindHeaderCloseButton()
        {
            // Returns null when the header has no Cancel button.
            return ButtonList.FirstOrDefault(x => x.ButtonType == ToolbarButtonType.Cancel);
        }
    }
}
