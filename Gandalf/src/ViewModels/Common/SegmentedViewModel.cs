/*
 * Models a segmented control: a collection of SegmentViewModel items, one selected item, and
 * colours, font and display flags. SelectedItem holds the selection, and SelectedIndex is derived
 * from it by position. When the selection really changes, SelectedItem and SelectedIndex are
 * raised, then the SelectedIndexChanged event, then the SelectionChanged command if it can run.
 * Appearance comes from the dark theme when the control is built. CreateActiveClosed builds a
 * two-segment Active/Closed control on the light theme's background.
 */
using MvvmCross.Core.ViewModels;
using System;
using System.Collections.ObjectModel;
using Common;

namespace Gandalf.ViewModels.Common
{
    public class SegmentedViewModel : MvxViewModel
    {
        private SegmentViewModel selected;
        private IMvxCommand selectionChanged;
        public event EventHandler SelectedIndexChanged;
        private PelnoDor tintColor;
        private PelnoDor backColor;
        private FontStyle fontStyle;
        private bool visible;

        private ObservableCollection<SegmentViewModel> segments = new ObservableCollection<SegmentViewModel>();

        private bool useArrow;

        public IMvxCommand SelectionChanged
        {
            get
            {
                return selectionChanged;
            }

            set
            {
                SetProperty(ref selectionChanged, value);
            }
        }

        public SegmentViewModel SelectedItem
        {
            get
            {
                return selected;
            }
            set
            {
                // SetProperty returns false when the same item is assigned again, so re-selecting
                // the current segment raises nothing and does not run the command.
                if (SetProperty(ref selected, value))
                {
                    //Update Index
                    RaisePropertyChanged(() => SelectedIndex);
                    //Notify Listeners
                    SelectedIndexChanged.Raise(this, EventArgs.Empty);
                    // The command runs with no parameter and only if one is set and CanExecute
                    // allows it; listeners read the new choice from SelectedItem or SelectedIndex.
                    if (selectionChanged != null && selectionChanged.CanExecute())
                        selectionChanged.Execute();
                }
            }
        }

        public int SelectedIndex
        {
            get
            {
                // Returns -1 when nothing is selected. IndexOf also gives -1 if the selected item
                // has since been removed from Items.
                return selected != null ? Items.IndexOf(selected) : -1;
            }
            set
            {
                // Out-of-range values clear the selection instead of throwing. With two items,
                // SelectedIndex = 5 or -1 sets SelectedItem to null and SelectedIndex then reads
                // -1.
                if (value < Items.Count && value >= 0)
                {
                    SelectedItem = Items[value];
                }
                else
                {
                    SelectedItem = null;
                }

            }
        }

        /// <summary>
        /// Only the reference is read-only; callers add and remove segments on the returned
        /// collection itself.
        /// </summary>
        public ObservableCollection<SegmentViewModel> Items
        {
            get
            {
                return segments;
            }
        }

        public PelnoDor TintColor
        {
            get { return tintColor; }
            set { SetProperty(ref tintColor, value); }
        }

        public PelnoDor BackColor
        {
            get { return backColor; }
            set { SetProperty(ref backColor, value); }
        }

        public FontStyle FontStyle
        {
            get
            {
                return fontStyle;
            }

            set
            {
                SetProperty(ref fontStyle, value);
            }
        }
        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                SetProperty(ref this.visible, value);
            }
        }

        public bool UseArrow
        {
            get
            {
                return this.useArrow;
            }
            set
            {
                SetProperty(ref useArrow, value);
            }
        }

        /// <summary>
        /// With a non-empty array the first segment is selected. This happens before any
        /// SelectionChanged command could be set, so only notifications and the event fire.
        /// </summary>
        public SegmentedViewModel(SegmentViewModel[] items = null)
        {
            if (items != null)
            {
                foreach (var item in items)
                    Items.Add(item);
                if (Items.Count > 0)
                    SelectedItem = Items[0];
            }
            // Runs after the selection, and writes the fields directly, so the theme defaults
            // raise no property notifications.
            InitializeProperties();
        }

        void InitializeProperties()
        {
            // The dark theme supplies every default here, including the brand tint and the
            // background.
            var theme = Gandalf.SharedThemeManager.DarkTheme;
            this.useArrow = true;
            this.visible = true;
            this.fontStyle = theme.FontStyles.TabActive;
            this.tintColor = theme.Brand;
            this.backColor = theme.Background;
        }

        public static SegmentedViewModel CreateActiveClosed(int selectedIndex = 0)
        {
            var segmented = new SegmentedViewModel(new SegmentViewModel[] {
                new SegmentViewModel(Resources.Strings.RemoteOptimizationRFXButtonActive,""),
                new SegmentViewModel(Resources.Strings.RemoteOptimizationRFXButtonClosed,""),
            });

            // The dark background from InitializeProperties is replaced with the light theme's.
            segmented.BackColor = Gandalf.SharedThemeManager.LightTheme.Background;
            // The constructor has already selected index 0, so the default argument causes no
            // change events; passing 1 switches to the Closed segment and fires them.
            segmented.SelectedIndex = selectedIndex;

            return segmented;
        }
    }

    /// <summary>
    /// One segment of a SegmentedViewModel, with a title and a badge string; BadgeChanged lets the
    /// owner react to badge updates.
    /// </summary>
    public class SegmentViewModel : MvxViewModel
    {
        private string title;
        private string badge;
        public event EventHandler BadgeChanged;

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public string Badge
        {
            get
            {
                return badge;
            }
            set
            {
                // The result of SetProperty is ignored, so BadgeChanged is raised on every
                // assignment, even when the badge text is unchanged.
                SetProperty(ref badge, value);
                BadgeChanged.Raise(this);
            }
        }

        public SegmentViewModel(string title = "", string badge = "")
        {
            // The fields are written directly, so building a segment raises neither property
            // notifications nor BadgeChanged.
            this.title = title;
            this.badge = badge;
        }
    }
}
