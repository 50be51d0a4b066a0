/*
 * Builds a bottom toolbar. Fluent Add methods append toolbar buttons to ButtonList or attach a
 * paginator, and each returns the footer so calls can be chained. The CollectionChanged handler
 * wired in the constructor gives each single button added to the list the footer's ColorStyle.
 * That covers buttons added through AddButton, AddButtonNoColorStyle and AddBoldButton. Bar
 * colours and visibility come from BaseBarViewModel.
 */
using Gandalf.ViewModels.Common.Factories;
using MvvmCross.Core.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
namespace Gandalf.ViewModels.Common
{
    public class FooterViewModel : BaseBarViewModel
    {
        private PaginatorViewModel paginatorViewModel;
        /// <summary>
        /// The list is created with the footer, so ButtonList is never null unless a caller assigns
        /// null.
        /// </summary>
        private ObservableCollection<ToolbarButtonViewModel> _buttonList = new ObservableCollection<ToolbarButtonViewModel>();
        public ObservableCollection<ToolbarButtonViewModel> ButtonList
        {
            get { return _buttonList; }
            set { SetProperty(ref _buttonList, value); }
        }

        public PaginatorViewModel PaginatorViewModel
        {
            get { return paginatorViewModel; }
            set { SetProperty(ref paginatorViewModel, value); }
        }

        public FooterViewModel()
        {
            // The handler is attached only to the collection created here; a collection later
            // assigned through the ButtonList setter does not get it.
            ButtonList.CollectionChanged += UpdateToolBarButtons;
        }

        /// <summary>
        /// The first call creates a dark-style paginator. Later calls reuse it and only update its
        /// page values. For example, AddPaginator(5, 2) followed by AddPaginator(8, 0) leaves one
        /// paginator with 8 pages and current page 0.
        /// </summary>
        public FooterViewModel AddPaginator(int totalPages = 0, int currentPage = 0, int placement = 1)
        {
            if (this.PaginatorViewModel == null)
            {
                this.PaginatorViewModel = new PaginatorViewModel(totalPages, currentPage, ColorStyles.Dark);
            }else
            {
                this.PaginatorViewModel.SetTotalPages(totalPages);
                this.PaginatorViewModel.CurrentPage = currentPage;
            }

            return this;
        }

        public FooterViewModel AddButton(string iconName, string title, IMvxCommand clickCommand, Alignment alignemnt = Alignment.Default)
        {
            // The factory receives the footer's ColorStyle directly, and the collection handler
            // then assigns the same style again.
            this.ButtonList.Add(ButtonViewModelFactory.CreateToolbarButton(iconName, title, clickCommand, this.ColorStyle, alignemnt));

            return this;
        }

        public FooterViewModel AddButton(ToolbarButtonViewModel toolbarButton)
        {
            // The style is set before the Add so the button already carries it when the collection
            // notifies observers.
            toolbarButton.ColorStyle = this.ColorStyle;
            ButtonList.Add(toolbarButton);

            return this;
        }

        public FooterViewModel AddButtonNoColorStyle(ToolbarButtonViewModel toolbarButton)
        {
            ButtonList.Add(toolbarButton);

            return this;
        }

        public FooterViewModel AddBoldButton(string iconName, string title, IMvxCommand clickCommand, Alignment horizontalAlignment = Alignment.Default, Alignment iconHorizontalAlignment = Alignment.Left)
        {
            // Bold buttons use the light theme's ToolbarItemActionActiveRight font no matter what
            // the footer's style is; only ColorStyle is later set by the collection handler.
            var boldButton = new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Standard,
                Click = clickCommand,
                HorizontalAlignment = horizontalAlignment,
                Label = new LabelViewModel
                {
                    FontStyle = Gandalf.SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveRight,
                    Text = title
                },
                Icon = new IconViewModel
                {
                    IconName = iconName,
                },
                IconHorizontalAlignment = iconHorizontalAlignment
            };

            this.ButtonList.Add(boldButton);

            return this;
        }

        /// <summary>
        /// Does nothing unless toReplace is in the list and toInsert is not, which keeps the same
        /// button from appearing twice. The swap keeps the position: replacing the second of three
        /// buttons leaves the new one second.
        /// </summary>
        public FooterViewModel ReplaceButton(ToolbarButtonViewModel toReplace, ToolbarButtonViewModel toInsert)
        {
            if (this.ButtonList.Contains(toReplace) && !this.ButtonList.Contains(toInsert))
            {
                int index = this.ButtonList.IndexOf(toReplace);
                // An indexer assignment reports a Replace action, not Add, so UpdateToolBarButtons
                // does not apply the footer's ColorStyle to toInsert; set it before calling if
                // needed.
                this.ButtonList[index] = toInsert;
            }

            return this;
        }

        private void UpdateToolBarButtons(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only single-item adds of toolbar buttons are handled; ObservableCollection.Add
            // reports one new item per call, while removals, replacements and resets are ignored.
            if (args.Action == NotifyCollectionChangedAction.Add && args.NewItems.Count == 1 && args.NewItems[0] is ToolbarButtonViewModel)
            {
                ToolbarButtonViewModel toolBarButtonVm = (ToolbarButtonViewModel)args.NewItems[0];
                toolBarButtonVm.ColorStyle = this.ColorStyle;
                if (!this._buttonList.Contains(toolBarButtonVm))
                    RaisePropertyChanged<ObservableCollection<ToolbarButtonViewModel>>(() => this.ButtonList);
            }
        }
    }
}
