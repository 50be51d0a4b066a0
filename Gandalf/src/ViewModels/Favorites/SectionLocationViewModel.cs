/*
 * Section content for adding or removing a favourite's map location. It holds the map location
 * view model, add and remove texts, and a toggle label with its command. Running the command only
 * switches the label between the two texts based on IsAddLocation. It never changes IsAddLocation
 * itself, so that flag has to be set elsewhere first.
 */
using Gandalf.Utils;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.Favorites
{
    public class SectionLocationViewModel : SectionContentViewModel
    {
        private bool _isAddLocation;

        public string AddLocationText { get; set; }

        public string RemoveLocationText { get; set; }


        public LabelViewModel ToggleLocationLabel { get; set; }
        public MvxCommand ToggleLocationCommand { get; set; }
        public FavoriteMapLocationViewModel FavoriteMapLocationViewModel { get; set; }

        public bool IsAddLocation
        {
            get { return _isAddLocation; }
            set
            {
                _isAddLocation = value;
                // Raises the notification on every set, even when the value is unchanged.
                RaisePropertyChanged(() => IsAddLocation);
            }
        }

        public SectionLocationViewModel(FavoriteViewModel favoriteModel)
        {
            FavoriteMapLocationViewModel = new FavoriteMapLocationViewModel(favoriteModel);

            AddLocationText = Resources.Strings.FavoriteDetailsLabelAddLocation;
            RemoveLocationText = Resources.Strings.FavoriteDetailsLabelRemoveLocation;

            // The label starts with the add text whatever IsAddLocation holds, until the command
            // runs.
            ToggleLocationLabel = new LabelViewModel
            {
                Text = Resources.Strings.FavoriteDetailsLabelAddLocation,
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionCentered
            };

            ToggleLocationCommand = new MvxCommand(DoToggleLocation);
        }

        private void DoToggleLocation()
        {
            // True IsAddLocation shows the remove text, false shows the add text.
            ToggleLocationLabel.Text = IsAddLocation ? RemoveLocationText : AddLocationText;
        }
    }
}
