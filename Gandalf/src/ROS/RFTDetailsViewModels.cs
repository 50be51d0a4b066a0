/*
 * Plain display models for a detail page. ROSDetailsApplyViewModel carries the texts, icon,
 * received date and apply command for one apply entry, plus a reference to its parent model.
 * ROSDetailsFooterViewModel carries a disclaimer text. Styles and colors default to the light
 * theme and can be replaced by whoever builds the models; no property raises change notifications.
 */
using MvvmCross.Core.ViewModels;
using System;

namespace Gandalf.ROS
{
    public class ROSDetailsApplyViewModel
    {
        /// <summary>
        /// The parent is only stored here; nothing in this class calls it.
        /// </summary>
        public ROSDetailsApplyViewModel(RFTDetailsViewModel parentModel)
        {
            ParentModel = parentModel;
        }

        public RFTDetailsViewModel ParentModel
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null until the creator assigns a command.
        /// </summary>
        public IMvxCommand ApplyCommand
        {
            get;
            set;
        }
        public string ApplyTitle
        {
            get;
            set;
        }
        public System.DateTimeOffset ReceivedDate
        {
            get;
            set;
        }
        public string Title
        {
            get;
            set;
        }
        public PelnoDor IconColor
        {
            get;
            set;
        }
        public string IconName
        {
            get;
            set;
        }
        public FontStyle TitleStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveLeft;

        public FontStyle SubTitleStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.BodyLeft;

        public PelnoDor ButtonBackgroundColor
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.Background3;

        public FontStyle ButtonTitleStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.Button1;

        public PelnoDor SeparatorLineColor
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.Background3;
    }

    /// <summary>
    /// Holds the footer disclaimer, styled by default with the light theme's body font.
    /// </summary>
    public class ROSDetailsFooterViewModel
    {
        public string DisclaimerMessage
        {
            get;
            set;
        }

        public FontStyle DisclaimerMessageStyle
        {
            get;
            set;
        } = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
    }
}
