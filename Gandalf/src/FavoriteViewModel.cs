/*
 * Wraps a Favorite for editing on top of AbstractEditViewModel's cloned Model. Setters write into
 * the clone and raise change notifications. Name, shortcut, location flag and coordinates also
 * make the owner's SaveCommand re-check whether it can run. The validation methods compare Name
 * with FavoriteManager's favorites, limit its length to 3 to 10 text elements, and require a fully
 * connected hearing system. The change checks compare the clone with OriginalModel; the owner may
 * be null, as in the list built by FavoritesViewModel.
 */
using Gandalf.Classes;
using Gandalf.ViewModels;
using Model;
using MvvmCross.Platform;
using System;
using System.Globalization;
using System.Linq;

namespace Gandalf
{
    public class FavoriteViewModel : AbstractEditViewModel<Favorite>
    {
        private readonly FavoritesDetailsViewModel owner;

        public FavoriteViewModel(FavoritesDetailsViewModel owner, Favorite model) : base(model)
        {
            this.owner = owner;
        }

        /// <summary>
        /// An Id of zero is treated as a favorite not yet saved, so EditMode is false for it.
        /// </summary>
        public bool EditMode { get { return Model != null && Model.Id != 0; } }

        public int Id { get { return Model.Id; } }

        public string Name { get { return Model.FriendlyName; }
            set
            {
                if (value == Model.FriendlyName) return;
                // When the stored name is empty and the new value is blank, the model stays
                // unchanged but the notification still fires, so a bound field re-reads the empty
                // name and drops the spaces.
                if(Model.FriendlyName == String.Empty && String.IsNullOrWhiteSpace(value))
                {
                    RaisePropertyChanged(() => Name);
                    return;
                }
                Model.FriendlyName = value;
                RaisePropertyChanged(() => Name);
                owner?.SaveCommand.RaiseCanExecuteChanged();
            }
        }

        private bool _shortcutChanged = false;
        public bool ShortcutChanged
        {
            get => _shortcutChanged;
            set
            {
                if (value == _shortcutChanged) return;
                _shortcutChanged = value;
                RaisePropertyChanged(() => ShortcutChanged);
                owner?.SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public uint ProgramIndex
        {
            get
            {
                return Model.ProgramIndex;
            }
            set
            {
                if (value == Model.ProgramIndex) return;
                Model.ProgramIndex = value;
                RaisePropertyChanged(() => ProgramIndex);
            }
        }

        public uint ProgramEnvironmentId
        {
            get
            {
                return Model.ProgramEnvironmentId;
            }
            set
            {
                // ProgramIndex, ProgramEnvironmentId, MapState, the addresses and the volumes do
                // not notify SaveCommand, so changing only these leaves its state unchanged.
                if (value == Model.ProgramEnvironmentId) return;
                Model.ProgramEnvironmentId = value;
                RaisePropertyChanged(() => ProgramEnvironmentId);
            }
        }

        /// <summary>
        /// Hides the protected base property with a public one, so other view models can match
        /// entries by Model.Id.
        /// </summary>
        public new Favorite Model
        {
            get { return base.Model; }
        }

        public bool LocationEnabled
        {
            get
            {
                return Model.LocationEnabled;
            }
            set
            {
                if (value == Model.LocationEnabled) return;
                Model.LocationEnabled = value;
                RaisePropertyChanged(() => LocationEnabled);
                owner?.SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public MapState MapState
        {
            get
            {
                return Model.MapState;
            }
            set 
            {
                if (value == Model.MapState) return;
                Model.MapState = value;
                RaisePropertyChanged(() => MapState);
            }
        }

        public double Longitude
        {
            get
            {
                return Model.Longitude;
            }
            set
            {
                if (value == Model.Longitude) return;
                Model.Longitude = value;
                RaisePropertyChanged(() => Longitude);
                owner?.SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public double Latitude
        {
            get
            {
                return Model.Latitude;
            }
            set
            {
                if (value == Model.Latitude) return;
                Model.Latitude = value;
                RaisePropertyChanged(() => Latitude);
                owner?.SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public string Address1
        {
            get { return Model.Address1; }
            set 
            {
                if (value == Model.Address1) return;
                Model.Address1 = value;
                RaisePropertyChanged(() => Address1);
            }
        }
        public string Address2
        {
            get { return Model.Address2; }
            set
            {
                if (value == Model.Address2) return;
                Model.Address2 = value;
                RaisePropertyChanged(() => Address2);
            }
        }

        public byte CurrentVolumeLeft
        {
            get
            {
                return Model.MicrophoneVolumeLeft.CurrentVolume;
            }
            set
            {
                if (value == Model.MicrophoneVolumeLeft.CurrentVolume) return;
                // The volume is read into a local, changed and assigned back; if its type is a
                // struct, changing it through the property would not reach Model.
                var mv = Model.MicrophoneVolumeLeft;
                mv.CurrentVolume = value;
                Model.MicrophoneVolumeLeft = mv;
                RaisePropertyChanged(() => CurrentVolumeLeft);
            }
        }

        public byte CurrentVolumeRight
        {
            get
            {
                return Model.MicrophoneVolumeRight.CurrentVolume;
            }
            set
            {
                if (value == Model.MicrophoneVolumeRight.CurrentVolume) return;
                var mv = Model.MicrophoneVolumeRight;
                mv.CurrentVolume = value;
                Model.MicrophoneVolumeRight = mv;
                RaisePropertyChanged(() => CurrentVolumeRight);
            }
        }

        /// <summary>
        /// Returns false for an unchanged name or for any favorite, the original included, that
        /// matches ordinally ignoring case; for example, "Home" is rejected when "home" exists. It
        /// then requires a non-blank name of 3 to 10 text elements and a fully connected hearing
        /// system.
        /// </summary>
        public bool IsValidName()
        {
            var manager = Mvx.GetSingleton<FavoriteManager>();
            var currentFavorites = manager.Favorites;
            var isDuplicate = currentFavorites.Any(x => StringComparer.OrdinalIgnoreCase.Compare(x.FriendlyName, Name) == 0);
            if (Name == OriginalModel.FriendlyName || isDuplicate) return false;

            var model = GetHearingModel();
            var result = !string.IsNullOrWhiteSpace(Name) &&
                !isNameTooShort(Name) &&
                !IsNameTooLong(Name) &&
                model.CurrentHearingSystem.HearingSystemFullyConnected();
            if (!result) return false;

            return result;
        }

        private bool isNameTooShort(string Name)
        {
            // Counts text elements after trimming, so "  ab " counts as 2 and is too short, while
            // an "e" followed by a combining accent counts as one.
            var charsCountInName = StringInfo.ParseCombiningCharacters(Name.Trim()).Count();
            return charsCountInName < 3;
        }

        private bool IsNameTooLong(string Name)
        {
            // The name is not trimmed here, so leading and trailing spaces count toward the limit
            // of 10.
            var charsCountInName = StringInfo.ParseCombiningCharacters(Name).Count();
            return charsCountInName > 10;
        }

        public bool IsNameDuplicate()
        {
            var manager = Mvx.GetSingleton<FavoriteManager>();
            // Other favorites are found by reference inequality with OriginalModel and by a
            // current-culture, case-insensitive comparison. The variable is true when no other
            // favorite matches, and SingleOrDefault throws InvalidOperationException if two match.
            var isDuplicate = manager.Favorites.SingleOrDefault(e => e != OriginalModel && e.FriendlyName.Equals(Name, StringComparison.CurrentCultureIgnoreCase)) == null;
            // True only when the name differs from the original and exactly one other favorite
            // already uses it.
            return !(Name == OriginalModel.FriendlyName || isDuplicate);
        }

        public bool IsValidNameDuringEdit()
        {
            // The duplicate check is skipped while the name equals the original, so keeping a
            // favorite's own name stays valid during editing.
            if(Name != OriginalModel.FriendlyName)
            {
                var manager = Mvx.GetSingleton<FavoriteManager>();
                var currentFavorites = manager.Favorites;
                var isDuplicate = currentFavorites.Any(x => StringComparer.OrdinalIgnoreCase.Compare(x.FriendlyName, Name) == 0);
                if (isDuplicate) return false;
            }

            var model = GetHearingModel();
            var result = !string.IsNullOrWhiteSpace(Name) &&
                !isNameTooShort(Name) &&
                !IsNameTooLong(Name) &&
                model.CurrentHearingSystem.HearingSystemFullyConnected();
            if (!result) return false;

            return result;
        }

        public bool HasNameChanged() 
        {
            return Name != OriginalModel.FriendlyName;
        }

        public bool HasLocationChanged()
        {
            var result = LocationEnabled == OriginalModel.LocationEnabled ? 0 : 1;
            return result != 0;
        }

        public bool HasChanges()
        {
            var hasNameChanged = HasNameChanged() || ShortcutChanged;
            var hasCoordinatesChanged = Model.Latitude != OriginalModel.Latitude || Model.Longitude != OriginalModel.Longitude;
            // The original's location is taken as enabled when either coordinate is nonzero. For
            // example, an original at 0,0 with LocationEnabled now true counts as a change.
            var hasLocationSettingsChanged = LocationEnabled != (OriginalModel.Latitude != 0 || OriginalModel.Longitude != 0);
            if (hasNameChanged || hasCoordinatesChanged || hasLocationSettingsChanged) return true;
            return false;
        }
        
        private static IHearingModel GetHearingModel()
        {
            return Mvx.GetSingleton<IHearingModel>();
        }
    }
}
