using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Common;
using Common.Tracking;
using Geofence.Plugin.Abstractions;
using Gandalf.Classes;
using Gandalf.Nudging;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Model;
using Newtonsoft.Json;
using Resources;

namespace Gandalf
{
    public class ProgramManager : IManager, IProgramManager
    {
        /// <summary>
        /// Delay in milliseconds for autoProgramChangeTimer. Each page change restarts the timer,
        /// so only a card the user rests on for this long is written to the instruments.
        /// </summary>
        private const int AutomaticProgramChangeDelay = 700;

        /// <summary>
        /// Card order comes from LoadPrograms, AddAutoProgramFromHi and
        /// OnFavoritesCollectionChanged. ClearAndLoadPrograms can replace the whole instance, so
        /// subscribers must re-read this property after AvailableProgramCollectionChanged instead
        /// of holding on to the old collection.
        /// </summary>
        public ObservableCollection<ProgramInformation> AvailableProgramDefinitions { get; private set; }

        /// <summary>
        /// Raised only when ClearAndLoadPrograms swaps in a new collection instance. In-place
        /// inserts and removals raise the collection's own CollectionChanged instead.
        /// </summary>
        public event EventHandler AvailableProgramCollectionChanged;

        /// <summary>
        /// Raised whenever the left/right card indexes may have changed. From ChangeSelectedProgram
        /// the args are WriteToHearingInstrumentEventArgs, which say whether the change was written
        /// to the instruments or only previewed.
        /// </summary>
        public event EventHandler ProgramSelectionChanged;

        /// <summary>
        /// Raised in AttachToHearingSystem after hearingSystem is set but before hiLeft and hiRight
        /// are re-read, so handlers reading those fields still see null on both attach paths shown
        /// here.
        /// </summary>
        public event EventHandler HearingSystemChanged;

        /// <summary>
        /// Bound to tapping a card in the top list. Writes the program immediately and counts a use
        /// for nudging.
        /// </summary>
        public MvxCommand<ProgramInformation> TopCollectionViewItemClickCommand { get; private set; }

        /// <summary>
        /// Bound to page changes of the center pager. Its argument is a position in
        /// AvailableProgramDefinitions, and the write to the instruments is deferred through the
        /// timer.
        /// </summary>
        public MvxCommand<int> CommonCenterPagedItemChangedCommand { get; private set; }

        /// <summary>
        /// Writes the chosen card immediately, like a top-list tap, but without counting a nudging
        /// use.
        /// </summary>
        public MvxCommand<ProgramInformation> UserActivityChangeProgramCommand { get; private set; }

        /// <summary>
        /// Stops the deferred-write timer while the user drags. automaticProgramChangeIndex is left
        /// set, so the pending card is written only if a later page change restarts the timer.
        /// </summary>
        public MvxCommand StartDraggingCommand { get; private set; }

        internal IHearingModel hearingModel;
        /// <summary>
        /// Current hearing system. It is reassigned by AttachToHearingSystem and nulled by
        /// DetachFromHearingSystem, and many members below dereference it without a null check.
        /// </summary>
        internal IHearingSystem hearingSystem;
        /// <summary>
        /// State machine for program-change notifications from the instruments.
        /// HandleProgramChanged passes this manager and the reporting side to it.
        /// </summary>
        private ProgramState ProgramState;
        /// <summary>
        /// Catalog deserialized once from Brand.programicons. GetProgram hands out JSON-copied
        /// entries, so cards never alias these objects.
        /// </summary>
        private List<ProgramInformation> list;
        private FavoriteManager favoriteManager;
        /// <summary>
        /// Position of the card waiting for the timer to write it. -1 means nothing is pending.
        /// ChangeSelectedProgram and AutoProgramChangeTimerExpired reset it after a write.
        /// </summary>
        private int automaticProgramChangeIndex;
        private Timer autoProgramChangeTimer;

        /// <summary>
        /// Cached from hearingSystem.HILeft and HIRight when a system is attached, and set back to
        /// null on detach.
        /// </summary>
        public IHearingInstrument hiLeft;
        public IHearingInstrument hiRight;

        /// <summary>
        /// One-shot flag. It is set before a UI-initiated write so that the
        /// OnProgramSelectionChanged caused by that write only clears it instead of recomputing
        /// indexes. ChangeSelectedProgram also clears it once the write is done.
        /// </summary>
        public bool DidUISelectPreset
        {
            get;
            set;
        }

        /// <summary>
        /// Assigning a system detaches every handler from the old instruments and programs before
        /// attaching to the new ones. This stops events from the old system from reaching this
        /// manager.
        /// </summary>
        private IHearingSystem HearingSystem
        {
            get
            {
                return hearingSystem;
            }

            set
            {
                DetachFromHearingSystem(hearingSystem);
                hearingSystem = value;
                AttachToHearingSystem(hearingSystem);
            }
        }

        /// <summary>
        /// Position in AvailableProgramDefinitions of the card shown for the right side.
        /// Out-of-range values, including -1, resolve to no card through
        /// GetProgramInformationForIndex. In monaural setups both indexes are kept equal.
        /// </summary>
        public int AvailableIndexRight
        {
            get;
            set;
        }

        public int AvailableIndexLeft
        {
            get;
            set;
        }

        public ProgramInformation AvailableProgramInformationLeft
        {
            get
            {
                return GetProgramInformationForIndex(AvailableIndexLeft);
            }
        }

        public ProgramInformation AvailableProgramInformationRight
        {
            get
            {
                return GetProgramInformationForIndex(AvailableIndexRight);
            }
        }

        /// <summary>
        /// True unless some connected, non-charging instrument runs a non-auto program. With no
        /// connected instruments the result is true. Example: left on auto and right on a manual
        /// program and not charging gives false; the same right side while charging gives true.
        /// </summary>
        public bool IsInAutoProgram
        {
            get
            {
                foreach (var hi in HearingSystem.GetConnectedHearingInstruments())
                {
                    if (hi.GetSelectedProgram().IsAutoProgram == false && hi.BatteryChargerState == HIBatteryChargerState.NotCharging)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Reports the first connected instrument's mix-in state only, and NoMixIn when none is
        /// connected.
        /// </summary>
        public HIMixInState MixInState
        {
            get
            {
                foreach (var hi in HearingSystem.GetConnectedHearingInstruments())
                {
                    return hi.MixInState;
                }
                return HIMixInState.NoMixIn;
            }
        }
               
        public bool IsMixIn
        {
            get
            {
                return HearingSystem.GetConnectedHearingInstruments().Any(x => x.MixInState != HIMixInState.NoMixIn);
            }
        }

        /// <summary>
        /// Needs one connected side in mix-in and another not. With a single connected instrument
        /// it is always false.
        /// </summary>
        public bool IsOnlyOneSideInMixIn
        {
            get
            {
                bool atLeastOneSideInMixIn = HearingSystem.GetConnectedHearingInstruments().Any(x => x.MixInState != HIMixInState.NoMixIn);
                bool noneSideInMixIn = HearingSystem.GetConnectedHearingInstruments().Any(x => x.MixInState == HIMixInState.NoMixIn);
                return atLeastOneSideInMixIn && noneSideInMixIn;
            }
        }

        /// <summary>
        /// Requires at least one connected instrument and that IsHIsCharging reports no charging.
        /// </summary>
        public bool IsHIsConnected
        {
            get
            {
                return HearingSystem.AnyConnectedHearingInstruments() && !HearingSystem.IsHIsCharging();
            }
        }

        /// <summary>
        /// Mirrors the early return in ChangeSelectedProgram: a program can't be chosen while
        /// everything connected runs auto programs.
        /// </summary>
        public bool CanSelectProgram
        {
            get
            {
                return IsHIsConnected && !IsInAutoProgram;
            }
        }

        /// <summary>
        /// Returns the catalog instance itself, not a copy.
        /// </summary>
        public List<ProgramInformation> GetProgramInfoList
        {
            get { return list; }
        }

        /// <summary>
        /// Order matters here. The catalog must be loaded before SetupHearingSystem, because
        /// attaching calls Refresh, which builds cards from GetProgramInfoList. ProgramState and
        /// favoriteManager must exist before then as well.
        /// </summary>
        public ProgramManager()
        {
            AvailableProgramDefinitions = new ObservableCollection<ProgramInformation>();
            ProgramState = new ProgramState(this);
            favoriteManager = Mvx.GetSingleton<FavoriteManager>();

            TopCollectionViewItemClickCommand = new MvxCommand<ProgramInformation>(OnTopItemClick);
            CommonCenterPagedItemChangedCommand = new MvxCommand<int>(OnCommonItemPageChanged);
            UserActivityChangeProgramCommand = new MvxCommand<ProgramInformation>(OnUserActivityChangeProgram);
            StartDraggingCommand = new MvxCommand(StopAutoProgramChangeTimer);
            autoProgramChangeTimer = new Timer(TimeSpan.FromMilliseconds(AutomaticProgramChangeDelay));
            autoProgramChangeTimer.timerExpired += AutoProgramChangeTimerExpired;

            LoadProgramInfoList();
            SetupHearingSystem();
        }

        /// <summary>
        /// The current system is attached directly instead of through the HearingSystem setter, so
        /// no detach runs while hearingSystem is still null. Later model changes go through the
        /// setter and swap subscriptions.
        /// </summary>
        private void SetupHearingSystem()
        {
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            hearingModel.CurrentHearingSystemChanged += (oldHearingSystem, newHearingSystem) =>
            {
                HearingSystem = newHearingSystem;
            };
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
        }

        /// <summary>
        /// Runs at most once: once list is set, later calls return immediately. Any deserialization
        /// failure is rethrown with the original exception as the inner exception.
        /// </summary>
        private void LoadProgramInfoList()
        {
            if (list != null)
            {
                return;
            }
            try
            {
                var json = Brand.programicons;
                list = JsonConvert.DeserializeObject(json,typeof(List<ProgramInformation>)) as List<ProgramInformation>;
            }
            catch(Exception exception)
            {
                throw new Exception("Deserialization crashed - has the ProgramInformation class or the json file been changed ?? ",exception);
            }
        }

        /// <summary>
        /// Generation counter used to debounce AlignUndefinedLastKnownVolumes.
        /// </summary>
        int alignid;

        /// <summary>
        /// Each call takes a new generation, waits 1750 ms and goes on only if no newer call
        /// started in the meantime. Example: calls at 0 ms and 1000 ms get ids 1 and 2; the first
        /// wakes at 1750 ms, sees alignid 2 and does nothing, while the second acts at 2750 ms. It
        /// then fills undefined last-known volumes, which IsSideSilent reads, from the live
        /// instrument volumes and raises ProgramSelectionChanged.
        /// </summary>
        async Task AlignUndefinedLastKnownVolumes()
        {
            var cid = ++alignid;

            await Task.Delay(1750);

            if (cid == alignid)
            {
                foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                {
                    if (hi.GetSelectedProgram().LastKnownMicrophoneVolume.IsUndefined())
                        hi.GetSelectedProgram().LastKnownMicrophoneVolume = hi.MicrophoneVolume;

                    if (hi.GetSelectedProgram().LastKnownDeviceVolume.IsUndefined())
                        hi.GetSelectedProgram().LastKnownDeviceVolume = hi.DeviceVolume;
                }

                ProgramSelectionChanged.Raise(this, EventArgs.Empty);
            }
        }

        public void OnProgramSelectionChanged(SideDidProgramChange sides)
        {
            // Not awaited, so the index reconciliation below runs at once and the volume alignment
            // follows later.
            AlignUndefinedLastKnownVolumes();

            // A change the UI caused itself has already set the indexes, so here the flag is only
            // consumed.
            if (DidUISelectPreset)
            {
                DidUISelectPreset = false;
            }
            else
            {
                // Auto-program cards are removed and added before any index is computed, because
                // the indexes are positions in the list that these steps change.
                RemoveAutoProgramsIfNotSelectedAndAreKnown();
                AddAutoProgramsIfSelectedAndNotKnown();
                if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralLeft)
                {
                    SetSelectedProgramForMonaural(hiLeft);
                }
                else if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralRight)
                {
                    SetSelectedProgramForMonaural(hiRight);
                }
                else if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
                {
                    // Both sides are evaluated before branching so that each side's index is
                    // updated when its program matches a favorite.
                    bool checkLeft = SelectFavoriteIfHIProgramIsAFavorite(hiLeft);
                    bool checkRight = SelectFavoriteIfHIProgramIsAFavorite(hiRight);

                    if (checkRight && checkLeft)
                    {
                        ProgramSelectionChanged.Raise(this, EventArgs.Empty);
                    }
                    else if (!checkRight && !checkLeft)
                    {
                       
                        // Neither side matches a favorite. When one side is disconnected or
                        // charging, only the other side's program is read and its index is copied
                        // over. Example: left charging, right on the card at position 2, so both
                        // indexes become 2.
                        DeselectFavorite(hiLeft, hiRight);
                        if (hiLeft.State != HearingInstrumentState.Connected || hiLeft.BatteryChargerState == HIBatteryChargerState.Charging)
                        {
                            SetAvailableProgramIndex(hiRight);
                            AvailableIndexLeft = AvailableIndexRight;
                        }
                        else if (hiRight.State != HearingInstrumentState.Connected || hiRight.BatteryChargerState == HIBatteryChargerState.Charging)
                        {
                            SetAvailableProgramIndex(hiLeft);
                            AvailableIndexRight = AvailableIndexLeft;
                        }
                        else
                        {
                            SetAvailableProgramIndex(hiLeft);
                            SetAvailableProgramIndex(hiRight);
                        }
                        ProgramSelectionChanged.Raise(this, EventArgs.Empty);
                    }
                    else if (!checkLeft)
                    {
                        // Only the right side matched a favorite, so the left index is taken from
                        // its own program.
                        SetAvailableProgramIndex(hiLeft);
                        ProgramSelectionChanged.Raise(this, EventArgs.Empty);
                    }
                    else if (!checkRight)
                    {
                        SetAvailableProgramIndex(hiRight);
                        ProgramSelectionChanged.Raise(this, EventArgs.Empty);
                    }
                    else
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Points the side's index at the favorite card that matches the instrument's current
        /// settings and returns true. Auto programs never count as favorites. No matching card, or
        /// a side that is neither left nor right, returns false and leaves the indexes unchanged.
        /// </summary>
        public bool SelectFavoriteIfHIProgramIsAFavorite(IHearingInstrument hi)
        {
            if (hi.GetSelectedProgram().IsAutoProgram)
                return false;

            var favorite = favoriteManager.GetFavoriteBasedOnSelectedHIProgram(hi);
            var indexForFavorite = GetIndexForFavorite(favorite);

            if (indexForFavorite > -1)
            {
                if (hi.Side == HearingInstrumentSide.Left)
                {
                    AvailableIndexLeft = indexForFavorite;
                    return true;
                }
                else if (hi.Side == HearingInstrumentSide.Right)
                {
                    AvailableIndexRight = indexForFavorite;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// When no card exists for the instrument's program, the previous index is kept. Any side
        /// other than Left updates the right index.
        /// </summary>
        private void SetAvailableProgramIndex(IHearingInstrument hi)
        {
            int index = GetAvailableProgramIndex(hi.GetSelectedProgram());
            if (index == -1)
                return;

            if (hi.Side == HearingInstrumentSide.Left)
                AvailableIndexLeft = index;
            else
                AvailableIndexRight = index;
        }

        /// <summary>
        /// Matches cards by program Index, and the first match in list order wins. This matters
        /// because favorite cards carry the Index of their base program. A null program or no match
        /// gives -1.
        /// </summary>
        private int GetAvailableProgramIndex(IProgram program)
        {
            if (program == null)
                return -1;
            else
            {
                foreach (var pi in AvailableProgramDefinitions)
                {
                    if (pi.Index == (ushort)program.Index)
                        return AvailableProgramDefinitions.IndexOf(pi);
                }
                return -1;
            }
        }

        /// <summary>
        /// A matching favorite only needs the in-use side mirrored. Otherwise favorites are
        /// deselected, both sides are re-read and the in-use side's index is copied to the other.
        /// </summary>
        private void SetSelectedProgramForMonaural(IHearingInstrument hi)
        {
            if (SelectFavoriteIfHIProgramIsAFavorite(hi))
            {
                AlignAvailableIndexForMonaural();
                ProgramSelectionChanged.Raise(this, EventArgs.Empty);
            }
            else
            {
                DeselectFavorite(hi);
                SetAvailableProgramIndex(hiLeft);
                SetAvailableProgramIndex(hiRight);
                AlignAvailableIndexForMonaural();
                ProgramSelectionChanged.Raise(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The index of the side in use is copied to the unused side. When both sides or neither
        /// are in use, nothing changes.
        /// </summary>
        private void AlignAvailableIndexForMonaural()
        {
            if (hiLeft.IsInUse && !hiRight.IsInUse)
                AvailableIndexRight = AvailableIndexLeft;
            else if (hiRight.IsInUse && !hiLeft.IsInUse)
                AvailableIndexLeft = AvailableIndexRight;
        }

        /// <summary>
        /// The flag is set and the pending paged write cancelled before writing, so the echo from
        /// the instruments is skipped and a stale timer can't overwrite this choice. Use is counted
        /// by the card's EnvironmentId.
        /// </summary>
        private void OnTopItemClick(ProgramInformation listItem)
        {
            DidUISelectPreset = true;
            StopAutoProgramChangeTimer();
            ChangeSelectedProgram(listItem);

            var nudgingManager = Mvx.Resolve<NudgingManager>();
            nudgingManager.IncrementUseCount(listItem.EnvironmentId);
        }

        /// <summary>
        /// Restarting the timer on every page change means a fast swipe across several cards writes
        /// only the last one. Only sides not on an auto program get the new index. Example: left on
        /// auto, right manual, swipe to position 4 sets only AvailableIndexRight to 4.
        /// </summary>
        private void OnCommonItemPageChanged(int itemIndex)
        {
           
            automaticProgramChangeIndex = itemIndex;
            autoProgramChangeTimer?.Restart();
            

            DidUISelectPreset = true;

            
            if (IsHiLeftOnlyAutoProgram())
                AvailableIndexRight = automaticProgramChangeIndex = itemIndex;
            else if (IsHiRightOnlyAutoProgram())
                AvailableIndexLeft = automaticProgramChangeIndex = itemIndex;
            else
                AvailableIndexLeft = AvailableIndexRight = automaticProgramChangeIndex = itemIndex;

            // Previews the card without writing. ChangeSelectedProgram then returns before
            // clearing DidUISelectPreset or the pending index, so the timer can still write the
            // card later. The indexer throws ArgumentOutOfRangeException for an invalid itemIndex.
            ChangeSelectedProgram(AvailableProgramDefinitions[itemIndex], false);
        }

        private void OnUserActivityChangeProgram(ProgramInformation programInformation)
        {
            DidUISelectPreset = true;
            StopAutoProgramChangeTimer();
            ChangeSelectedProgram(programInformation);
        }

        /// <summary>
        /// Unlike OnTopItemClick, this leaves the auto-change timer running.
        /// </summary>
        private void OnCommonItemClick(ProgramInformation listItem)
        {
            DidUISelectPreset = true;
            ChangeSelectedProgram(listItem);
        }

        /// <summary>
        /// Does nothing while IsInAutoProgram holds. Otherwise it updates the indexes and, when
        /// writeToHearingInstrument is true, applies the favorite or writes the program index to
        /// the instruments, then re-reads the indexes.
        /// </summary>
        public void ChangeSelectedProgram(ProgramInformation programInformation, bool writeToHearingInstrument = true)
        {
            // Exclude all programs that are auto program changing
            if (IsInAutoProgram)
                return;

            // The argument may be a copy, so the card in the current list is found by Index,
            // EnvironmentId and the same Favorite. If nothing matches, systemPI is null, IndexOf
            // returns -1 and the affected indexes resolve to no card.
            var systemPI = AvailableProgramDefinitions.FirstOrDefault(prog => prog.Index == programInformation.Index && prog.EnvironmentId == programInformation.EnvironmentId && prog.Favorite == programInformation.Favorite);
            // If only one hi is in manual program and the other is in auto program
            if (hiLeft.GetSelectedProgram().IsAutoProgram && !hiRight.GetSelectedProgram().IsAutoProgram)
            {
                // Only the right side is on a manual program, so only its index moves. In a
                // right-only fitting the left index is mirrored so both sides agree.
                automaticProgramChangeIndex = AvailableIndexRight = AvailableProgramDefinitions.IndexOf(systemPI);
                if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralRight)
                    AvailableIndexLeft = AvailableIndexRight;
            }
            else if (!hiLeft.GetSelectedProgram().IsAutoProgram && hiRight.GetSelectedProgram().IsAutoProgram)
            {
                automaticProgramChangeIndex = AvailableIndexLeft = AvailableProgramDefinitions.IndexOf(systemPI);
                if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralLeft)
                    AvailableIndexRight = AvailableIndexLeft;
            }
            else  // If both hi are in automatic program or if no hi are in automatic program
            {
                automaticProgramChangeIndex = AvailableIndexRight = AvailableIndexLeft = AvailableProgramDefinitions.IndexOf(systemPI);
            }

            // Preview path: listeners are told nothing was written, and the pending index stays
            // set for AutoProgramChangeTimerExpired.
            if (!writeToHearingInstrument)
            {
                ProgramSelectionChanged.Raise(this, new WriteToHearingInstrumentEventArgs(writeToHearingInstrument));
                return;
            }

            // A favorite card is applied through FavoriteManager. A system card writes its program
            // index, deselects favorites and then re-reads the indexes from what the instruments
            // report.
            if (programInformation.Favorite != null)
                favoriteManager.ApplyFavorite(programInformation.Favorite);
            else
            {
                hearingSystem.SetSelectedProgramIndex((ProgramIndex)programInformation.Index, false);
                DeselectFavorite(hiLeft, hiRight);
                ReadjustIndexesAfterWritingToInstruments();
            }
            // Clearing the pending index after a real write keeps a timer that is still running
            // from writing the same card a second time.
            automaticProgramChangeIndex = -1;
            ProgramSelectionChanged.Raise(this, new WriteToHearingInstrumentEventArgs(writeToHearingInstrument));
            DidUISelectPreset = false;
        }

        /// <summary>
        /// Replaces the UI's guessed indexes with the cards matching the programs the instruments
        /// now report. Monaural fittings copy the fitted side to both. Any other configuration
        /// leaves the indexes as they are.
        /// </summary>
        private void ReadjustIndexesAfterWritingToInstruments()
        {
            switch (hearingSystem.GetHearingSystemConfiguration())
            {
                case HearingSystemConfiguration.Binaural:
                    {
                        AvailableIndexLeft = GetAvailableProgramIndex(hearingSystem.HILeft.GetSelectedProgram());
                        AvailableIndexRight = GetAvailableProgramIndex(hearingSystem.HIRight.GetSelectedProgram());
                        break;
                    }
                case HearingSystemConfiguration.MonauralLeft:
                    {
                        AvailableIndexLeft = AvailableIndexRight = GetAvailableProgramIndex(hearingSystem.HILeft.GetSelectedProgram());
                        break;
                    }
                case HearingSystemConfiguration.MonauralRight:
                    {
                        AvailableIndexLeft = AvailableIndexRight = GetAvailableProgramIndex(hearingSystem.HIRight.GetSelectedProgram());
                        break;
                    }
            }
        }

        /// <summary>
        /// Follows the same path as tapping a top card, including the nudging use count.
        /// </summary>
        public void SelectFavoriteOnRegionChange(ProgramInformation listItem)
        {
            OnTopItemClick(listItem);
        }

        public ProgramInformation GetProgramInformationForIndex(int index)
        {
            // Returns null instead of throwing for -1 or any stale index.
            return AvailableIndexInRange(index) ? AvailableProgramDefinitions[index] : null;
        }

        private bool AvailableIndexInRange(int index)
        {
            return AvailableProgramDefinitions != null && index >= 0 && index < AvailableProgramDefinitions.Count;
        }

        public int GetIndexForProgramInformation(ProgramInformation pi)
        {
            // Returns -1 when the card isn't in the list.
            return AvailableProgramDefinitions?.IndexOf(pi) ?? -1;
        }
        /// <summary>
        /// Looks up the favorite's card by Id, not by reference, so a Favorite instance that
        /// differs from the one stored on the card still resolves. A null favorite or no card gives
        /// -1.
        /// </summary>
        private int GetIndexForFavorite(Favorite favorite)
        {
            if (favorite != null)
            {
                var datafavorite = FindProgramInformationFavorite(favorite.Id);
                if (datafavorite != null)
                    return GetIndexForProgramInformation(datafavorite);
            }
            return -1;
        }

        /// <summary>
        /// Favorite cards show their friendly name, system cards the instrument's name. Null gives
        /// an empty string.
        /// </summary>
        public string GetProgramInformationName(ProgramInformation pi)
        {
            if (pi == null)
                return string.Empty;
            return IsFavorite(pi) ? pi.Favorite.FriendlyName : pi.NameHi;
        }
        
        /// <summary>
        /// The same card on both sides shows one name, two different cards show "A | B", and when
        /// only one side resolves to a card its name is shown. No card on either side gives an
        /// empty string.
        /// </summary>
        public string ProgramName
        {
            get
            {
                var pi_left = GetProgramInformationForIndex(AvailableIndexLeft);
                var pi_right = GetProgramInformationForIndex(AvailableIndexRight);

                if (pi_left == pi_right)
                {
                    if (pi_left == null)
                        return "";
                    return pi_left.NameHi == pi_right.NameHi ? pi_left.NameHi : string.Format("{0} | {1}", pi_left.NameHi, pi_right.NameHi);
                }
                else if ((pi_left != null) && (pi_right != null))
                    return string.Format("{0} | {1}", pi_left.NameHi, pi_right.NameHi);
                else if (pi_left != null)
                    return pi_left.NameHi;
                else if (pi_right != null)
                    return pi_right.NameHi;
                else
                    return "";
            }
        }

        /// <summary>
        /// False unless the system is fully connected. Then it is true only if every connected
        /// instrument's selected program is a manual program.
        /// </summary>
        public bool IsInManualProgram()
        {
            if (hearingSystem.HearingSystemFullyConnected())
            {
                // Checks if all selected programs are manual programs.
                var isInManualProgram = true;
                var hearingInstruments = hearingSystem.GetConnectedHearingInstruments();
                foreach (var hi in hearingInstruments)
                {
                    isInManualProgram = isInManualProgram && hi.GetSelectedProgram().IsManualProgram;
                }
                return isInManualProgram;
            }
            return false;
        }

        /// <summary>
        /// Decided from the card alone: Index at most 3 and not a favorite. Example: a system card
        /// with Index 2 is manual, but a favorite card built on Index 2 is not.
        /// </summary>
        public bool IsManualProgram(ProgramInformation pi)
        {
            return (pi.Index <= 3) && !IsFavorite(pi);
        }

        /// <summary>
        /// Uses a fixed set of catalog indexes, and favorite cards are never counted.
        /// </summary>
        public bool IsStreamerProgram(ProgramInformation pi)
        {
            return (pi.Index == 6 || pi.Index == 7 || pi.Index == 8) && !IsFavorite(pi);
        }

        /// <summary>
        /// Uses a fixed set of catalog indexes, and favorite cards are never counted.
        /// </summary>
        public bool IsAutoProgram(ProgramInformation pi)
        {
            return (pi.Index == 5 || pi.Index == 10 || pi.Index == 9) && !IsFavorite(pi);
        }

        public bool IsProgramInformationSelected(ProgramInformation pi)
        {
            // Resolves the card to its position first, so a card not in the list becomes -1 and
            // matches only when the indexes are -1 as well.
            return IsIndexSelected(GetIndexForProgramInformation(pi));
        }

        /// <summary>
        /// For Both, charging counts as not connected. For a single side only the State is checked.
        /// </summary>
        public bool IsConnected(ProgramSide programSide = ProgramSide.Both)
        {
            if (programSide == ProgramSide.Both)
                return IsHIsConnected;

            if (programSide == ProgramSide.Left)
                return hearingSystem.HILeft != null && hearingSystem.HILeft.State == HearingInstrumentState.Connected;

            if (programSide == ProgramSide.Right)
                return hearingSystem.HIRight != null && hearingSystem.HIRight.State == HearingInstrumentState.Connected;

            return false;
        }

        /// <summary>
        /// System cards, and the favorite card that is selected while no paged write is pending,
        /// read the instruments' last-known volumes. Other favorite cards read the volumes stored
        /// in the favorite. Example: a favorite with both microphones muted whose program
        /// HasDevice, with device left muted and right not, returns false for Both.
        /// </summary>
        public bool IsMuted(ProgramInformation pi, ProgramSide programSide = ProgramSide.Both)
        {
            if (pi.Favorite == null || (automaticProgramChangeIndex == -1 && IsProgramInformationSelected(pi)))
            {
                // Both is muted only if every connected instrument is silent for this program, so
                // with none connected it returns true.
                if (programSide == ProgramSide.Both)
                {
                    foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                    {
                        var program = hi.AllPrograms[(ushort)pi.Index];
                        if (IsSideSilent(hi, program) == false)
                            return false;
                    }
                    return true;
                }
                if (programSide == ProgramSide.Left)
                    return IsSideSilent(hiLeft, hiLeft.AllPrograms[(ushort)pi.Index]);
                if (programSide == ProgramSide.Right)
                    return IsSideSilent(hiRight, hiRight.AllPrograms[(ushort)pi.Index]);
            }
            else
            {
                var fav = pi.Favorite;
                if (fav != null)
                {
                    if (programSide == ProgramSide.Both)
                    {
                        // The device volume is consulted only when the microphones are muted and
                        // the program has a device, and then it decides the result.
                        var isMuted = fav.MicrophoneVolumeLeft.Muted && fav.MicrophoneVolumeRight.Muted;

                        if (isMuted)
                        {
                            var program = GetProgramFromHI((ProgramIndex)fav.ProgramIndex);
                            if (program != null && program.HasDevice)
                                isMuted = fav.DeviceVolumeLeft.Muted && fav.DeviceVolumeRight.Muted;
                        }

                        return isMuted;
                    }
                    if (programSide == ProgramSide.Left)
                    {
                        var isMuted = fav.MicrophoneVolumeLeft.Muted;
                        if (isMuted)
                        {
                            var program = GetProgramFromHI((ProgramIndex)fav.ProgramIndex);
                            if (program != null && program.HasDevice)
                                isMuted = fav.DeviceVolumeLeft.Muted;
                        }

                        return isMuted;
                    }
                    if (programSide == ProgramSide.Right)
                    {
                        var isMuted = fav.MicrophoneVolumeRight.Muted;
                        if (isMuted)
                        {
                            var program = GetProgramFromHI((ProgramIndex)fav.ProgramIndex);
                            if (program != null && program.HasDevice)
                                isMuted = fav.DeviceVolumeRight.Muted;
                        }

                        return isMuted;
                    }
                }
            }

            // Reached for a side value other than the three handled, and counted as muted.
            return true;
        }
       
        /// <summary>
        /// A side that isn't connected counts as silent. A connected side is silent only when its
        /// microphone volume is muted and, if the program has a device, its device volume is muted
        /// as well.
        /// </summary>
        protected bool IsSideSilent(IHearingInstrument hi, IProgram program)
        {
            if (hi.State == HearingInstrumentState.Connected)
            {
                if (program.HasDevice && !program.LastKnownDeviceVolume.Muted)
                    return false;
                if (!program.LastKnownMicrophoneVolume.Muted)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// When both connected binaural sides show different cards, a match on either side counts
        /// as selected. Otherwise both must match. Example: left 1 and right 3 selects 1 and 3;
        /// with both on 2, only 2 is selected.
        /// </summary>
        public bool IsIndexSelected(int newSelectedIndex)
        {
            if (IsHiInTwoDifferentPrograms())
            {
                if (IsOneOfHIInAutoProgram())
                    if (newSelectedIndex == AvailableIndexLeft || newSelectedIndex == AvailableIndexRight)
                        return true;

                return newSelectedIndex == AvailableIndexLeft || newSelectedIndex == AvailableIndexRight;
            }
            return newSelectedIndex == AvailableIndexLeft && newSelectedIndex == AvailableIndexRight;
        }

        public bool IsFavorite(ProgramInformation pi)
        {
            return pi.Favorite != null;
        }

        /// <summary>
        /// The same card on both sides gives its favorite, and a card on only one side gives that
        /// side's favorite. Two different cards give null, so mixed selections never count as being
        /// in a favorite.
        /// </summary>
        public Favorite Favorite
        {
            get
            {
                var pi_left = GetProgramInformationForIndex(AvailableIndexLeft);
                var pi_right = GetProgramInformationForIndex(AvailableIndexRight);

                if (pi_left == pi_right)
                {
                    if (pi_left != null)
                        return pi_left.Favorite;
                }
                else
                {
                    if (pi_left != null && pi_right == null)
                    {
                        return pi_left.Favorite;
                    }
                    if (pi_left == null && pi_right != null)
                    {
                        return pi_right.Favorite;
                    }
                }

                return null;

            }
        }
        
        public bool IsInFavorite
        {
            get
            {
                return Favorite != null;
            }
        }

        /// <summary>
        /// Only the sides the fitting uses are checked. An unrecognized configuration returns
        /// false.
        /// </summary>
        public bool IsOneOfHIInAutoProgram()
        {
            switch (HearingSystem.GetHearingSystemConfiguration())
            {
                case HearingSystemConfiguration.Binaural:
                    return hiLeft.GetSelectedProgram().IsAutoProgram || hiRight.GetSelectedProgram().IsAutoProgram;
                case HearingSystemConfiguration.MonauralLeft:
                    return hiLeft.GetSelectedProgram().IsAutoProgram;
                case HearingSystemConfiguration.MonauralRight:
                    return hiRight.GetSelectedProgram().IsAutoProgram;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks both instruments regardless of the configuration.
        /// </summary>
        public bool IsHiLeftOnlyAutoProgram()
        {
            return hiLeft.GetSelectedProgram().IsAutoProgram == true && hiRight.GetSelectedProgram().IsAutoProgram == false;
        }

        public bool IsHiRightOnlyAutoProgram()
        {
            return hiRight.GetSelectedProgram().IsAutoProgram == true && hiLeft.GetSelectedProgram().IsAutoProgram == false;
        }

        /// <summary>
        /// True only for a binaural fitting whose instruments are all connected and whose two
        /// indexes differ.
        /// </summary>
        public bool IsHiInTwoDifferentPrograms()
        {
            if (HearingSystem == null)
                return false;

            if (HearingSystem.GetHearingSystemConfiguration() != HearingSystemConfiguration.Binaural)
                return false;

            foreach (var hi in hearingSystem.HearingInstruments)
            {
                if (!(hi.State == HearingInstrumentState.Connected))
                    return false;
            }
            return AvailableIndexLeft != AvailableIndexRight;
        }

        public bool IsInDifferentAutoPrograms
        {
            get
            {
                if (IsHiInTwoDifferentPrograms() == false)
                    return false;

                return hiLeft.GetSelectedProgram().IsAutoProgram == true && hiRight.GetSelectedProgram().IsAutoProgram == true;
            }
        }

        /// <summary>
        /// True while any connected instrument reports a program change that hasn't finished.
        /// </summary>
        public bool IsProgramChangeOngoing
        {
            get
            {
                foreach (var hi in hearingSystem.GetConnectedHearingInstruments())
                    if (hi.OngoingProgramChange) return true;
                return false;
            }
        }

        public ProgramInformation GetProgram(ProgramIndex programindex)
        {
            // Returns the first card with that index, which may be a favorite card when no system
            // card exists for it.
            return AvailableProgramDefinitions.FirstOrDefault(x => x.Index == (ushort)programindex);
        }

        /// <summary>
        /// Reads from the single instrument that GetPairedHearingInstrument returns. Null when no
        /// system is attached or none is paired.
        /// </summary>
        public IProgram GetProgramFromHI(ProgramIndex programIndex)
        {
            if (HearingSystem == null)
                return null;

            var hi = HearingSystem.GetPairedHearingInstrument();
            if (hi == null)
                return null;

            var program = hi.GetProgramForIndex(programIndex);
            return program;
        }

        /// <summary>
        /// True if any in-use instrument has a program at this index marked as auto.
        /// </summary>
        public bool IsProgramAutoProgram(ProgramInformation pi)
        {
            foreach(var hi in hearingSystem.HearingInstruments)
            {
                var program = hi.GetProgramForIndex((ProgramIndex)pi.Index);
                if (hi.IsInUse && program != null && program.IsAutoProgram)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first in-use instrument that has the program decides. Later instruments are not
        /// checked.
        /// </summary>
        public bool IsTSGEnabled(ProgramInformation pi)
        {
            foreach (var hi in hearingSystem.HearingInstruments)
            {
                var program = hi.GetProgramForIndex((ProgramIndex)pi.Index);
                if (hi.IsInUse && program != null)
                {
                    return program.RequiredNoiseWithSoundVariationTinnitusManagerFeaturesEnabled() || program.RequiredNatucyveZosTinnitusManagerFeaturesEnabled();
                }
            }
            return false;
        }

        public string GetProgramName(ProgramIndex programindex)
        {
            return AvailableProgramDefinitions.FirstOrDefault(x => x.Index == (ushort)programindex).NameHi;
        }

        /// <summary>
        /// Uses the instrument GetHearingInstrumentWithBestAvailableState picks, so one side
        /// answers for the whole system.
        /// </summary>
        public uint GetCurrentSelectedEnvironmentID()
        {
            var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
            var program = hi.GetSelectedProgram();
            return program.UnifiedEnvironmentId;
        }

        public ProgramIndex? GetCurrentSelectedProgramIndex()
        {
            var program = GetCurrentSelectedProgram();
            if (program != null)
                return program.Index;
            return null;
        }

        /// <summary>
        /// Returns null only when no system is attached.
        /// </summary>
        public IProgram GetCurrentSelectedProgram()
        {
            if (hearingSystem != null)
            {
                var hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
                var program = hi.GetSelectedProgram();
                return program;
            }
            return null;
        }

        /// <summary>
        /// Auto cards to drop are gathered first, keyed by program index so that several matching
        /// conditions count once, and removed afterwards, because removing inside the Where would
        /// change the collection being enumerated. Binaural: drop when both sides have the program
        /// fitted but neither selects it, or when a disconnected side still reports it selected
        /// while the other side selects something else. Monaural: drop when the fitted side has it
        /// but doesn't select it.
        /// </summary>
        private void RemoveAutoProgramsIfNotSelectedAndAreKnown()
        {
            var filtered = new Dictionary<ProgramIndex, ProgramInformation>();
            foreach (var pi in AvailableProgramDefinitions.Where(x => IsAutoProgram(x)))
            {
                var hiPLeft = hiLeft.FittedPrograms.FirstOrDefault( x => (int)x.Index == pi.Index);
                var hiPRight = hiRight.FittedPrograms.FirstOrDefault( x => (int)x.Index == pi.Index);

                if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
                {
                    if (
                        hiPLeft != null
                        && hiPLeft.Index != hiLeft.SelectedProgramIndex
                        && hiPLeft.IsAutoProgram
                        &&
                        hiPRight != null
                        && hiPRight.Index != hiRight.SelectedProgramIndex
                        && hiPRight.IsAutoProgram
                        )
                    {
                        filtered[(ProgramIndex)pi.Index] = pi;
                    }
                    if (
                        hiPLeft != null
                        && hiLeft.State != HearingInstrumentState.Connected
                        && hiLeft.SelectedProgramIndex == hiPLeft.Index
                        && hiPLeft.IsAutoProgram
                        && hiLeft.SelectedProgramIndex != hiRight.SelectedProgramIndex
                        )
                    {
                        filtered[(ProgramIndex)pi.Index] = pi;
                    }

                    if (
                        hiPRight != null
                        && hiRight.State != HearingInstrumentState.Connected
                        && hiRight.SelectedProgramIndex == hiPRight.Index
                        && hiPRight.IsAutoProgram
                        && hiRight.SelectedProgramIndex != hiLeft.SelectedProgramIndex
                        )
                    {
                        filtered[(ProgramIndex)pi.Index] = pi;
                    }
                }
                else if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralLeft && hiPLeft != null && hiPLeft.Index != hiLeft.SelectedProgramIndex && hiPLeft.IsAutoProgram)
                {
                    filtered[(ProgramIndex)pi.Index] = pi;
                }
                else if (HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.MonauralRight && hiPRight != null && hiPRight.Index != hiRight.SelectedProgramIndex && hiPRight.IsAutoProgram)
                {
                    filtered[(ProgramIndex)pi.Index] = pi;
                }
            }

            foreach (var pi in filtered.Values)
            {
                AvailableProgramDefinitions.Remove(pi);
            }
        }

        /// <summary>
        /// Runs only when a side in use is on an auto program. Left is always tried. Since
        /// &amp;&amp; binds tighter than ||, right is tried when its selected program differs from
        /// left's, or when left is disconnected and right connected.
        /// </summary>
        private void AddAutoProgramsIfSelectedAndNotKnown()
        {
            if (IsOneOfHIInAutoProgram())
            {
                var programInfoList = GetProgramInfoList;

                AddAutoProgramFromHi(hiLeft, programInfoList);
                if (hiLeft.GetSelectedProgram().Index != hiRight.GetSelectedProgram().Index || hiLeft.State != HearingInstrumentState.Connected && hiRight.State == HearingInstrumentState.Connected)
                    AddAutoProgramFromHi(hiRight, programInfoList);
            }
        }

        /// <summary>
        /// Only the auto program that the instrument selects is added, and only if no card has its
        /// index yet and the instrument is connected. It goes right after the card of the
        /// instrument's last manual program, or at position 0 when that card isn't found, because
        /// IndexOf then returns -1.
        /// </summary>
        private void AddAutoProgramFromHi(IHearingInstrument hi, List<ProgramInformation> programInfoList)
        {
            foreach (var program in hi.AvailablePrograms.Where(p => p.IsAutoProgram))
            {
                if (program.Index == hi.SelectedProgramIndex && AvailableProgramDefinitions.All(x => x.Index != (int)program.Index) && hi.State == HearingInstrumentState.Connected)
                {
                    var pi = GetProgram(programInfoList, program);
                    UpdateProgramNameIfIPhone(pi);
                    var lastManualProgram = hi.AvailablePrograms.LastOrDefault(p => p.IsManualProgram);
                    var previousProgram = AvailableProgramDefinitions.FirstOrDefault(p => p.Index == (ushort)lastManualProgram.Index);
                    var index = AvailableProgramDefinitions.IndexOf(previousProgram) + 1;
                    AvailableProgramDefinitions.Insert(index, pi);
                }
            }
        }

        /// <summary>
        /// Dispatches instrument changes by property name. A state change rebuilds everything. A
        /// program change is handled only once OngoingProgramChange turns false, meaning the switch
        /// has finished. A mix-in change goes the same way, and a new program list merges programs.
        /// </summary>
        private void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;

            switch (e.PropertyName)
            {
                case "State":
                    Refresh();
                    break;
                case "OngoingProgramChange":
                    {
                        if (hi.OngoingProgramChange == false)
                        {
                            HandleProgramChanged(hi);
                        }
                        break;
                    }
                case "MixInState":
                    {
                        HandleProgramChanged(hi);
                        break;
                    }
                case "AvailablePrograms":
                    {
                        UpdateAvailabelPrograms(hi);
                        break;
                    }
                default:
                    break;
            }
        }

        internal void HandleProgramChanged(IHearingInstrument hi)
        {
            ProgramState.ProgramChangeState.TransitionToNextState(this, hi.Side);
        }

        /// <summary>
        /// Runs when the list holds more cards than this instrument has manual and streaming
        /// programs. A card whose index no paired instrument offers is removed, and this side's
        /// index falls back to the other side's (binaural) or to 0. The loop walks a ToList
        /// snapshot, so removing from the live collection is allowed.
        /// </summary>
        private void UpdateAvailabelPrograms(IHearingInstrument hi)
        {
            if(AvailableProgramDefinitions.Count > hi.AvailablePrograms.Count(x => x.IsStreamingProgram || x.IsManualProgram))
            { 
                var toRemoveList = AvailableProgramDefinitions.ToList();
                // Check if pi is contained in the paired hearing instruments
                foreach (var item in toRemoveList)
                {
                    var inPairedHearingInstruments = false;
                    foreach (var aHi in hearingSystem.GetPairedHearingInstruments())
                    {
                        inPairedHearingInstruments |= aHi.AvailablePrograms.Any(x => (int) x.Index == item.Index);
                    }
                    if (!inPairedHearingInstruments)
                    {
                        AvailableProgramDefinitions.Remove(item);
                        var stereo = hearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural;
                        if (hi.Side == HearingInstrumentSide.Left)
                            AvailableIndexLeft = stereo ? AvailableIndexRight : 0;
                        else
                            AvailableIndexRight = stereo ? AvailableIndexLeft : 0;
                    }
                }
            }
            // Merges the instrument's current programs into the live list and reruns the selection
            // logic on the result.
            LoadProgramsIfHIIsInUse(hi, AvailableProgramDefinitions);
            OnProgramSelectionChanged(SideDidProgramChange.None);
        }

        /// <summary>
        /// Skips loading only when the instrument is NotUsed and also not in the NotCharging state.
        /// </summary>
        internal void LoadProgramsIfHIIsInUse(IHearingInstrument hi, ObservableCollection<ProgramInformation> programInformations)
        {
            if (hi == null) return;
            if(hi.State != HearingInstrumentState.NotUsed || hi.BatteryChargerState == HIBatteryChargerState.NotCharging)
                LoadPrograms(hi, programInformations);
        }

        /// <summary>
        /// Only Name changes matter; the expression resolves the property name, so a rename of the
        /// property keeps the check in step.
        /// </summary>
        private void ProgramPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var program = sender as IProgram;

            if (e.PropertyName == PropertyUtility.GetPropertyName<string>(() => program.Name))
            {
                UpdateProperty(program, e);
            }
        }

        /// <summary>
        /// The new name goes to the first card with the program's index and the index-9 name
        /// override is reapplied. Assigning the item back to its own position makes the
        /// ObservableCollection raise a Replace, so bound views refresh.
        /// </summary>
        private void UpdateProperty(IProgram program, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == PropertyUtility.GetPropertyName<string>(() => program.Name))
            {
                foreach (var temp in AvailableProgramDefinitions)
                {
                    if (temp.Index == (ushort)program.Index)
                    {
                        temp.NameHi = program.Name;
                        int index = AvailableProgramDefinitions.IndexOf(temp);
                        UpdateProgramNameIfIPhone(temp);
                        AvailableProgramDefinitions[index] = temp;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here: the field is set before HearingSystemChanged, the instruments are
        /// cached and every instrument and program is subscribed to, and only then does Refresh
        /// run, since it reads hiLeft and hiRight.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;

            HearingSystemChanged.Raise(this, EventArgs.Empty);

            hiLeft = hearingSystem.HILeft;
            ((INotifyPropertyChanged)hiLeft).PropertyChanged += HiPropertyChanged;
                        
            foreach (var program in hiLeft.AllPrograms)
            {
                ((INotifyPropertyChanged)program).PropertyChanged += ProgramPropertyChanged;
            }

            hiRight = hearingSystem.HIRight;
            ((INotifyPropertyChanged)hiRight).PropertyChanged += HiPropertyChanged;

            foreach (var program in hiRight.AllPrograms)
            {
                ((INotifyPropertyChanged)program).PropertyChanged += ProgramPropertyChanged;
            }

            if (hearingSystem.AnyEnabledHighLevelTinnitusManagerFeaturesForStdFeaturesPrograms())
                TrackHelper.SetCostumerDimension("Enabled", UserDimension.TSGState);
            else
                TrackHelper.SetCostumerDimension("Disabled", UserDimension.TSGState);
            
            Refresh();
        }

        /// <summary>
        /// Undoes each subscription made by AttachToHearingSystem. Without this the old instruments
        /// would keep calling into this manager after a switch.
        /// </summary>
        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            ((INotifyPropertyChanged)oldHearingSystem.HILeft).PropertyChanged -= HiPropertyChanged;
            foreach (var program in oldHearingSystem.HILeft.AllPrograms)
            {
                ((INotifyPropertyChanged)program).PropertyChanged -= ProgramPropertyChanged;
            }
            ((INotifyPropertyChanged)oldHearingSystem.HIRight).PropertyChanged -= HiPropertyChanged;
            foreach (var program in oldHearingSystem.HIRight.AllPrograms)
            {
                ((INotifyPropertyChanged)program).PropertyChanged -= ProgramPropertyChanged;
            }
            hiLeft = null;
            hiRight = null;
            hearingSystem = null;
        }

        /// <summary>
        /// The pending paged write is cancelled because the card positions may change. Selection is
        /// reconciled only if at least one side is connected. Example: left connected and right not
        /// gives side Left, so OnProgramSelectionChanged runs.
        /// </summary>
        private void Refresh()
        {
            StopAutoProgramChangeTimer();
            ClearAndLoadPrograms();

            var side = SideDidProgramChange.None;
            side |= (hiLeft.State == HearingInstrumentState.Connected) ? SideDidProgramChange.Left : SideDidProgramChange.None;
            side |= (hiRight.State == HearingInstrumentState.Connected) ? SideDidProgramChange.Right : SideDidProgramChange.None;
            if (side != SideDidProgramChange.None)
                OnProgramSelectionChanged(side);
        }

        /// <summary>
        /// Builds a fresh list from both instruments. The list is replaced and the event raised
        /// only if the content differs, so an unchanged rebuild keeps the same instance and raises
        /// nothing.
        /// </summary>
        internal void ClearAndLoadPrograms()
        {
            var programDefinitions = new ObservableCollection<ProgramInformation>();

            LoadProgramsIfHIIsInUse(hiLeft, programDefinitions);
            LoadProgramsIfHIIsInUse(hiRight, programDefinitions);
            if (!IsCollectionEqual(AvailableProgramDefinitions, programDefinitions))
            {
                foreach (var item in programDefinitions)
                {
                    UpdateProgramNameIfIPhone(item);
                }
                AvailableProgramDefinitions = programDefinitions;
                AvailableProgramCollectionChanged.Raise(this);
            }
        }

        /// <summary>
        /// Equal when both are the same instance, or when they have the same count and pairwise
        /// Equals in order. That uses whatever Equals ProgramInformation defines, which is
        /// reference equality unless overridden.
        /// </summary>
        private bool IsCollectionEqual<T>(ObservableCollection<T> c1, ObservableCollection<T> c2)
        {
            if (c1 == c2)
                return true;
            else
            {
                if (c1 != null && c2 != null)
                {
                    if (c1.Count == c2.Count)
                    {
                        for (var i = 0; i < c1.Count; i++)
                        {
                            if (!c1[i].Equals(c2[i]))
                                return false;
                        }
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Merges one instrument's manual and streaming programs into the given list, skipping
        /// indexes already held by non-favorite cards, so calling it for left and then right gives
        /// the union. Favorites not yet present by Id are appended, and tracking values are
        /// updated.
        /// </summary>
        public void LoadPrograms(IHearingInstrument hi, ObservableCollection<ProgramInformation> programDefinitions)
        {
            var programInfoList = GetProgramInfoList;
            foreach (var program in hi.AvailablePrograms.Where(p => p.IsManualProgram || p.IsStreamingProgram))
            {
                var proginfo = GetProgram(programInfoList, program);

                if (proginfo != null && AvailableProgramsContainsObject(programDefinitions.Where(p => !IsFavorite(p)), program) == false)
                {
                    // The insert position defaults to 0. The two lookups find the last system card
                    // already in the list that matches one of this instrument's manual (or
                    // streaming) program indexes.
                    int position = 0;
                    var lastProgramInfoWithIdenticalManualName = programDefinitions.LastOrDefault(p => hi.AvailablePrograms.Where(x => x.IsManualProgram).Any(hiP => (ushort)hiP.Index == p.Index && !IsFavorite(p)));
                    var lastProgramInfoWithIdenticalStreamerName = programDefinitions.LastOrDefault(p => hi.AvailablePrograms.Where(x => x.IsStreamingProgram).Any(hiP => (ushort)hiP.Index == p.Index && !IsFavorite(p)));

                    if (IsManualProgram(proginfo))
                    {
                        // First manual card: placed after as many positions as there are system
                        // streamer cards. Later ones go before the first manual card with a higher
                        // Index, or after the last matching one. Example: with manual cards 1 and
                        // 3 listed, inserting 2 goes before 3 at position 1.
                        if (lastProgramInfoWithIdenticalManualName == null)
                            position = programDefinitions.Count(p => !IsFavorite(p) && IsStreamerProgram(p));
                        else if (lastProgramInfoWithIdenticalManualName != null)
                        {
                            var nextElement = programDefinitions.FirstOrDefault(x => IsManualProgram(x) && x.Index > proginfo.Index);
                            if (nextElement != null)
                                position = programDefinitions.IndexOf(nextElement);
                            else
                                position = programDefinitions.IndexOf(lastProgramInfoWithIdenticalManualName) + 1;
                        }
                    }
                    else if (IsStreamerProgram(proginfo))
                    {
                        // A streamer with nothing matching yet goes after the non-favorite,
                        // non-streamer cards. If only manual cards match, it follows the last of
                        // them. Otherwise it keeps ascending order among streamer cards.
                        if (lastProgramInfoWithIdenticalManualName == null && lastProgramInfoWithIdenticalStreamerName == null)
                            position = programDefinitions.Count(p => !IsFavorite(p) && !IsStreamerProgram(p));
                        else if (lastProgramInfoWithIdenticalManualName != null && lastProgramInfoWithIdenticalStreamerName == null)
                        {
                            position = programDefinitions.IndexOf(lastProgramInfoWithIdenticalManualName) + 1;
                        }
                        else if (lastProgramInfoWithIdenticalStreamerName != null)
                        {
                            var nextElement = programDefinitions.FirstOrDefault(x => IsStreamerProgram(x) && x.Index > proginfo.Index);
                            if (nextElement != null)
                                position = programDefinitions.IndexOf(nextElement);
                            else
                                position = programDefinitions.IndexOf(lastProgramInfoWithIdenticalStreamerName) + 1;
                        }
                    }
                    programDefinitions.Insert(position, proginfo);
                }
               
            }
            var favorites = favoriteManager.Favorites;

            foreach (var favorite in favorites)
            {
                var program = CreateProgramInformationFromFavorite(favorite);
                if (programDefinitions.Where(IsFavorite).All(x => x.Favorite.Id != program.Favorite.Id))
                    programDefinitions.Add(program);
                // Sits inside the loop but sends the same total count on every pass.
                TrackHelper.SetUserProfile(favorites.Count.ToString(), "Number of Favorites");
            }

            var systemManual = programDefinitions.Count(p => !IsFavorite(p));
            TrackHelper.SetCostumerDimension(systemManual.ToString(), UserDimension.SystemSize);
            var numberOfTSGEnabled = programDefinitions.Count(IsTSGEnabled);
            TrackHelper.SetUserProfile(numberOfTSGEnabled.ToString(), "Number of TSG enabled programs");

            // Removing before adding keeps exactly one subscription no matter how often
            // LoadPrograms runs.
            favorites.CollectionChanged -= OnFavoritesCollectionChanged;
            favorites.CollectionChanged += OnFavoritesCollectionChanged;
        }

        /// <summary>
        /// Does the given collection contain the object. If object is null the collection contains the object.
        /// </summary>
        private bool AvailableProgramsContainsObject(IEnumerable<ProgramInformation> collection, IProgram program)
        {
            if (program == null)
                return true;
            else
            {
                foreach (var p in collection)
                {
                    if (p.Index == (ushort)program.Index)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the catalog entry with the program's environment id and copies it through a JSON
        /// round trip, so the catalog entry itself is never changed. With no entry an empty
        /// ProgramInformation is used. Environment id, index and name are then taken from the
        /// instrument's program.
        /// </summary>
        internal ProgramInformation GetProgram(List<ProgramInformation> piList, IProgram program)
        {
            ProgramInformation item = null;
            foreach (var pinfo in piList)
            {
                if (program.UnifiedEnvironmentId == pinfo.EnvironmentId)
                {
                    // create a copy or programinformation  does not work with info.EnvironmentId
                    var o = JsonConvert.SerializeObject(pinfo);
                    item = JsonConvert.DeserializeObject(o, typeof(ProgramInformation)) as ProgramInformation;
                    break;
                }
            }

            if (item == null)
                item = new ProgramInformation();

            item.EnvironmentId = program.UnifiedEnvironmentId;
            item.Index = (ushort) program.Index;
            item.NameHi = program.Name;
            UpdateProgramNameIfIPhone(item);
            return item;
        }
        
        /// <summary>
        /// Mutates and returns the same object. Only Index 9 gets its name replaced, from a
        /// localized string.
        /// </summary>
        internal ProgramInformation UpdateProgramNameIfIPhone(ProgramInformation programInfo)
        {
            if (programInfo.Index == 9)
                programInfo.NameHi = Strings.ProgramNameiPhone;
            return programInfo;
        }

        internal void StopAutoProgramChangeTimer()
        {
            autoProgramChangeTimer?.StopTimer();
        }
        
        /// <summary>
        /// Writes the pending card if it is still within the list and a system is attached. The
        /// flag is set first so the instruments' echo is skipped. The pending index is cleared even
        /// when the card was out of range.
        /// </summary>
        private void AutoProgramChangeTimerExpired(object sender, System.EventArgs e)
        {
            if (automaticProgramChangeIndex >= 0)
            {
                if (automaticProgramChangeIndex < AvailableProgramDefinitions.Count)
                {
                    var pi = AvailableProgramDefinitions[automaticProgramChangeIndex];

                    if (hearingSystem != null)
                    {
                        DidUISelectPreset = true;
                        ChangeSelectedProgram(pi);
                        ProgramTracker.ChangedProgram((int)pi.Index, pi.EnvironmentId, "Card", IsInFavorite, "SmartPhone");
                        var nudgingManager = Mvx.Resolve<NudgingManager>();
                        nudgingManager.IncrementUseCount(NudgeItem.Cards);
                    }
                }
                automaticProgramChangeIndex = -1;
            }
        }

        /// <summary>
        /// False when no favorite is shown. Otherwise it compares a snapshot of the instruments'
        /// current settings with the selected favorite.
        /// </summary>
        public bool HasHIChangedFromFavorite()
        {
            if (IsInFavorite == false)
                return false;

            var pi = Favorite;

            var currentFavorite = favoriteManager.CreateFavoriteSnapShotFromHI();

            return currentFavorite.IsSameAs(pi) == false;
        }

        /// <summary>
        /// Favorites are deselected only if every given instrument's selected program is non-auto
        /// and its UnifiedEnvironmentId isn't 9. A null or empty argument deselects too, since All
        /// over no items is true.
        /// </summary>
        public void DeselectFavorite(params IHearingInstrument[] hearingInstruments)
        {
            var selectedPrograms = hearingInstruments?.Select(hi => hi.GetSelectedProgram());
            var deselectFavorites = selectedPrograms?.All(sp => sp.IsAutoProgram == false && sp.UnifiedEnvironmentId != 9) ?? true;

            if (deselectFavorites)
            {
                favoriteManager.IsApplyingFavorite = false;
                favoriteManager.DeselectFavorites();
            }
        }

        private ProgramInformation FindProgramInformationFavorite(int favoriteId)
        {
            return AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite != null && x.Favorite.Id == favoriteId);
        }

        /// <summary>
        /// The card shares its base program's Index and EnvironmentId, which is why lookups
        /// elsewhere also compare the Favorite field or its Id. Icons are fixed names.
        /// </summary>
        public static ProgramInformation CreateProgramInformationFromFavorite(Favorite favorite)
        {
            return new ProgramInformation
            {
                EnvironmentId = favorite.ProgramEnvironmentId,
                Index = (ushort)favorite.ProgramIndex,
                Name = favorite.FriendlyName,
                NameHi = favorite.FriendlyName,

                Icon = "prg_favorite_m",
                IconBackground = "cards_themes_favorite",
                IconDisabled = "card_favorite_m",
                IconLarge = "card_favorite_l",
                IconExtraSmall = "card_favorite_xs",
                IconSmall = "card_favorite_s",
                IconLargeSelected = "N/A",
                IconMuted = "card_favorite_m",
                IconSelected = "N/A",

                Favorite = favorite
            };
        }

        /// <summary>
        /// Keeps the favorite cards in step with FavoriteManager's collection. Each branch matches
        /// cards by favorite Id.
        /// </summary>
        private void OnFavoritesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var favorites = sender as ObservableCollection<Favorite>;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    foreach (var addedItem in e.NewItems)
                    {
                        var fav = addedItem as Favorite;

                        // A favorite added at the end of the collection is appended to the cards.
                        // Otherwise its card is inserted in front of the card of the next
                        // favorite.
                        if (e.NewStartingIndex == favorites.Count - 1)
                            AvailableProgramDefinitions.Add(CreateProgramInformationFromFavorite(fav));
                        else
                        {
                            // Favorite that will follow fav
                            var previous = favorites[e.NewStartingIndex + 1];
                            var prev = AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite != null && x.Favorite.Id == previous.Id);
                            var prevIndex = AvailableProgramDefinitions.IndexOf(prev);
                            AvailableProgramDefinitions.Insert(prevIndex, CreateProgramInformationFromFavorite(fav));
                        }
                    }
                    break;
                // Moves are ignored, so the card order is not changed.
                case NotifyCollectionChangedAction.Move:
                    break;
                case NotifyCollectionChangedAction.Remove:

                    foreach (var removedItem in e.OldItems)
                    {
                        var fav = removedItem as Favorite;
                        var pi = AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite != null && x.Favorite.Id == fav.Id);
                        var index = AvailableProgramDefinitions.IndexOf(pi);

                        // If the removed card is shown on either side, the selection first
                        // switches to the system card for the program the instruments report, or
                        // to the first card when there is none.
                        if (AvailableIndexLeft == index || AvailableIndexRight == index)
                        {
                            var currentSelectedIndex = hearingSystem.GetHearingInstrumentWithBestAvailableState().SelectedProgramIndex;
                            var selectedProgramInfoToChangeTo = AvailableProgramDefinitions.SingleOrDefault(it => it.Favorite == null && it.Index == (ushort)currentSelectedIndex);
                            if (selectedProgramInfoToChangeTo != null)
                                ChangeSelectedProgram(selectedProgramInfoToChangeTo);
                            else if (AvailableProgramDefinitions.Count > 0)
                                ChangeSelectedProgram(AvailableProgramDefinitions[0]);
                        }

                        // Indexes at or after the removed position shift down by one. Example:
                        // removing the card at 4 with left 6 and right 2 gives left 5 and right 2.
                        if (index <= AvailableIndexLeft)
                            AvailableIndexLeft -= 1;

                        if (index <= AvailableIndexRight)
                            AvailableIndexRight -= 1;

                        AvailableProgramDefinitions.Remove(pi);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Each replaced favorite gets a rebuilt card in the same position. A favorite
                    // without a card is skipped.
                    foreach (var replacedItem in e.NewItems)
                    {
                        var fav = replacedItem as Favorite;
                        var pi = AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite != null && x.Favorite.Id == fav.Id);
                        var index = AvailableProgramDefinitions.IndexOf(pi);
                        if (index > -1)
                            AvailableProgramDefinitions[index] = CreateProgramInformationFromFavorite(fav);
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    {
                        // This checks if favorite is applied or not (IsInFavorite checks the selected favorite)
                        if (IsInFavorite)
                        {
                            var pi = AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite==null && x.Index==(ushort)hiLeft.GetSelectedProgram().Index);
                            AvailableIndexLeft = GetIndexForProgramInformation(pi);
                            AvailableIndexRight = AvailableIndexLeft;
                        }
                        else if (IsHiInTwoDifferentPrograms())
                        {
                            if (IsFavorite(AvailableProgramInformationLeft))
                            {
                                var pi=AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite == null && x.Index == (ushort)hiLeft.GetSelectedProgram().Index);
                                ChangeSelectedProgram(pi);
                            }
                            else if (IsFavorite(AvailableProgramInformationRight))
                            {
                                var pi = AvailableProgramDefinitions.FirstOrDefault(x => x.Favorite == null && x.Index == (ushort)hiRight.GetSelectedProgram().Index);
                                ChangeSelectedProgram(pi);
                            }
                        }
                        var programsToRemove = AvailableProgramDefinitions.Where(p => p.Favorite != null).ToList();
                        foreach (var p in programsToRemove)
                        {
                            AvailableProgramDefinitions.Remove(p);
                        }
                        break;
                    }
            }
            // Runs after every action, including Move.
            TrackHelper.SetUserProfile(favorites.Count.ToString(), "Number of Favorites");
        }

        /// <summary>
        /// IManager lifecycle hook; this manager has no work to do at shutdown.
        /// </summary>
        public void OnManagerSystemShutdown()
        {
        }

        public void OnManagerSystemReady()
        {
        }
    }
}
