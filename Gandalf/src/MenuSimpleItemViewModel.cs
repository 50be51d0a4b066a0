/*
 * Menu item view models that hold a destination view model type plus navigation parameters, and
 * expose bindable display state. Setting Text, ImageSource or ImageSourceRight builds a
 * LabelViewModel or IconViewModel styled from SharedThemeManager.LightTheme, and setting null
 * clears it. Subclasses add a badge whose presence drives ShowBadge, a switch, a nudge icon that
 * follows the nudge's shown state, and an active flag. MenuViewModel reads
 * DestinationViewModelType, ParameterValues and UserDisabled to decide what a tap does.
 */
using System;
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;

namespace Gandalf
{

    public class MenuSimpleItemViewModel : MvxViewModel
    {
        private string text;
        private string imageSource;
        private string imageSourceRight;
        private string secondaryText;
        private LabelViewModel textModel;
        private IconViewModel icon;
        private IconViewModel iconRight;
        private PelnoDor backgroundColor;
        private PelnoDor dividerColor;
        private MenuItemAccessoryType accessoryType;
        private bool userDisabled;

        /// <summary>
        /// Background and divider colors are taken from the light theme at construction and can be
        /// replaced later through their setters.
        /// </summary>
        public MenuSimpleItemViewModel(Type destinationViewModelType, object parameterValues = null)
        {
            DestinationViewModelType = destinationViewModelType;
            ParameterValues = parameterValues;
            BackgroundColor = SharedThemeManager.LightTheme.Background;
            DividerColor = SharedThemeManager.LightTheme.Brand;
        }

        public Type DestinationViewModelType { get; set; }

        /// <summary>
        /// SetProperty from MvxViewModel stores the value and raises PropertyChanged for
        /// UserDisabled; MenuViewModel's CanClickItem reads it to block MenuItemClick.
        /// </summary>
        public bool UserDisabled
        {
            get { return userDisabled; }
            set { SetProperty(ref userDisabled, value); }
        }
        public object ParameterValues { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                if (value != text)
                {
                    text = value;
                    RaisePropertyChanged(() => Text);
                    // A new LabelViewModel is built on each change, so style edits made to the
                    // previous TextModel are lost. Assigning the same string again keeps the
                    // current model.
                    if (value == null)
                        TextModel = null;
                    else
                        TextModel = new LabelViewModel { Text = value, FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft };
                }
            }
        }

        /// <summary>
        /// Only the Text setter assigns this, which keeps TextModel in step with Text.
        /// </summary>
        public LabelViewModel TextModel
        {
            get { return textModel; }
            private set
            {
                textModel = value;
                RaisePropertyChanged(() => TextModel);
            }
        }

        public string SecondaryText
        {
            get { return secondaryText; }
            set
            {
                if (value != secondaryText)
                {
                    secondaryText = value;
                    RaisePropertyChanged(() => SecondaryText);
                }
            }
        }

        public string ImageSource
        {
            get { return imageSource; }
            set
            {
                if (value != imageSource)
                {
                    imageSource = value;
                    RaisePropertyChanged(() => ImageSource);
                    // Icon also has a public setter. An icon assigned directly is replaced the
                    // next time ImageSource changes, but it stays if ImageSource is set to its
                    // current value.
                    if (value == null)
                        Icon = null;
                    else
                        Icon = new IconViewModel { IconName = value, NormalColor = SharedThemeManager.LightTheme.Element };
                }
            }
        }

        public string ImageSourceRight
        {
            get { return imageSourceRight; }
            set
            {
                if (value != imageSourceRight)
                {
                    imageSourceRight = value;
                    RaisePropertyChanged(() => ImageSourceRight);
                    // Same rule as ImageSource, applied to IconRight.
                    if (value == null)
                        IconRight = null;
                    else
                        IconRight = new IconViewModel { IconName = value, NormalColor = SharedThemeManager.LightTheme.Element };
                }
            }
        }

        public IconViewModel Icon
        {
            get { return icon; }
            set
            {
                icon = value;
                RaisePropertyChanged(() => Icon);
            }
        }

        public IconViewModel IconRight
        {
            get { return iconRight; }
            set
            {
                iconRight = value;
                RaisePropertyChanged(() => IconRight);
            }
        }

        /// <summary>
        /// Unlike the string setters, the color setters notify on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public PelnoDor BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                backgroundColor = value;
                RaisePropertyChanged(() => BackgroundColor);
            }
        }

        public PelnoDor DividerColor
        {
            get { return dividerColor; }
            set
            {
                dividerColor = value;
                RaisePropertyChanged(() => DividerColor);
            }
        }

        public MenuItemAccessoryType AccessoryType
        {
            get { return accessoryType; }
            set { SetProperty(ref accessoryType, value); }
        }
    }

    /// <summary>
    /// A View Model that maps to something displayed on the menu bar. This is the default type of item the Gandalf app uses - note that there are other subtypes that can be used to display items with
    /// additional data or different appearances.
    /// </summary>
    public class MenuItemViewModel : MenuSimpleItemViewModel
    {
        private ViewModels.UpdatesAndRequests.BadgeViewModel badge;
        public MenuItemViewModel(Type destinationViewModelType, object parameterValues = null) : base(destinationViewModelType, parameterValues) { }

        /// <summary>
        /// ShowBadge has no backing field and is computed from badge, so its change notification
        /// must be raised here alongside Badge.
        /// </summary>
        public ViewModels.UpdatesAndRequests.BadgeViewModel Badge
        {
            get { return badge; }
            set
            {
                badge = value;
                RaisePropertyChanged(() => Badge);
                RaisePropertyChanged(() => ShowBadge);
            }
        }

        public bool ShowBadge
        {
            get { return badge != null; }
        }
    }

    public class MenuItemBadgeViewModel : MenuItemViewModel
    {
        public MenuItemBadgeViewModel(Type destinationViewModelType, object parameterValues = null) : base(destinationViewModelType, parameterValues) { }
    }

    public class MenuItemCheckboxViewModel : MenuItemViewModel
    {
        public MenuItemCheckboxViewModel(Type destinationViewModelType, object parameterValues = null) : base(destinationViewModelType, parameterValues) { }
    }


    public class MenuItemSwitchViewModel : MenuSimpleItemViewModel
    {
        private SwitchViewModel switchViewModel;
        public MenuItemSwitchViewModel(Type destinationViewModelType, object parameterValues = null) : base(destinationViewModelType, parameterValues) { }

        public SwitchViewModel SwitchViewModel
        {
            get { return switchViewModel; }
            set
            {
                switchViewModel = value;
                RaisePropertyChanged(() => SwitchViewModel);
            }
        }
    }

    public class MenuItemNudgeViewModel : MenuSimpleItemViewModel
    {
        private Gandalf.Nudging.NudgeInformation item;
        private IconViewModel selectedIcon;
        private IconViewModel deSelectedIcon;

        public MenuItemNudgeViewModel(Type destinationViewModelType, object parameterValues = null) : base(destinationViewModelType, parameterValues)
        {
            // The selected icon uses a fixed hex color parsed by PelnoDor.FromHex, while the
            // deselected icon follows the theme element color.
            SelectedIcon = new IconViewModel { IconName = "icon_dot_check_selected_s", NormalColor = PelnoDor.FromHex("16AC2C") };
            DeSelectedIcon = new IconViewModel { IconName = "icon_dot_nudge_default_s", NormalColor = SharedThemeManager.LightTheme.Element };
        }

        public Gandalf.Nudging.NudgeInformation NudingItem
        {
            get { return item; }
            // Each assignment subscribes to the new item's ShownComplete. When its shown state
            // completes, Icon is re-raised so bound views re-read the selected or deselected icon.
            set
            {
                item = value;
                item.ShownComplete += (sender, e) =>
                {
                    RaisePropertyChanged(() => Icon);
                };
            }
        }

        /// <summary>
        /// Hides the base Icon rather than overriding it, so code holding this item as a
        /// MenuSimpleItemViewModel reads the base field. This getter derives the icon from
        /// NudingItem.Shown and needs NudingItem to be set first.
        /// </summary>
        public new IconViewModel Icon
        {
            get { return NudingItem.Shown ? SelectedIcon : DeSelectedIcon; }
        }

        public IconViewModel SelectedIcon
        {
            get { return selectedIcon; }
            set
            {
                selectedIcon = value;
                RaisePropertyChanged(() => SelectedIcon);
            }
        }

        public IconViewModel DeSelectedIcon
        {
            get { return deSelectedIcon; }
            set
            {
                deSelectedIcon = value;
                RaisePropertyChanged(() => DeSelectedIcon);
            }
        }
    }

    public class ActivityMenuItemViewModel : MenuItemViewModel
    {
        private bool isActive;

        /// <summary>
        /// Passes null for both destination type and parameters. As a result, MenuViewModel's
        /// OnMenuItemClick returns without acting, and HandleTap stops at its null destination
        /// check.
        /// </summary>
        public ActivityMenuItemViewModel() : base(null) { }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                RaisePropertyChanged(() => IsActive);
            }
        }
    }
}
