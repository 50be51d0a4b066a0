/*
 * Section content for renaming a favourite. The constructor sets up the card background, program
 * icon, fixed centre and clear icons, error label and edit text label, all in light-theme colours
 * and fonts. The clear command blanks the name of the attached FavoriteViewModel. That view model
 * is not passed in and must be assigned through its property.
 */
using System.Windows.Input;
using Gandalf.Utils;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.Favorites
{
    /// <summary>
    /// Section Rename ViewModel
    /// </summary>
    public class SectionRenameViewModel : SectionContentViewModel
    {
        /// <summary>
        /// The favourite supplies only its program environment id, which selects the small base
        /// icon.
        /// </summary>
        public SectionRenameViewModel(Favorite favorite)
        {
            //Initialize Colors
            CardViewBackgroundColor = SharedThemeManager.LightTheme.Background3;

            //Initialize Models
            BaseIcon = new IconViewModel
            {
                IconName = ImageResourceFactory.ImageFromEnvironmentID(favorite.ProgramEnvironmentId,
                    IconSize.IconExtraSmall),
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            CenterIcon = new IconViewModel
            {
                IconName = "card_favorite_l",
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            ClearTextIcon = new IconViewModel
            {
                IconName = "icon_edit_delete_s",
                NormalColor = SharedThemeManager.LightTheme.Element
            };

            ErrorLabel = new LabelViewModel
            {
                NormalColor = SharedThemeManager.LightTheme.Brand,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenterSelected,
            };

            //Notes: Intentional property set order here
            ErrorLabel.NormalColor = SharedThemeManager.LightTheme.Brand;

            // The error label starts as a single space, not an empty string.
            ErrorLabel.Text = " ";
            ClearTextCommand = new MvxCommand(DoClearText);

            EditText = new LabelViewModel()
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CardTitle1EditActive
            };
        }

        private void DoClearText()
        {
            // FavoriteViewModel is not set by the constructor, so until a caller assigns it the
            // clear command does nothing.
            if (FavoriteViewModel != null)
                FavoriteViewModel.Name = string.Empty;
        }

        public PelnoDor CardViewBackgroundColor { get; set; }
        public IconViewModel BaseIcon { get; set; }
        public IconViewModel CenterIcon { get; set; }
        public LabelViewModel EditText { get; set; }
        public IconViewModel ClearTextIcon { get; set; }
        /// <summary>
        /// Target of the clear command; assigned by whoever owns this section.
        /// </summary>
        public FavoriteViewModel FavoriteViewModel { get; set; }
        public ICommand ClearTextCommand { get; set; }
        public ICommand EditTextChangeCommand { get; set; }
        public LabelViewModel ErrorLabel { get; set; }
    }
}
