/*
 * Carries every setting a DialogViewModel needs across navigation, held in the state manager under
 * Id until Init removes it. A fresh instance gets an empty button list, the light theme's dialog
 * background and a corner radius of 3 from its property initializers. FillDefaultArguments
 * replaces the buttons, title, message and styling with defaults. The static factories build
 * buttons and labels with the light theme's font styles, both for use here and for ShowDialog
 * callers.
 */
using System.Collections.Generic;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using System;
using Gandalf.Classes;

namespace Gandalf.ViewModels
{
    public class DialogViewModelInitArguments : INavigationStateManagerItem<Guid>
    {
        /// <summary>
        /// This is the radius for the dialog's own corners, not DialogButtonViewModel's default of
        /// 4.
        /// </summary>
        const float DefaultCornerRadius = 3;

        public Guid Id { get; set; }
        /// <summary>
        /// Starts as an empty list so callers can AddRange without a null check.
        /// </summary>
        public List<DialogButtonViewModel> Buttons { get; set; } = new List<DialogButtonViewModel>();
        public float? YOffset { get; set; }
        public DialogPlacement? DialogPlacementValue { set; get; }
        public bool DisplayCloseIcon { get; set; }
        public LabelViewModel TitleViewModel { get; set; }
        public LabelViewModel MessageViewModel { get; set; }

        public PelnoDor BackgroundColor { get; set; } = CreateDefaultBackgroundColor();
        public float CornerRadius { get; set; } = DefaultCornerRadius;

        public bool ShowCheckbox { get; set; }
        public LabelViewModel CheckboxLabel { get; set; }
        public bool IsChecked { get; set; } = false;


        public Action<DialogViewModel> CompletionHandler { get; set; }

        /// <summary>
        /// Has no initializer, so it is false unless set, unlike DialogViewModel's own default of
        /// true.
        /// </summary>
        public bool AndroidDismiss { get; set; }

        public GNOrientation Orientation { get; set; }

        /// <summary>
        /// Replaces Buttons outright, so any buttons added earlier are discarded. The checkbox,
        /// handler, offset, placement, orientation and AndroidDismiss are left as they are.
        /// </summary>
        public void FillDefaultArguments(string title, string message, bool displayCloseIcon = false)
        {
            Buttons             = CreateDefaultButtons();
            TitleViewModel      = CreateDefaultTitleViewModel(title);
            MessageViewModel    = CreateDefaultMessageViewModel(message);
            DisplayCloseIcon    = displayCloseIcon;
            BackgroundColor     = CreateDefaultBackgroundColor();
            CornerRadius        = DefaultCornerRadius;
        }


        /// <summary>
        /// isCloseButton defaults to true, so a button made here dismisses the dialog unless the
        /// caller passes false. With a null cmd it still closes, because the wrapper in Init skips
        /// a null command.
        /// </summary>
        public static DialogButtonViewModel CreateDefaultButton(string text, MvxCommand cmd = null, bool isCloseButton = true)
        {
            return new DialogButtonViewModel () 
            { 
                Label = new LabelViewModel() { Text = text, FontStyle = SharedThemeManager.LightTheme.FontStyles.Button2 },
                Click = cmd,
                IsCloseButton = isCloseButton
            };
        }

        public static DialogButtonViewModel CreateBoldButton(string text, MvxCommand cmd, bool isCloseButton = true)
        {
            var result = CreateDefaultButton(text, cmd, isCloseButton);
            var font = SharedThemeManager.LightTheme.FontStyles.Button2;
            font.Weight = "Bold";
            result.Label.FontStyle = font;
            return result;
        }

        public static LabelViewModel CreateDefaultTitleViewModel(string title)
        {
            return new LabelViewModel() 
            { 
                Text = title, 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter 
            };
        }

        public static LabelViewModel CreateDefaultMessageViewModel(string message)
        {
            return new LabelViewModel() 
            { 
                Text = message, 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered 
            };
        }

        public static LabelViewModel CreateDefaultCheckboxLabel(string text)
        {
            return new LabelViewModel() 
            { 
                Text = text, 
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft 
            };
        }

        /// <summary>
        /// Builds one OK button with an empty command. Since it is a close button, pressing it only
        /// closes the dialog and runs the finished handler.
        /// </summary>
        static List<DialogButtonViewModel> CreateDefaultButtons()
        {
            var result = new List<DialogButtonViewModel>();

            result.Add(CreateDefaultButton("OK", new MvxCommand(() => {})));

            return result;
        }

        static PelnoDor CreateDefaultBackgroundColor()
        {
            return SharedThemeManager.LightTheme.BackgroundDialog;
        }
    }
}
