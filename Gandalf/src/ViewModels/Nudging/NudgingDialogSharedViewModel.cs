/*
 * Holds the data for a nudging dialog and the helpers that build it.
 * NudgingDialogViewModelInitArguments carries the dialog's buttons, labels, colors, image,
 * direction and highlight rectangles. It is keyed by a Guid so the dialog can fetch it from
 * NudgingDialogViewModelStateManager after navigation. Static helpers build dark-theme labels and
 * buttons, and FillDefaultArguments resets an instance to a single OK button with a title and a
 * message. NudgingDialogButtonViewModel adds corner radius, insets and a close-button flag to a
 * plain button, and raises change notification on every set.
 */
using System;
using System.Collections.Generic;
using Common;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Gandalf.Classes;
using Gandalf.Nudging;
using Gandalf.ROS;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Resources;
using Common.Tracking;

namespace Gandalf.ViewModels.Nudging
{
    public class NudgingDialogViewModelInitArguments : INavigationStateManagerItem<Guid>
    {
        public Guid Id { get; set; }

        public List<NudgingDialogButtonViewModel> Buttons { get; set; } = new List<NudgingDialogButtonViewModel>();

        /// <summary>
        /// Defaults are applied when the object is constructed and again by FillDefaultArguments,
        /// which uses the same helpers so both paths give the same colors.
        /// </summary>
        public PelnoDor BackgroundColor { get; set; } = CreateDefaultBackgroundColor();

        public PelnoDor ButtonBackgroundColor { get; set; } = CreateDefaultButtonBackgroundColor();

        public PelnoDor ImageTintColor { get; set; } = SharedThemeManager.DarkTheme.Background3;

        /// <summary>
        /// Shared by the property initializer and FillDefaultArguments so that a reset restores the
        /// same radius.
        /// </summary>
        private const float DefaultCornerRadius = 4.0f;

        public float CornerRadius { get; set; } = DefaultCornerRadius;

        public bool DisplayCloseIcon { get; set; }

        public LabelViewModel TitleViewModel { get; set; }

        public NudgeDirection NudgeDirection { get; set; }

        public LabelViewModel MessageViewModel { get; set; }

        public TipType NudgingMessageType { get; set; }

        public NudgeRectangle[] NudgeRectangles { get; set; }

        public string NudgingImage { get; set; }

        /// <summary>
        /// Replaces the buttons, labels, image, close-icon flag, colors and radius with their
        /// defaults. ImageTintColor, NudgeDirection, NudgingMessageType and NudgeRectangles keep
        /// their current values. With the optional arguments left out, the image is null and the
        /// close icon is hidden.
        /// </summary>
        public void FillDefaultArguments(string title, string message, string image = null, bool displayCloseIcon = false)
        {
            Buttons = CreateDefaultButtons();
            TitleViewModel = CreateDefaultTitleViewModel(title);
            MessageViewModel = CreateDefaultMessageViewModel(message);
            NudgingImage = image;
            DisplayCloseIcon = displayCloseIcon;
            BackgroundColor = CreateDefaultBackgroundColor();
            ButtonBackgroundColor = CreateDefaultButtonBackgroundColor();
            CornerRadius = DefaultCornerRadius;
        }

        /// <summary>
        /// Create default button
        /// </summary>
        /// <returns>The button view model</returns>
        public static NudgingDialogButtonViewModel CreateDefaultButton(string text, MvxCommand cmd, bool isCloseButton = true, bool Bold = false)
        {
            // Starts from the theme's centered smart-button style, sets the contrast text color,
            // and sets bold weight only when Bold is true.
            FontStyle style = SharedThemeManager.DarkTheme.FontStyles.SmartButtonActiveCenter;
            style.TextColor = SharedThemeManager.DarkTheme.ElementContrast;
            if(Bold) style.Weight = "Bold";

            // isCloseButton defaults to true, so any button built without that argument is flagged
            // as a close button.
            NudgingDialogButtonViewModel button = new NudgingDialogButtonViewModel
            {                
                Label = new LabelViewModel { Text = text, FontStyle = style },
                Click = cmd,
                IsCloseButton = isCloseButton
            };

            return button;
        }

        /// <summary>
        /// Create default header
        /// </summary>
        /// <returns>The label view model</returns>
        public static LabelViewModel CreateDefaultTitleViewModel(string title)
        {

            // The title uses the centered header style in the contrast color and is always bold.
            FontStyle titleStyle = SharedThemeManager.DarkTheme.FontStyles.HeaderCenter;
            titleStyle.TextColor = SharedThemeManager.DarkTheme.ElementContrast;
            titleStyle.Weight = "Bold";
            LabelViewModel titleLabel = new LabelViewModel { Text = title, FontStyle = titleStyle };

            return titleLabel;
        }

        /// <summary>
        /// Create default message
        /// </summary>
        /// <returns>The label view model</returns>
        public static LabelViewModel CreateDefaultMessageViewModel(string message)
        {
            // Uses the same header style as the title but keeps the style's own weight, so the
            // message is not forced to bold.
            FontStyle messsageStyle = SharedThemeManager.DarkTheme.FontStyles.HeaderCenter;
            messsageStyle.TextColor = SharedThemeManager.DarkTheme.ElementContrast;

            LabelViewModel labelViewModel = new LabelViewModel { Text = message, FontStyle = messsageStyle };

            return labelViewModel;
        }

        private static List<NudgingDialogButtonViewModel> CreateDefaultButtons()
        {

            List<NudgingDialogButtonViewModel> buttons = new List<NudgingDialogButtonViewModel>();

            // The command has an empty body, so the single OK button has no action of its own
            // beyond being flagged as a close button.
            MvxCommand cmd = new MvxCommand(() =>
            {
            });

            buttons.Add(CreateDefaultButton("OK", cmd));

            return buttons;
        }

        private static PelnoDor CreateDefaultBackgroundColor()
        {
            return SharedThemeManager.DarkTheme.BackgroundDialog2;
        }

        private static PelnoDor CreateDefaultButtonBackgroundColor()
        {
            return SharedThemeManager.DarkTheme.BackgroundDialog3;
        }
    }

    /// <summary>
    /// Nudging dialog state manager. Used to transfer data between screens when
    /// navigating forwards and backwards
    /// </summary>
    public class NudgingDialogViewModelStateManager : NavigationStateManager<Guid, NudgingDialogViewModelInitArguments>
    {
    }

    /// <summary>
    /// Used to represent buttons inside a nudging dialog.
    /// </summary>
    public class NudgingDialogButtonViewModel : ButtonViewModel
    {
        /// <summary>
        /// Defaults are a corner radius of 4, insets of 5 top and bottom and 30 left and right, and
        /// a border in the dark theme's dialog element color.
        /// </summary>
        private bool isCloseButton;
        private float cornerRadius = 4.0f;
        private PelnoDor borderColor = SharedThemeManager.DarkTheme.ElementDialog;
        private float topInset = 5f;
        private float bottomInset = 5f;
        private float leftInset = 30f;
        private float rightInset = 30f;

        public NudgingDialogButtonViewModel() : 
            base()
        {
            // Normal and pressed colors both use the light theme background; the pressed color is
            // at half opacity.
            NormalColor = SharedThemeManager.LightTheme.Background;
            PressedColor = SharedThemeManager.LightTheme.Background.WithAlpha(0.5f);
        }

        /// <summary>
        /// This setter and the ones below raise change notification even when the new value equals
        /// the old one.
        /// </summary>
        public float CornerRadius
        {
            get { return this.cornerRadius; }
            set
            {
                cornerRadius = value;
                this.RaisePropertyChanged("CornerRadius");
            }
        }

        public float TopInset
        {
            get { return this.topInset; }
            set
            {
                this.topInset = value;
                this.RaisePropertyChanged("TopInset");
            }
        }

        public float BottomInset
        {
            get { return this.bottomInset; }
            set
            {
                this.bottomInset = value;
                this.RaisePropertyChanged("BottomInset");
            }
        }

        public float LeftInset
        {
            get { return this.leftInset; }
            set
            {
                this.leftInset = value;
                this.RaisePropertyChanged("LeftInset");
            }
        }

        public float RightInset
        {
            get { return this.rightInset; }
            set
            {
                this.rightInset = value;
                this.RaisePropertyChanged("RightInset");
            }
        }

        public bool IsCloseButton
        {
            get { return this.isCloseButton; }
            set
            {
                this.isCloseButton = value;
                this.RaisePropertyChanged("IsCloseButton");
            }
        }
    }
}
