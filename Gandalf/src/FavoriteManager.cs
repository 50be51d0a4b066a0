/*
 * Keeps an observable in-memory list of saved favourites, loaded from the favourites store and
 * filtered by whether the hearing model is in demo mode, and writes every change back to that
 * store. A favourite is captured from the connected instruments' selected program, volumes,
 * bass/middle/treble gains and feature value names. It is applied back either by switching program
 * or by only writing volumes, gains and features. The manager follows the current hearing system's
 * events: instrument state and program changes raise CanAddFavoriteEvent and may start geofence
 * monitoring, while configuration and fitting changes delete or re-point favourites whose program
 * no longer fits. DbToModel and UpdateGainInfo read the attached hearing system, so a system must
 * be attached before favourites are loaded or added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using Common;
using Gandalf.Home.SmartAdjust;
using Gandalf.Location;
using Gandalf.ROS.Common;
using Geofence.Plugin;
using Geofence.Plugin.Abstractions;
using Model;
using MvvmCross.Platform;
using Persistence;
using Resources;

namespace Gandalf
{
    public class FavoriteManager
    {
        /// <summary>
        /// Results of CanAddFavorite, which tests its conditions in a fixed order and returns the
        /// first one that fails, so only one reason is reported even when several apply.
        /// </summary>
        public enum AddFavoriteEnumStatus
        {
            IsPossible,

            MaximumNumberExceeded,

            InAutoProgram,

            TwoDifferentPrograms,

            IsNotConnectedToHI,

            InDAI,

            InStreamerAndMixInActive
        }

        /// <summary>
        /// Raised after a hearing-system switch, after an instrument State or SelectedProgramIndex
        /// change, so listeners can ask CanAddFavorite again.
        /// </summary>
        public event EventHandler CanAddFavoriteEvent;

        /// <summary>
        /// Parsed from CommonConfig in the constructor; int.Parse throws there if the setting is
        /// not an integer. AddFavorite and FavoritesFreeSlots both compare Favorites.Count against
        /// it.
        /// </summary>
        public readonly int MaxNumberOfFavorites;

        /// <summary>
        /// Lower bound on FriendlyName length, inclusive, used by HasFriendlyNameMinLength.
        /// </summary>
        readonly int MinNumberOfCharacters;

        /// <summary>
        /// Upper bound on FriendlyName length, inclusive, used by HasFriendlyNameMaxLength.
        /// </summary>
        readonly int MaxNumberOfCharacters;

        readonly IFavoritesDataAccess _favoritesDataAccess;

        readonly ISmartAdjustmentManager _smartAdjustmentManager;

        readonly Classes.IPermissionManager _permissionManager;

        /// <summary>
        /// Replaced on each CurrentHearingSystemChanged by AttachToHearingSystem; all instrument
        /// reads and writes go through whichever system is attached at the time.
        /// </summary>
        IHearingSystem _hearingSystem;

        IHearingModel _hearingModel;

        /// <summary>
        /// Demo mode as it was when Favorites was last loaded, so Refresh can tell whether the list
        /// has to be reloaded.
        /// </summary>
        bool _isCurrentlyDemoMode;

        private readonly ILocationManager _locationManager;

        /// <summary>
        /// Set only in the constructor; later reloads clear and refill this same instance so
        /// anything bound to it keeps receiving change notifications.
        /// </summary>
        public ObservableCollection<Favorite> Favorites { get; private set; }

        /// <summary>
        /// Set true by ApplyFavorite just before it switches program; if it reads false once
        /// SetSelectedProgramIndex returns, the favourite's volumes are not applied and its
        /// selection is undone.
        /// </summary>
        public bool IsApplyingFavorite { get; set; }

        public FavoriteManager(IHearingModel hearingModel,
                               ILocationManager locationManager,
                               IFavoritesDataAccess favoritesDataAccess,
                               ISmartAdjustmentManager smartManager,
                               Classes.IPermissionManager permissionManager)
        {
            _favoritesDataAccess = favoritesDataAccess;
            _locationManager = locationManager;
            _smartAdjustmentManager = smartManager;
            _permissionManager = permissionManager;
            _hearingModel = hearingModel;
            // Subscribing here lets OnCurrentHearingSystemChanged move the instrument
            // subscriptions to each new hearing system.
            _hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            _isCurrentlyDemoMode = _hearingModel.DemoMode;
            // Must run before GetFavorites, because DbToModel reads _hearingSystem to build each
            // favourite's gain info.
            AttachToHearingSystem(_hearingModel.CurrentHearingSystem);
            Favorites = GetFavorites();
            MaxNumberOfFavorites = int.Parse(CommonConfig.MaxNumberOfFavorites);
            MinNumberOfCharacters = int.Parse(CommonConfig.FavoriteNameMinLength);
            MaxNumberOfCharacters = int.Parse(CommonConfig.FavoriteNameMaxLength);

            // Geofence monitoring needs Favorites to be loaded already; outside demo mode it
            // starts later from OnHiPropertyChanged once an instrument connects.
            if (_hearingModel.DemoMode)
                StartupFavoritesMonitoring();
        }

        /// <summary>
        /// Reloads Favorites from the store only when demo mode has flipped since the last load,
        /// since demo and live favourites are kept apart by their IsDemo flag; the add-availability
        /// event is raised either way.
        /// </summary>
        void Refresh()
        {
            if (_isCurrentlyDemoMode != _hearingModel.DemoMode)
            {
                // Cleared and refilled in place instead of reassigning the property, so the
                // observable instance held by bindings stays the same.
                Favorites.Clear();

                var favorites = GetFavorites();
                foreach (var favorite in favorites)
                {
                    Favorites.Add(favorite);
                }

                _isCurrentlyDemoMode = _hearingModel.DemoMode;
            }

            CanAddFavoriteEvent.Raise(this, EventArgs.Empty);
        }

        /// <summary>
        /// Looks up by Id in the in-memory list only; returns null when no loaded favourite has
        /// that Id.
        /// </summary>
        public Favorite GetFavorite(int id)
        {
            return Favorites.FirstOrDefault(favorite => favorite.Id == id);
        }

        /// <summary>
        /// Favourites come back sorted by ascending Id, which follows the order in which the store
        /// assigned Ids on save.
        /// </summary>
        ObservableCollection<Favorite> GetFavorites()
        {
            var favoriteDbs = _hearingModel.DemoMode ? GetDemoFavorites() : GetLiveFavorites();
            var favorites = favoriteDbs.Select(DbToModel).OrderBy(x => x.Id);
            return new ObservableCollection<Favorite>(favorites);
        }

        IEnumerable<FavoriteDb> GetDemoFavorites()
        {
            return _favoritesDataAccess.GetFavorites().Where(favoriteDb => favoriteDb.IsDemo);
        }

        IEnumerable<FavoriteDb> GetLiveFavorites()
        {
            return _favoritesDataAccess.GetFavorites().Where(favoriteDb => !favoriteDb.IsDemo);
        }

        /// <summary>
        /// Validates, fills in gain info, creation time and demo flag, saves to get an Id, and adds
        /// to Favorites. It then makes the new favourite the only selected one and asks the
        /// ProgramManager singleton to select the program definition bound to it. The returned task
        /// is already completed.
        /// </summary>
        public System.Threading.Tasks.Task<Favorite> AddFavorite(Favorite favorite)
        {
            // Tested with equality, so it trips only when the count is exactly at the maximum;
            // CanAddFavorite below also fails through FavoritesFreeSlots in that case.
            if (Favorites.Count == MaxNumberOfFavorites)
                throw new MaxNumberOfFavoritesException("Cannot add more favorites to the database. The max number of favorites have been reached!");
            if (!HasFriendlyNameMinLength(favorite.FriendlyName))
                throw new ArgumentException($"Cannot create favorite, favorite's FriendlyName must be min {MinNumberOfCharacters} characters long.");
            if (CanAddFavorite() != AddFavoriteEnumStatus.IsPossible)
                throw new ArgumentException("Cannot create favorite, FavoriteManager.CanAddFavorite method returned false.");

            // Needs an attached hearing system, because the gain info is rebuilt from the
            // best-available instrument's defaults.
            UpdateGainInfo(favorite);

            favorite.Created = DateTime.Now;
            favorite.IsDemo = _hearingModel.DemoMode;
            // The store returns the Id, which is written back so later lookups by Id, deletions
            // and geofence region names use it.
            favorite.Id = _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            Favorites.Add(favorite);

            // Reference comparison leaves exactly the newly added favourite selected in memory;
            // the other favourites' stored IsSelected values are not rewritten here.
            foreach (var fav in Favorites)
                fav.IsSelected = (fav == favorite);
            
            var programManager = Mvx.GetSingleton<ProgramManager>();
            // Single throws unless exactly one available program definition refers to this
            // favourite instance.
            programManager.ChangeSelectedProgram(programManager.AvailableProgramDefinitions.Single(e => e.Favorite == favorite), true);

            return System.Threading.Tasks.Task.FromResult(favorite);
        }

        /// <summary>
        /// Same checks and gain handling as AddFavorite, but the favourite is stored unselected and
        /// no program change is made. Created and IsDemo are not set on the model; ModelToDb still
        /// stores IsDemo from the current mode.
        /// </summary>
        public System.Threading.Tasks.Task<Favorite> AddUnmodifiedFavorite(Favorite favorite)
        {
            if (Favorites.Count == MaxNumberOfFavorites)
                throw new MaxNumberOfFavoritesException("Cannot add more favorites to the database. The max number of favorites have been reached!");
            if (!HasFriendlyNameMinLength(favorite.FriendlyName))
                throw new ArgumentException($"Cannot create favorite, favorite's FriendlyName must be min {MinNumberOfCharacters} characters long.");
            if (CanAddFavorite() != AddFavoriteEnumStatus.IsPossible)
                throw new ArgumentException("Cannot create favorite, FavoriteManager.CanAddFavorite method returned false.");
            
            UpdateGainInfo(favorite);

            favorite.IsSelected = false;
            favorite.Id = _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            Favorites.Add(favorite);

            return System.Threading.Tasks.Task.FromResult(favorite);
        }
        
        /// <summary>
        /// Replaces both gain objects with defaults for the best-available instrument's Info, then
        /// copies back only Bass, Middle and Treble. Any other gain data the incoming favourite
        /// carried is replaced by the defaults.
        /// </summary>
        void UpdateGainInfo(Favorite favorite)
        {
            GainInfo left = favorite.GainInfoLeft;
            GainInfo right = favorite.GainInfoRight;
            
            IHearingInstrument hi = _hearingSystem.GetHearingInstrumentWithBestAvailableState();
            favorite.GainInfoLeft = GainInfo.Default(hi.Info);
            favorite.GainInfoLeft.Bass = left.Bass;
            favorite.GainInfoLeft.Middle = left.Middle;
            favorite.GainInfoLeft.Treble = left.Treble;
            
            favorite.GainInfoRight = GainInfo.Default(hi.Info);
            favorite.GainInfoRight.Bass = right.Bass;
            favorite.GainInfoRight.Middle = right.Middle;
            favorite.GainInfoRight.Treble = right.Treble;
        }

        /// <summary>
        /// Re-captures the favourite from the instruments and saves it. The favourite must already
        /// be in Favorites, because IndexOf gives -1 otherwise and the indexer assignment then
        /// throws after the save has run.
        /// </summary>
        public void UpdateFavoriteBasedOnCurrentHISettings(Favorite favorite)
        {            
            int index = Favorites.IndexOf(favorite);
            SetupFavoriteBaseOnHISettings(favorite);
            _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            // Assigning the item to its own slot makes ObservableCollection raise a Replace
            // change, so bound views redraw the updated favourite.
            Favorites[index] = favorite;
        }

        /// <summary>
        /// Fills the favourite from the live instruments. If none is connected it returns at once
        /// and leaves the favourite as it was. Program index and environment id come from the
        /// connected instrument's selected program, and volumes always come from the left and right
        /// instruments by side.
        /// </summary>
        void SetupFavoriteBaseOnHISettings(Favorite favorite)
        {
            IHearingInstrument hearingInstrument = _hearingSystem.GetConnectedHearingInstrument();
            if (hearingInstrument == null)
                return;
            IProgram program = hearingInstrument.GetSelectedProgram();
            favorite.ProgramEnvironmentId = program.UnifiedEnvironmentId;
            favorite.ProgramIndex = (ushort)program.Index;
           
            IHearingInstrument hearingInstrumentLeft = _hearingSystem.HILeft;
            IHearingInstrument hearingInstrumentRight = _hearingSystem.HIRight;
            bool isBiMode = _hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural;
            favorite.MicrophoneVolumeLeft = hearingInstrumentLeft.MicrophoneVolume;
            // In binaural mode each side keeps its own gain; in any other configuration both sides
            // take the connected instrument's gain. Example: a left-only fitting stores the left
            // gain as GainInfoRight too.
            favorite.GainInfoLeft = isBiMode ? hearingInstrumentLeft.GainInfo : hearingInstrument.GainInfo;
            favorite.DeviceVolumeLeft = hearingInstrumentLeft.DeviceVolume;
            favorite.MicrophoneVolumeRight = hearingInstrumentRight.MicrophoneVolume;
            favorite.GainInfoRight = isBiMode ? hearingInstrumentRight.GainInfo : hearingInstrument.GainInfo;
            favorite.DeviceVolumeRight = hearingInstrumentRight.DeviceVolume;

            // Sound-enhancer and tinnitus values are captured only when the program has such
            // features enabled; otherwise those fields keep whatever the favourite already held.
            if (program.AnyEnabledHighLevelSoundEnhancerFeatures())
            {
                favorite.NoiseValue = program.GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode");
                favorite.BeamwidthValue = program.GetCurrentFeatureValueNameForFeatureWithName("Directionality.BeamwidthLevel");
                favorite.BandsplitValue = program.GetCurrentFeatureValueNameForFeatureWithName("Directionality.BandsplitLevel");
                favorite.WindValue = program.GetCurrentFeatureValueNameForFeatureWithName("WindNoiseReduction");
                favorite.SpeechValue = program.GetCurrentFeatureValueNameForFeatureWithName("Speech.Focus");
            }

            if (program.AnyEnabledHighLevelTinnitusManagerFeatures())
            {
                favorite.LowpassCutoffFrequency = program.GetCurrentFeatureValueNameForFeatureWithName("Tsg.LowpassCutoffFrequency");
                favorite.HighpassCutoffFrequency = program.GetCurrentFeatureValueNameForFeatureWithName("Tsg.HighpassCutoffFrequency");
                favorite.AmplitudeModulation = program.GetCurrentFeatureValueNameForFeatureWithName("Tsg.AmplitudeModulationAttenuation");
                favorite.NatureSoundsUnified = program.GetCurrentFeatureValueNameForFeatureWithName("Tsg.NaturalSound.Unified");
            }

            // The smart-button key is empty whenever no smart adjustment definition is selected
            // for this program index and environment.
            SmartAdjustments adjustment = _smartAdjustmentManager.GetAdjustmentFromEnvironment((int)favorite.ProgramIndex, (int)favorite.ProgramEnvironmentId);
            favorite.ActiveSmartButtonKey = (adjustment.SelectedDefinition != null) ? adjustment.SelectedDefinition.Id : String.Empty;
        }

        /// <summary>
        /// Only the minimum name length is enforced here; the maximum length and uniqueness are
        /// left to the callers' own use of the public checks.
        /// </summary>
        public void UpdateFavorite(Favorite favorite)
        {
            if (!HasFriendlyNameMinLength(favorite.FriendlyName))
                throw new ArgumentException($"Cannot update favorite, favorites FriendlyName must be min {MinNumberOfCharacters} characters long.");

            int index = Favorites.IndexOf(favorite);
            _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            Favorites[index] = favorite;
        }

        /// <summary>
        /// Matches by Id rather than by reference, so a copy of a stored favourite deletes the
        /// loaded one. The store delete runs even when no loaded favourite matched.
        /// </summary>
        public void DeleteFavorite(Favorite favorite)
        {
            if (favorite == null)
                return;

            var favoriteToRemove = Favorites.FirstOrDefault(x => x.Id == favorite.Id);
            if (favoriteToRemove != null)
            {
				// Geofence regions are keyed by the favourite Id as a string, as created in
				// StartupFavoritesMonitoring.
				_locationManager.StopMonitoring(favoriteToRemove.Id.ToString());
                Favorites.Remove(favoriteToRemove);
            }

            _favoritesDataAccess.DeleteFavorite(favorite.Id);            
        }

        /// <summary>
        /// Stops every monitored region, then deletes each loaded favourite from the store one by
        /// one. The list is cleared only after the loop because clearing while enumerating would
        /// break the enumeration.
        /// </summary>
        public void DeleteAllFavorites()
        {
            _locationManager.StopMonitoringAllRegions();

            foreach (var favorite in Favorites)
            {
                _favoritesDataAccess.DeleteFavorite(favorite.Id);
            }

			Favorites.Clear();
        }

        public void DeselectFavorites()
        {
            // Only the IsSelected property changes inside the loop, not the collection, so
            // enumerating the lazy Where query stays valid.
            foreach (var favorite in Favorites.Where(x => x.IsSelected))
            {
                favorite.IsSelected = false;
                _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            }
        }

        /// <summary>
        /// Looks the favourite up again by Id so that the loaded instance is the one changed and
        /// saved; an Id that is not loaded is ignored.
        /// </summary>
        public void ToggleSelectFavorite(Favorite favorite, bool toggleSelect)
        {
            favorite = Favorites.FirstOrDefault(x => x.Id == favorite.Id);
            if (favorite != null)
            {
                favorite.IsSelected = toggleSelect;
                _favoritesDataAccess.SaveFavorite(ModelToDb(favorite));
            }
        }

        /// <summary>
        /// Does nothing when CanApplyFavorite refuses. IsSelecting is true for the whole call and
        /// is reset in the finally block even if applying throws.
        /// </summary>
        public void ApplyFavorite(Favorite favorite)
        {
            if (!CanApplyFavorite())
                return;

            try
            {
                favorite.IsSelecting = true;
                IHearingInstrument hiLeft = this._hearingSystem.HILeft;
                IHearingInstrument hiRight = this._hearingSystem.HIRight;
                // The volume-only path is taken when the favourite's program is already active:
                // both sides connected with the same program equal to the favourite's, or just one
                // side at Connected with the other below it and that side's program matching.
                // Example: left connected on program 2, right disconnected, favourite ProgramIndex
                // 2 applies volumes only.
                if (((hiLeft.State == HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected && hiLeft.SelectedProgramIndex == hiRight.SelectedProgramIndex) && (ushort)hiRight.SelectedProgramIndex == favorite.ProgramIndex) 
                    || ((hiLeft.State == HearingInstrumentState.Connected && hiRight.State < HearingInstrumentState.Connected && (ushort)hiLeft.SelectedProgramIndex == favorite.ProgramIndex)
                    || (hiLeft.State < HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected && (ushort)hiRight.SelectedProgramIndex == favorite.ProgramIndex)))
                {
                    //Only Volume - no program change
                    ApplyVolumeSettings(favorite);
                    // Clears every other stored selection before the chosen favourite is marked
                    // and saved as selected.
                    DeselectFavorites();
                    favorite.IsSelected = true;
                    ToggleSelectFavorite(favorite, true);
                }
                else
                {
                    // Raised before the program switch so the result of SetSelectedProgramIndex
                    // can be read back from this flag afterwards.
                    IsApplyingFavorite = true;
                    DeselectFavorites();
                    favorite.IsSelected = true;
                    ToggleSelectFavorite(favorite, true);
                    // The second argument is passed as false, the same as in the other instrument
                    // writes in this class.
                    this._hearingSystem.SetSelectedProgramIndex((ProgramIndex)favorite.ProgramIndex, false);

                    if (IsApplyingFavorite)
                    {
                        ApplyVolumeSettings(favorite);
                        IsApplyingFavorite = false;
                    }
                    else
                    {
                        // Undoes the selection both in memory and in the store when the flag was
                        // cleared during the program switch.
                        favorite.IsSelected = false;
                        ToggleSelectFavorite(favorite, false);
                    }
                }
            }
            finally
            {
                favorite.IsSelecting = false;
            }
        }

        /// <summary>
        /// Writes the favourite's side-specific values to each connected instrument. Microphone and
        /// device volumes are written only when they differ, and device volume only when the
        /// instrument has a device. Gain is always written, and each feature only when the selected
        /// program accepts its value name.
        /// </summary>
        void ApplyVolumeSettings(Favorite favorite)
        {
            foreach (IHearingInstrument hearingInstrument in _hearingSystem.HearingInstruments)
            {
                if (hearingInstrument.State == HearingInstrumentState.Connected)
                {
                    bool isPSChanged = false;
                    Volume microphoneVolumeStream = hearingInstrument.Side == HearingInstrumentSide.Left ? favorite.MicrophoneVolumeLeft : favorite.MicrophoneVolumeRight;
                    if (hearingInstrument.MicrophoneVolume != microphoneVolumeStream)
                    {
                        hearingInstrument.MicrophoneVolume = microphoneVolumeStream;
                        isPSChanged = true;
                    }

                    Volume deviceVolume = hearingInstrument.Side == HearingInstrumentSide.Left ? favorite.DeviceVolumeLeft : favorite.DeviceVolumeRight;
                    if (hearingInstrument.HasDevice && hearingInstrument.DeviceVolume != deviceVolume)
                    {
                        hearingInstrument.DeviceVolume = deviceVolume;
                        isPSChanged = true;
                    }

                    var gainInfo = hearingInstrument.Side == HearingInstrumentSide.Left ? favorite.GainInfoLeft : favorite.GainInfoRight;
                    hearingInstrument.SetGainInfo(gainInfo, false);

                    IProgram program = hearingInstrument.GetSelectedProgram();
                    SetFeatureValueIfValid(program, "Pnr.Mode", favorite.NoiseValue);
                    SetFeatureValueIfValid(program, "Directionality.BeamwidthLevel", favorite.BeamwidthValue);
                    SetFeatureValueIfValid(program, "Directionality.BandsplitLevel", favorite.BandsplitValue);
                    SetFeatureValueIfValid(program, "WindNoiseReduction", favorite.WindValue);
                    SetFeatureValueIfValid(program, "Tsg.LowpassCutoffFrequency", favorite.LowpassCutoffFrequency);
                    SetFeatureValueIfValid(program, "Tsg.HighpassCutoffFrequency", favorite.HighpassCutoffFrequency);
                    SetFeatureValueIfValid(program, "Tsg.AmplitudeModulationAttenuation", favorite.AmplitudeModulation);
                    SetFeatureValueIfValid(program, "Tsg.NaturalSound.Unified", favorite.NatureSoundsUnified);

                    // The VolumeChange melody is set only when neither volume was written.
                    if (!isPSChanged)
                        hearingInstrument.Melody = HearingInstrumentMelody.VolumeChange;
                }
            }
        }

        /// <summary>
        /// Writes a value only when the program has a descriptor for the feature and that
        /// descriptor knows the value name; unknown or empty names are skipped silently.
        /// </summary>
        void SetFeatureValueIfValid(IAdvancedFeatures selectedProgram, string featureName, string favoriteFeatureValue)
        {
            FeatureDescriptor featureDescriptor = selectedProgram.GetFeatureDescriptorForFeatureWithName(featureName);

            if (featureDescriptor != null && featureDescriptor.GetIndexOfFeatureValueWithName(favoriteFeatureValue) >= 0)
                selectedProgram.SetCurrentFeatureValueForFeatureWithName(featureName, favoriteFeatureValue, false);
        }

        bool CanApplyFavorite()
        {
            // All is true for an empty sequence, so with no connected instruments isInAuto is true
            // and the favourite is not applied.
            bool isInAuto = _hearingSystem.GetConnectedHearingInstruments().All(x => x.GetSelectedProgram().IsAutoProgram);
            if (isInAuto)
                return false;
            return true;
        }

        /// <summary>
        /// Reports the selected favourite only while it still matches this instrument: same
        /// environment id and program index, same bass/middle/treble on the instrument's side, and,
        /// if sound-enhancer features are enabled, the same five feature value names. It returns
        /// null when no instrument is paired or nothing is selected.
        /// </summary>
        public Favorite GetFavoriteBasedOnSelectedHIProgram(IHearingInstrument hi)
        {
            if (_hearingSystem.AnyPairedHearingInstruments())
            {
                IProgram selectedProgramHI = hi.GetSelectedProgram();
                Favorite selectedFavorite = Favorites.FirstOrDefault(x => x.IsSelected);
                if(selectedFavorite == null) return null;

                if (selectedFavorite.ProgramEnvironmentId == selectedProgramHI.UnifiedEnvironmentId
                    && selectedFavorite.ProgramIndex == (ushort)selectedProgramHI.Index)
                {
                    if (AreGainsEqual(selectedFavorite, hi))
                    {
                        if (selectedProgramHI.AnyEnabledHighLevelSoundEnhancerFeatures())
                        {
                            if (AreSoundEnhancerValuesEqual(selectedFavorite, selectedProgramHI))
                                return selectedFavorite;
                            else return null;
                        }
                        else return selectedFavorite;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches on the instrument's side; any side value other than Left or Right compares as
        /// not equal.
        /// </summary>
        bool AreVolumesEqual(Favorite favorite, IHearingInstrument hi)
        {
            if (hi.Side == HearingInstrumentSide.Left) return AreVolumeLeftEqual(favorite, hi);
            if (hi.Side == HearingInstrumentSide.Right) return AreVolumeRightEqual(favorite, hi);
            return false;
        }        

        bool AreVolumeLeftEqual(Favorite favorite, IHearingInstrument hi)
        {
            return favorite.MicrophoneVolumeLeft == hi.MicrophoneVolume
                && favorite.DeviceVolumeLeft == hi.DeviceVolume;
        }
        
        bool AreVolumeRightEqual(Favorite favorite, IHearingInstrument hi)
        {
            return favorite.MicrophoneVolumeRight == hi.MicrophoneVolume
                && favorite.DeviceVolumeRight == hi.DeviceVolume;
        }

        /// <summary>
        /// Same side dispatch as AreVolumesEqual, comparing the favourite's gain for the
        /// instrument's side.
        /// </summary>
        bool AreGainsEqual(Favorite favorite, IHearingInstrument hi)
        {
            if (hi.Side == HearingInstrumentSide.Left) return AreGainsEqual(favorite.GainInfoLeft, hi);
            if (hi.Side == HearingInstrumentSide.Right) return AreGainsEqual(favorite.GainInfoRight, hi);
            return false;
        }

        /// <summary>
        /// Compares only Bass, Middle and Treble; other GainInfo members are not part of the match.
        /// </summary>
        bool AreGainsEqual(GainInfo favoriteGainInfo, IHearingInstrument hi)
        {
            GainInfo gainInfo = hi.GainInfo;
            return gainInfo.Bass == favoriteGainInfo.Bass
                && gainInfo.Middle == favoriteGainInfo.Middle
                && gainInfo.Treble == favoriteGainInfo.Treble;
        }

        /// <summary>
        /// Compares feature value names as strings, so two null or missing names count as equal.
        /// </summary>
        bool AreSoundEnhancerValuesEqual(Favorite favorite, IProgram hiProgram)
        {
            return favorite.NoiseValue == hiProgram.GetCurrentFeatureValueNameForFeatureWithName("Pnr.Mode")
                && favorite.BeamwidthValue == hiProgram.GetCurrentFeatureValueNameForFeatureWithName("Directionality.BeamwidthLevel")
                && favorite.BandsplitValue == hiProgram.GetCurrentFeatureValueNameForFeatureWithName("Directionality.BandsplitLevel")
                && favorite.WindValue == hiProgram.GetCurrentFeatureValueNameForFeatureWithName("WindNoiseReduction")
                && favorite.SpeechValue == hiProgram.GetCurrentFeatureValueNameForFeatureWithName("Speech.Focus");
        }

        /// <summary>
        /// Runs for each paired instrument. A favourite on an unavailable streaming program is
        /// deleted; one on an available streaming program is kept untouched. A non-streaming
        /// favourite whose program is unavailable or has another environment id is moved to the
        /// index where that environment now is, or deleted if none is found. It is then deleted if
        /// its stored feature values do not fit the program.
        /// </summary>
        public void DeleteInconsistentFavorites()
        {
            foreach(var hearingInstrument in _hearingSystem.GetPairedHearingInstruments())
            {
                // A fresh snapshot is taken for each instrument, because DeleteFavorite removes
                // items from Favorites while this loop runs and favourites removed for one
                // instrument must not be checked again for the next.
                List<Favorite> currentFavorites = Favorites.ToList();
                foreach (Favorite favorite in currentFavorites)
                {
                    IProgram programFavorite = hearingInstrument.GetProgramForIndex((ProgramIndex)favorite.ProgramIndex);
                    if (programFavorite.IsStreamingProgram && !programFavorite.IsAvailable)
                    {
                        DeleteFavorite(favorite);
                    }
                    else if (!programFavorite.IsStreamingProgram)
                    {
                        bool isNonStreamedFavoriteVersionOkay = true;
                        if (!programFavorite.IsAvailable || programFavorite.UnifiedEnvironmentId != favorite.ProgramEnvironmentId)
                        {
                            ushort? potentialNewProgramIndex = SearchForMovedProgramIndex(hearingInstrument, favorite);
                            if (!potentialNewProgramIndex.HasValue)
                            {
                                DeleteFavorite(favorite);
                                isNonStreamedFavoriteVersionOkay = false;
                            }
                            else
                            {
                                favorite.ProgramIndex = potentialNewProgramIndex.Value;
                                // Saves the new index so the re-pointed favourite persists.
                                UpdateFavorite(favorite);
                                programFavorite = hearingInstrument.GetProgramForIndex((ProgramIndex)favorite.ProgramIndex);
                            }
                        }

                        // A favourite that was re-pointed is then checked against the features of
                        // the program at its new index, because programFavorite is fetched again.
                        if (isNonStreamedFavoriteVersionOkay && (!IsFavoriteConsistentWithProgramsSoundEnhancementFeatures(favorite, programFavorite) || !IsFavoriteConsistentWithProgramsTinnitusManagerFeatures(favorite, programFavorite)))
                            DeleteFavorite(favorite);
                    }
                }
            }
        }

        /// <summary>
        /// Scans every index from ProgramIndex.First through ProgramIndex.NotUsed inclusive,
        /// skipping the favourite's current index, and returns the first available program with the
        /// favourite's environment id. Example: environment 40 saved at index 3 and now found at
        /// index 5 returns 5; no match returns null.
        /// </summary>
        ushort? SearchForMovedProgramIndex(IHearingInstrument hearingInstrument, Favorite favorite)
        {
            for (ProgramIndex i = ProgramIndex.First; i <= ProgramIndex.NotUsed; i++)
            {
                IProgram program = hearingInstrument.GetProgramForIndex(i);
                if (((ushort)i != favorite.ProgramIndex) && program.IsAvailable && program.UnifiedEnvironmentId == favorite.ProgramEnvironmentId)
                    return (ushort)i;
            }
            return null;
        }

        bool IsFavoriteConsistentWithProgramsSoundEnhancementFeatures(Favorite favorite, IProgram programFavorite)
        {
            // These flags are true when the value is empty. Each check below runs only for a
            // non-empty value.
            bool isSpeechEmpty = string.IsNullOrWhiteSpace(favorite.SpeechValue);
            bool isNoiseEmpty = string.IsNullOrWhiteSpace(favorite.NoiseValue);
            bool isBeamWidthEmpty = string.IsNullOrWhiteSpace(favorite.BeamwidthValue);
            bool isBandSplitEmpty = string.IsNullOrWhiteSpace(favorite.BandsplitValue);
            bool isWindEmpty = string.IsNullOrWhiteSpace(favorite.WindValue);
            // Speech is not part of this test, so a favourite with only a speech value counts as
            // consistent without any check.
            if(isBeamWidthEmpty && isBandSplitEmpty && isNoiseEmpty && isWindEmpty) 
                return true;

            if (!isSpeechEmpty && !CheckFeatureValueName(favorite.SpeechValue, "Speech.Focus", programFavorite)) 
                return false;

            if (!isNoiseEmpty && !CheckFeatureValueName(favorite.NoiseValue, "Pnr.Mode", programFavorite)) 
                return false;

            // Beamwidth and bandsplit are checked only when both are set; if only one is set,
            // neither is checked.
            if (!isBeamWidthEmpty && !isBandSplitEmpty)
            {
                if (!CheckFeatureValueName(favorite.BeamwidthValue, "Directionality.BeamwidthLevel", programFavorite)) 
                    return false;
                if (!CheckFeatureValueName(favorite.BandsplitValue, "Directionality.BandsplitLevel", programFavorite)) 
                    return false;
            }

            if (!isWindEmpty && !CheckFeatureValueName(favorite.WindValue, "WindNoiseReduction", programFavorite)) 
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when all four tinnitus values are empty. Otherwise each non-empty value
        /// must be a value name that the program's descriptor for that feature knows.
        /// </summary>
        bool IsFavoriteConsistentWithProgramsTinnitusManagerFeatures(Favorite favorite, IProgram programFavorite)
        {
            if (string.IsNullOrWhiteSpace(favorite.AmplitudeModulation)
                && string.IsNullOrWhiteSpace(favorite.LowpassCutoffFrequency)
                && string.IsNullOrWhiteSpace(favorite.HighpassCutoffFrequency)
                && string.IsNullOrWhiteSpace(favorite.NatureSoundsUnified))
                return true;

            // Each flag here is true when its value is empty, so the checks below run only for
            // values that are present.
            bool isAmplitudeSet = string.IsNullOrWhiteSpace(favorite.AmplitudeModulation);
            bool isLowPassSet = string.IsNullOrWhiteSpace(favorite.LowpassCutoffFrequency);
            bool isHighPassSet = string.IsNullOrWhiteSpace(favorite.HighpassCutoffFrequency);
            bool isTsgNatureSounds = string.IsNullOrWhiteSpace(favorite.NatureSoundsUnified);

            if (!isAmplitudeSet && !CheckFeatureValueName(favorite.AmplitudeModulation, "Tsg.AmplitudeModulationAttenuation", programFavorite))
                return false;

            if (!isLowPassSet && !CheckFeatureValueName(favorite.LowpassCutoffFrequency, "Tsg.LowpassCutoffFrequency", programFavorite))
                return false;

            if (!isHighPassSet && !CheckFeatureValueName(favorite.HighpassCutoffFrequency, "Tsg.HighpassCutoffFrequency", programFavorite))
                return false;

            if (!isTsgNatureSounds && !CheckFeatureValueName(favorite.NatureSoundsUnified, "Tsg.NaturalSound.Unified", programFavorite))
                return false;

            return true;
        }

        /// <summary>
        /// False for an empty name, for a missing descriptor or a descriptor without value
        /// descriptors, and when the name is not found (index -1).
        /// </summary>
        bool CheckFeatureValueName(string valueName, string featureName, IProgram programFavorite)
        {
            if (string.IsNullOrWhiteSpace(valueName))
                return false;

            FeatureDescriptor featureDescriptor = programFavorite.GetFeatureDescriptorForFeatureWithName(featureName);

            return (featureDescriptor != null && featureDescriptor.FeatureValueDescriptors != null && featureDescriptor.GetIndexOfFeatureValueWithName(valueName) != -1);
        }

        public AddFavoriteEnumStatus CanAddFavorite()
        {
            // The checks run in this order and the first failure is returned. Example: a fully
            // connected system streaming with mix-in active reports InStreamerAndMixInActive even
            // if it is also in an auto program.
            if (!_hearingSystem.HearingSystemFullyConnected())
                return AddFavoriteEnumStatus.IsNotConnectedToHI;

            if (_hearingSystem.GetConnectedHearingInstruments().Any(x => x.GetSelectedProgram().IsStreamingProgram) 
                && _hearingSystem.GetConnectedHearingInstruments().Any(x => x.MixInState != 0))
                return AddFavoriteEnumStatus.InStreamerAndMixInActive;

            if (_hearingSystem.GetConnectedHearingInstruments().Any(x => x.GetSelectedProgram().IsAutoProgram)) 
                return AddFavoriteEnumStatus.InAutoProgram;

            if (_hearingSystem.GetConnectedHearingInstruments().Any(x => x.GetSelectedProgram().UnifiedEnvironmentId == 9u))
                return AddFavoriteEnumStatus.InDAI;

            // Only binaural setups compare the two sides' programs; other configurations skip this
            // test.
            if (_hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
            {
                bool hasSameProgram = _hearingSystem.HILeft.SelectedProgramIndex == _hearingSystem.HIRight.SelectedProgramIndex;

                if (!hasSameProgram)
                    return AddFavoriteEnumStatus.TwoDifferentPrograms;
            }

            // Tested last, so a full list is reported only when every instrument-state check has
            // passed.
            if (!FavoritesFreeSlots()) 
                return AddFavoriteEnumStatus.MaximumNumberExceeded;

            return AddFavoriteEnumStatus.IsPossible;
        }

        public bool HasFavorites()
        {
            return Favorites.Count > 0;
        }

        public bool HasRegionbasedFavorites()
        {
            return true;
        }

        public bool FavoritesFreeSlots()
        {
            return Favorites.Count < MaxNumberOfFavorites;
        }

        public bool HasFriendlyNameMinLength(string friendlyName)
        {
            // Null names fail; otherwise the length must be at least the configured minimum.
            return friendlyName == null ? false : friendlyName.Length >= MinNumberOfCharacters;
        }

        public bool HasFriendlyNameMaxLength(string friendlyName)
        {
            // Null names fail; otherwise the length must be at most the configured maximum.
            return friendlyName == null ? false : friendlyName.Length <= MaxNumberOfCharacters;
        }

        public bool IsFriendlyNameUnique(string friendlyName)
        {
            // Uses string equality, which is ordinal and case-sensitive, so a name differing only
            // in case counts as unique.
            return Favorites.Count == 0 || !Favorites.Any(x => x.FriendlyName == friendlyName);
        }

        /// <summary>
        /// Builds an unsaved favourite that is not added to Favorites. When no instrument is
        /// connected it comes back with only its default values.
        /// </summary>
        public Favorite CreateFavoriteSnapShotFromHI()
        {
            var favorite = new Favorite();
            SetupFavoriteBaseOnHISettings(favorite);
            return favorite;
        }

        /// <summary>
        /// Counts favourites with LocationEnabled set, which can differ from the
        /// non-zero-coordinate test that StartupFavoritesMonitoring uses.
        /// </summary>
        public int CountFavoritesWithGeotag()
        {
            var geotagCount = 0;
            foreach (var item in Favorites)
            {
                geotagCount += item.LocationEnabled ? 1 : 0;
            }
            return geotagCount;
        }

        /// <summary>
        /// Rebuilds a model from a stored row. Gains start from the defaults of the best-available
        /// instrument's Info with bass, middle and treble from the row. Volumes are rebuilt from
        /// stored level and mute pairs, and IsDemo reflects the current mode rather than the row.
        /// </summary>
        Favorite DbToModel(FavoriteDb favoriteDb)
        {
            IHearingInstrument hearingInstrument = _hearingSystem.GetHearingInstrumentWithBestAvailableState();

            GainInfo gainInfoLeft = GainInfo.Default(hearingInstrument.Info);
            gainInfoLeft.Bass = favoriteDb.LeftBass;
            gainInfoLeft.Middle = favoriteDb.LeftMiddle;
            gainInfoLeft.Treble = favoriteDb.LeftTreble;

            GainInfo gainInfoRight = GainInfo.Default(hearingInstrument.Info);
            gainInfoRight.Bass = favoriteDb.RightBass;
            gainInfoRight.Middle = favoriteDb.RightMiddle;
            gainInfoRight.Treble = favoriteDb.RightTreble;

            var favorite = new Favorite
                {
                    Id = favoriteDb.Id,
                    FriendlyName = favoriteDb.FriendlyName,
                    Created = favoriteDb.Created,
                    ProgramIndex = favoriteDb.ProgramIndex,
                    ProgramEnvironmentId = favoriteDb.ProgramEnvironmentId,
                    IsSelected = favoriteDb.IsSelected,
                    DeviceVolumeLeft = new Volume(favoriteDb.VolumeDeviceLeft, favoriteDb.MutedDeviceLeft),
                    DeviceVolumeRight = new Volume(favoriteDb.VolumeDeviceRight, favoriteDb.MutedDeviceRight),
                    MicrophoneVolumeLeft = new Volume(favoriteDb.VolumeHearingLeft, favoriteDb.MutedHearingLeft),
                    MicrophoneVolumeRight = new Volume(favoriteDb.VolumeHearingRight, favoriteDb.MutedHearingRight),
                    GainInfoLeft = gainInfoLeft,
                    GainInfoRight = gainInfoRight,
                    NoiseValue = favoriteDb.NoiseValue,
                    BandsplitValue = favoriteDb.BandsplitValue,
                    BeamwidthValue = favoriteDb.BeamwidthValue,
                    WindValue = favoriteDb.WindValue,
                    SpeechValue = favoriteDb.SpeechValue,
                    LowpassCutoffFrequency = favoriteDb.LowpassCutoffFrequency,
                    HighpassCutoffFrequency = favoriteDb.HighpassCutoffFrequency,
                    AmplitudeModulation = favoriteDb.AmplitudeModulation,
                    NatureSoundsUnified = favoriteDb.NatureSoundsUnified,
                    ActiveSmartButtonKey = favoriteDb.ActiveSmartButtonKey,
                    Latitude = favoriteDb.Latitude,
                    Longitude = favoriteDb.Longitude,
                    IsDemo = _hearingModel.DemoMode
                };
            return favorite;
        }

        /// <summary>
        /// Flattens the model into a store row, splitting each volume into level and mute flag and
        /// each gain into bass, middle and treble; IsDemo is taken from the current mode, not from
        /// the model.
        /// </summary>
        FavoriteDb ModelToDb(Favorite favorite)
        {
            var favoriteDb = new FavoriteDb
                {
                    Id = favorite.Id,
                    FriendlyName = favorite.FriendlyName,
                    Created = favorite.Created,
                    ProgramIndex = favorite.ProgramIndex,
                    ProgramEnvironmentId = favorite.ProgramEnvironmentId,
                    IsSelected = favorite.IsSelected,
                    IsDemo = _hearingModel.DemoMode,
                    MutedDeviceLeft = favorite.DeviceVolumeLeft.Muted,
                    MutedDeviceRight = favorite.DeviceVolumeRight.Muted,
                    MutedHearingLeft = favorite.MicrophoneVolumeLeft.Muted,
                    MutedHearingRight = favorite.MicrophoneVolumeRight.Muted,
                    VolumeDeviceLeft = favorite.DeviceVolumeLeft.CurrentVolume,
                    VolumeDeviceRight = favorite.DeviceVolumeRight.CurrentVolume,
                    VolumeHearingLeft = favorite.MicrophoneVolumeLeft.CurrentVolume,
                    VolumeHearingRight = favorite.MicrophoneVolumeRight.CurrentVolume,
                    LeftBass = favorite.GainInfoLeft.Bass,
                    RightBass = favorite.GainInfoRight.Bass,
                    LeftTreble = favorite.GainInfoLeft.Treble,
                    RightTreble = favorite.GainInfoRight.Treble,
                    LeftMiddle = favorite.GainInfoLeft.Middle,
                    RightMiddle = favorite.GainInfoRight.Middle,
                    LowpassCutoffFrequency = favorite.LowpassCutoffFrequency,
                    HighpassCutoffFrequency = favorite.HighpassCutoffFrequency,
                    AmplitudeModulation = favorite.AmplitudeModulation,
                    NatureSoundsUnified = favorite.NatureSoundsUnified,
                    NoiseValue = favorite.NoiseValue,
                    BeamwidthValue = favorite.BeamwidthValue,
                    BandsplitValue = favorite.BandsplitValue,
                    WindValue = favorite.WindValue,
                    SpeechValue = favorite.SpeechValue,
                    ActiveSmartButtonKey = favorite.ActiveSmartButtonKey,
                    Latitude = favorite.Latitude,
                    Longitude = favorite.Longitude
                };
            return favoriteDb;
        }

        /// <summary>
        /// The old system is detached before the new one is attached so instrument events from the
        /// old system stop reaching this manager; Refresh then reloads favourites if demo mode
        /// changed.
        /// </summary>
        void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            DetachFromHearingSystem(oldHearingSystem);            
            AttachToHearingSystem(newHearingSystem);
            Refresh();
        }

        /// <summary>
        /// Subscriptions must be mirrored in DetachFromHearingSystem; a handler added here and not
        /// removed there would keep reacting to a replaced system.
        /// </summary>
        void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            _hearingSystem = newHearingSystem;
            _hearingSystem.HILeft.PropertyChanged += OnHiPropertyChanged;
            _hearingSystem.HIRight.PropertyChanged += OnHiPropertyChanged;
            _hearingSystem.HearingSystemConfigurationChanged += OnHearingSystemConfigurationChanged;
            _hearingSystem.HearingSystemFittingChanged += OnHearingSystemFittingChanged;
        }

        void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHiPropertyChanged;
            oldHearingSystem.HearingSystemConfigurationChanged -= OnHearingSystemConfigurationChanged;
            oldHearingSystem.HearingSystemFittingChanged -= OnHearingSystemFittingChanged;
        }

        /// <summary>
        /// A State change may start geofence monitoring once any instrument is connected and no
        /// installations are pending; State and SelectedProgramIndex changes both raise
        /// CanAddFavoriteEvent.
        /// </summary>
        void OnHiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                if (_hearingSystem.AnyConnectedHearingInstruments() && !ROSCacheHelper.HasOngoingInstallations())
                {
                    StartupFavoritesMonitoring();
                }
                CanAddFavoriteEvent.Raise(this, EventArgs.Empty);
            }
            else if (e.PropertyName == "SelectedProgramIndex")
                CanAddFavoriteEvent.Raise(this, EventArgs.Empty);
        }

        void OnHearingSystemConfigurationChanged(HearingSystemConfiguration hearingSystemConfiguration)
        {
            // A None configuration skips the cleanup; any other configuration runs it.
            if (hearingSystemConfiguration != HearingSystemConfiguration.None)
                DeleteInconsistentFavorites();
        }

        void OnHearingSystemFittingChanged()
        {
            DeleteInconsistentFavorites();
        }

        /// <summary>
        /// Requires location permission. It returns early when geofencing is initialized,
        /// favourites exist and monitoring is already running; otherwise it creates a region for
        /// each favourite whose latitude and longitude are both non-zero. Monitoring starts only if
        /// the platform reports location as enabled. A coordinate of exactly 0 on either axis
        /// counts as no location.
        /// </summary>
        public void StartupFavoritesMonitoring()
        {
            if (!_permissionManager.LocationPermissionIsGranted)
                return;

            if (CrossGeofence.IsInitialized && Favorites.Count > 0 && _locationManager.IsMonitoring())
                return;

            if (CrossGeofence.IsInitialized && Favorites.Count > 0)
            {
                foreach (var favori in Favorites)
                {
                    if (favori.Latitude != 0 && favori.Longitude != 0)
                    {
                        var region = _locationManager.CreateGeoFenceregion(favori.Id, favori.Latitude, favori.Longitude);

                        // The location check answers through a callback, so each region is
                        // captured in its own lambda and monitored only when the answer is true.
                        CrossGeofence.Current.IsLocationEnabled(value => IsLocationEnabled(value, region));
                    }
                }
            }
        }

        /// <summary>
        /// Callback for IsLocationEnabled; it starts monitoring the given region only when location
        /// is enabled and otherwise does nothing.
        /// </summary>
        static void IsLocationEnabled(bool value, GeofenceCircularRegion region)
        {
            if (value)
            {
                CrossGeofence.Current.StartMonitoring(region);
            }
        }
    }
}
