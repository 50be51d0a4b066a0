/*
 * Holds the look of one dialog button on top of the base button model: corner radius, border color
 * and width, four text insets, and whether pressing it dismisses the dialog. Each setter stores
 * the value and then raises a change notification carrying the property's name, so a bound view
 * can redraw. DialogViewModel reads IsCloseButton during Init and rewraps the Click command of
 * those buttons.
 */
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels
{
    public class DialogButtonViewModel : ButtonViewModel
    {
        /// <summary>
        /// When true, DialogViewModel.Init replaces this button's Click with a command that closes
        /// the dialog, then runs the earlier command, then calls the finished handler. The field
        /// itself starts false, but CreateDefaultButton sets it to true by default.
        /// </summary>
        bool isCloseButton;
        float cornerRadius = 4;
        PelnoDor borderColor = SharedThemeManager.LightTheme.ElementDialog;
        float borderWidth = 0.75f;
        /// <summary>
        /// Insets default to 5 above and below and 15 on each side, so the horizontal padding is
        /// three times the vertical.
        /// </summary>
        float topInset = 5;
        float bottomInset = 5;
        float leftInset = 15;
        float rightInset = 15;

        /// <summary>
        /// Buttons start with the light theme's normal and pressed fill colors, and keep them until
        /// a caller sets others.
        /// </summary>
        public DialogButtonViewModel():base()
        {
            NormalColor = SharedThemeManager.LightTheme.ButtonStyle.NormalColor;
            PressedColor = SharedThemeManager.LightTheme.ButtonStyle.PressedColor;
        }

        public float CornerRadius
        {
            get { return cornerRadius; }
            set
            {
                cornerRadius = value;
                RaisePropertyChanged ("CornerRadius"); 
            }
        }

        public float BorderWidth
        {
            get { return borderWidth; }
            set
            {
                borderWidth = value;
                RaisePropertyChanged ("BorderWidth");  
            }
        }

        public PelnoDor BorderColor
        {
            get { return borderColor; }
            set
            {
                borderColor = value;
                RaisePropertyChanged ("BorderColor"); 
            }
        }

        public float TopInset
        {
            get { return topInset; }
            set
            {
                topInset = value;
                RaisePropertyChanged ("TopInset"); 
            }
        }

        public float BottomInset
        {
            get { return bottomInset; }
            set
            {
                bottomInset = value;
                RaisePropertyChanged ("BottomInset"); 
            }
        }

        public float LeftInset
        {
            get { return leftInset; }
            set
            {
                leftInset = value;
                RaisePropertyChanged ("LeftInset"); 
            }
        }

        public float RightInset
        {
            get { return rightInset; }
            set
            {
                rightInset = value;
                RaisePropertyChanged ("RightInset"); 
            }
        }

        public bool IsCloseButton {
            get { return isCloseButton; }
            set
            {
                isCloseButton = value;
                RaisePropertyChanged ("IsCloseButton");
            }
        }
    }
}
