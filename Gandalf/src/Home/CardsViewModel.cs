/*
 * Keeps a collection of program cards in step with the hearing instruments' available programs,
 * and passes card touches and selections on to ProgramManager commands. Most instrument events
 * handled here end in ReflectProgramViewModel, as do call-manager changes in mix-in mode. That
 * method either clears the cards, or resizes and refills them from the program definitions, picks
 * the card showing the active program, and refreshes device and smart-button visibility. The
 * volume methods only change what the selected card and its center cards display. Selection is
 * stored as an index into Cards, so SelectedIndex and SelectedCard must be read against the
 * current collection.
 */
using Common.Tracking;
using Gandalf.Home.SmartAdjust;
using Gandalf.Managers.CallManager;
using Gandalf.Managers.VolumeManager;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Home;
using Gandalf.ViewModels.Home.Cards;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MvvmCross.Platform.WeakSubscription;

namespace Gandalf.Home
{
    /// <summary>
    /// Receives instrument events through the overridden base hooks; the owning HomeViewModel is
    /// written to only to set device visibility.
    /// </summary>
    public class CardsViewModel : HIConnectedViewModel
    {
        /// <summary>
        /// Index into cards; it is not clamped when the collection shrinks, which is why
        /// SelectedCard falls back to the only card or to null.
        /// </summary>
        private int selectedIndex;
        private ObservableCollection<CardViewModel> cards = new ObservableCollection<CardViewModel>();
        private HomeViewModel owner;
        /// <summary>
        /// When true, free-flow selection sends the program click command inside
        /// DelayHearingUpdates instead of the paged-item command.
        /// </summary>
        private bool changeImmediately;
        /// <summary>
        /// Resolved once from the MvvmCross singleton registry; its property changes drive
        /// CallStatusListener.
        /// </summary>
        private ICallManager callManager;

        public ObservableCollection<CardViewModel> Cards
        {
            get { return cards; }
            // Replacing the whole collection raises a single change for Cards, which
            // MatchNumberOfCards uses instead of editing the bound collection in place.
            set { if (cards != value) { cards = value; RaisePropertyChanged(() => Cards); } }
        }

        public bool ChangeImmediately
        {
            get { return changeImmediately; }
            set { changeImmediately = value; }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            // Raises on every assignment, even when the value is unchanged; raising SelectedCard
            // is left to the callers.
            set { selectedIndex = value; RaisePropertyChanged(() => SelectedIndex); }
        }

        public CardViewModel SelectedCard
        {
            get
            {
                // With selectedIndex 2 and three cards this returns cards[2]; if the list shrinks
                // to one card, that card is returned; if it shrinks to two cards, the result is
                // null.
                if (cards != null && cards.Count > selectedIndex)
                    return cards[selectedIndex];
                else if (cards.Count == 1)
                    return cards[0];
                else
                    return null;
            }
            set
            {
                // Cards not in the collection, including null, are ignored, so assigning null from
                // ReflectProgramViewModel keeps the current selection.
                var index = cards.IndexOf(value);
                if (index >= 0)
                {
                    if (value.AvailableProgramDefinitionIndex > -1)
                    {
                        // Cards that share one program index resolve to the first of them, so the
                        // selection lands on the first card for that program.
                        SelectedIndex = cards.IndexOf(cards.FirstOrDefault(x => x.AvailableProgramDefinitionIndex == value.AvailableProgramDefinitionIndex));
                        RaisePropertyChanged(() => SelectedCard);
                    }
                    else
                    {
                        SelectedIndex = cards.IndexOf(value);
                        RaisePropertyChanged(() => SelectedCard);
                    }
                }
            }
        }

        public MvxCommand<CardViewModel> OnTouchStart { get; private set; }
        public MvxCommand<CardViewModel> OnTouchEnd { get; private set; }
        public MvxCommand<CardViewModel> OnCardSelected { get; private set; }
        public MvxCommand<CardViewModel> OnCardSelectedFreeFlow { get; private set; }


        public CardsViewModel(IVolumeManager volumeManager, HomeViewModel owner) : base(volumeManager)
        {
            this.owner = owner;
            OnTouchStart = new MvxCommand<CardViewModel>(TouchStart);
            OnTouchEnd = new MvxCommand<CardViewModel>(TouchEnd);
            OnCardSelected = new MvxCommand<CardViewModel>(CardSelected);
            OnCardSelectedFreeFlow = new MvxCommand<CardViewModel>(CardSelectedInFreeFlow);

            // The weak subscription lets CallStatusListener fire on call-manager property changes
            // without the call manager keeping this view model alive.
            callManager = Mvx.GetSingleton<ICallManager>();
            callManager.WeakSubscribe(CallStatusListener);

            // Builds the initial cards so the view has content before any instrument event
            // arrives.
            ReflectProgramViewModel();
        }

        private void TouchStart(CardViewModel card)
        {
            // A single card has nothing to page to, so dragging starts only with two or more
            // cards.
            if (Cards.Count > 1)
                ProgramManager.StartDraggingCommand.Execute();
        }

        private void TouchEnd(CardViewModel card)
        {
            if (Cards.Count <= 1) return;

            // By touch end the paged selection may already have moved; if it differs from the
            // touched card, the selected card's program is sent, not the touched card's.
            if (SelectedCard == card) return;

            ProgramManager.CommonCenterPagedItemChangedCommand.Execute(SelectedCard.AvailableProgramDefinitionIndex);
        }

        public void CardSelected(CardViewModel card)
        {
            if (Cards.Count <= 1) return;

            // The index is set before the command runs and SelectedCard is raised last, so
            // bindings read the new card after the program change is requested.
            SelectedIndex = Cards.IndexOf(card);

            ProgramManager.CommonCenterPagedItemChangedCommand.Execute(card.AvailableProgramDefinitionIndex);

            RaisePropertyChanged(() => SelectedCard);
        }

        public void CardSelectedInFreeFlow(CardViewModel card)
        {
            if (Cards.Count <= 1) return;

            SelectedIndex = Cards.IndexOf(card);

            // Dirty hack to be able to switch off the immediate updates
            if (changeImmediately)
            {
                // Immediate mode maps the card's definition index to its ProgramInformation and
                // issues the click command inside DelayHearingUpdates; otherwise it takes the same
                // path as CardSelected.
                DelayHearingUpdates(() => {
                    ProgramManager.TopCollectionViewItemClickCommand.Execute(ProgramManager.GetProgramInformationForIndex(card.AvailableProgramDefinitionIndex));
                });
            }
            else
                ProgramManager.CommonCenterPagedItemChangedCommand.Execute(card.AvailableProgramDefinitionIndex);

            RaisePropertyChanged(() => SelectedCard);
        }

        internal void VolumeChangedByUser(string value, bool left, bool right)
        {
            // The final value goes to the selected card. Every volume overlay on all cards and
            // their center cards is then hidden, ending the display that VolumeChangingByUser
            // shows.
            if (SelectedCard != null)
                SelectedCard.CenterVolume = value;

            foreach (var card in Cards)
            {
                foreach (var centerCard in card.CenterCards)
                {
                    centerCard.CenterVolumeVisible = false;
                    centerCard.LeftVolumeLabelVisible = false;
                    centerCard.RightVolumeLabelVisible = false;
                }

                card.CenterVolumeVisible = false;
            }
        }

        internal void VolumeChangingByUser(string value, bool left, bool right)
        {
            // Split view applies when the sides run different programs and the selected card has
            // at least two center cards. Index 0 is the left side and index 1 the right, and side
            // labels stay hidden because each center card already stands for one side. If neither
            // flag is set, only the card-level volume is shown.
            if (ProgramManager.IsHiInTwoDifferentPrograms() && SelectedCard != null && SelectedCard.CenterCards.Count > 1)
            {
                SelectedCard.CenterVolumeVisible = true;
                SelectedCard.CenterVolume = value;
                if (left)
                {
                    var center = SelectedCard.CenterCards[0];
                    center.CenterVolume = value;
                    center.CenterVolumeVisible = true;
                    center.LeftVolumeLabelVisible = false;
                    center.RightVolumeLabelVisible = false;
                    SelectedCard.CenterVolumeVisible = true;
                }
                else if (right)
                {
                    var center = SelectedCard.CenterCards[1];
                    center.CenterVolume = value;
                    center.CenterVolumeVisible = true;
                    center.LeftVolumeLabelVisible = false;
                    center.RightVolumeLabelVisible = false;
                    SelectedCard.CenterVolumeVisible = true;
                }
            }
            else
            {
                if (SelectedCard == null) return; // SelectedCard is null if Cards count is 0

                // A single center card shows both sides, so the flags decide which side labels
                // appear; for example, left true and right false shows only the left label. This
                // assumes CenterCards has at least one entry.
                var center = SelectedCard.CenterCards[0];
                center.CenterVolume = value;
                center.CenterVolumeVisible = true;
                center.LeftVolumeLabelVisible = left;
                center.RightVolumeLabelVisible = right;
                SelectedCard.CenterVolumeVisible = true;
            }
        }

        /// <summary>
        /// Each instrument hook calls the base handler first and then rebuilds the cards from the
        /// updated state.
        /// </summary>
        internal override void BatteryChargingStateChanged(IHearingInstrument instrument)
        {
            base.BatteryChargingStateChanged(instrument);
            ReflectProgramViewModel();
        }

        internal override void ConnectivityChanged(IHearingInstrument hearingInstrument)
        {
            base.ConnectivityChanged(hearingInstrument);
            ReflectProgramViewModel();
        }

        internal override void MicrophoneVolumeChanged(IHearingInstrument hearingInstrument)
        {
            base.MicrophoneVolumeChanged(hearingInstrument);
            ReflectProgramViewModel();
        }

        internal override void GainInfoChanged(IHearingInstrument instrument)
        {
            base.GainInfoChanged(instrument);

            ReflectProgramViewModel();
        }

        /// <summary>
        /// Called after a user volume adjustment so the cards pick up the new values.
        /// </summary>
        internal void VolumeAdjustedByUser()
        {
            ReflectProgramViewModel();
        }

        internal void ReflectProgramViewModel()
        {
            // With no program manager, no definitions or no hearing system configuration, every
            // card is removed, and SelectedCard then returns null.
            if (ProgramManager == null ||
                ProgramManager.AvailableProgramDefinitions == null ||
                ProgramManager.AvailableProgramDefinitions.Count == 0 ||
                HearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.None)
                Cards.Clear();
            else
            {
                // Order matters: the count must match first so UpdateCardInformation can fill the
                // cards by position, and the selection comes from that fill.
                MatchNumberOfCards();
                // A null result leaves the selection unchanged, because the setter ignores values
                // not in the collection.
                SelectedCard = UpdateCardInformation();
                ReflectDeviceSliderState();
                SetIfSmartButtonsAreDisplayed();


                // Update smartbuttons after ReflectState has been set, otherwise the BINDINGS of UpdateSmartButtons have not been applied properly         
                if (SelectedCard != null)
                    SelectedCard.UpdateSmartButtons(SelectedCard.ProgramInformation);

            }
        }

        private void ReflectDeviceSliderState()
        {
            owner.DeviceVisible = HearingSystem.GetDeviceVisibility(true);
        }

        private bool HiHasDeviceToShow(IHearingInstrument hi)
        {
            // True only for an instrument in use whose selected program has a device type other
            // than NoDevice and reports HasDevice.
            var program = hi.GetSelectedProgram();
            return hi.State != HearingInstrumentState.NotUsed &&
                   program.DeviceType != ProgramDeviceType.NoDevice &&
                   program.HasDevice;
        }

        private void SetIfSmartButtonsAreDisplayed()
        {
            foreach (var card in Cards)
            {
                // Smart buttons show only on single-sided cards that have at least one button;
                // dual cards hide them and have their list cleared.
                if (card.SmartButtons.Count > 0 && !card.IsDualCard)
                    card.SmartButtonsVisible = true;
                else
                {
                    card.SmartButtonsVisible = false;
                    if (card.IsDualCard)
                        card.SmartButtons.Clear();
                }
            }
        }

        private IEnumerable<ProgramInformation> MixInMap(IEnumerable<ProgramInformation> available)
        {
            // Keeps the programs currently running on either side, plus those in the first four
            // slots. It uses the favorite's ProgramIndex when there is a favorite and the
            // program's own Index otherwise, so a favorite at slot 5 is dropped unless a side is
            // running it. The query is deferred and re-evaluated on each enumeration.
            return available.Where(e => e == ProgramManager.AvailableProgramInformationLeft || e == ProgramManager.AvailableProgramInformationRight || 
                                   (e.Favorite != null && e.Favorite.ProgramIndex < 4) ||
                                   (e.Favorite == null && e.Index < 4));
        }

        private CardViewModel UpdateCardInformation()
        {
            CardViewModel selected = null;
            if (Cards.Count > 0)
            {
                // In one-card mode, the first card reflects both sides' current programs at once.
                if (ShowOneCard())
                    Cards.FirstOrDefault().ReflectState(ProgramManager.AvailableProgramInformationLeft, ProgramManager.AvailableProgramInformationRight);
                else
                {
                    int itemCounter = 0;
                    var availablePrograms = ProgramManager.AvailableProgramDefinitions;
                    IEnumerable<ProgramInformation> available = availablePrograms.AsEnumerable();

                    // Mix-in filtering applies only with more than one definition, matching the
                    // count built in MatchNumberOfCards.
                    if (available.Count() > 1 && ProgramManager.IsMixIn)
                        available = MixInMap(available);

                    // Update all cards and get refernce to the one showing selected program.
                    foreach (var item in available.Where(x => !ProgramManager.IsAutoProgram(x)))
                    {
                        // For displaying program in two differnet programs
                        if (Cards.Count() == itemCounter)
                            continue;

                        // Auto programs are skipped before a card is taken, and cards are filled
                        // in order; once every card is used, the remaining programs are passed
                        // over.
                        var card = Cards[itemCounter++];
                        // Stores the position in the full definition list, not the filtered
                        // position: with definitions A, B (auto) and C, the cards get 0 and 2.
                        card.AvailableProgramDefinitionIndex = availablePrograms.IndexOf(item);

                        var isLeftCard = item == ProgramManager.AvailableProgramInformationLeft;
                        var isRightCard = item == ProgramManager.AvailableProgramInformationRight;

                        // If left and right run programs on different cards, the later card in the
                        // loop becomes the selection.
                        if (isLeftCard || isRightCard)
                            selected = card;

                        UpdateCardInformation(card, item);
                    }
                }
            }
            // Null when no card shows a side's current program, or when there are no cards.
            return selected;
        }

        private void UpdateCardInformation(CardViewModel cardToUpdate, ProgramInformation pi)
        {
            cardToUpdate.ReflectState(pi);
        }

        private void MatchNumberOfCards()
        {
          
            var available = ProgramManager.AvailableProgramDefinitions.AsEnumerable();

            // Starts from the full definition count. It is forced to 1 in one-card mode, and
            // reduced by one when exactly one side runs an auto program.
            int numberOfCards = available.Count();

            // If there is only one HI, or showing switched programs
            if (ShowOneCard())
                numberOfCards = 1;

            else if (ShowMulitpleCardsForOneAutoProgram())
                numberOfCards--;

            // With mix-in and more than one card, the filtered count replaces the adjustments
            // above; for example, six definitions of which four pass MixInMap give four cards.
            if (numberOfCards > 1 && ProgramManager.IsMixIn)
            {
                available = available = MixInMap(available);
                numberOfCards = available.Count();
            }

            if (numberOfCards != Cards.Count)
            {
                // Existing cards keep their positions and state, new ones are appended, and
                // surplus ones are removed from the end; the copy is then assigned in one step.
                ObservableCollection<CardViewModel> temp = new ObservableCollection<CardViewModel>();
                foreach (var card in Cards)
                    temp.Add(card);
                while (temp.Count < numberOfCards)
                    temp.Add(new CardViewModel(this));
                while (temp.Count > numberOfCards)
                    temp.RemoveAt(temp.Count - 1);

                Cards = temp;
            }
        }

        private bool ShowOneCard()
        {
            
            // Checks run in order. The same program on both sides while in an auto program gives
            // one card, and so does a disconnected system. Mix-in always pages. Different programs
            // on the two sides give one card when both sides agree on IsAutoProgram.
            if (!ProgramManager.IsHiInTwoDifferentPrograms() && ProgramManager.IsInAutoProgram)
                return true;

            else if (!ProgramManager.IsHIsConnected)
                return true;

            else if (ProgramManager.IsMixIn)
                return false;

            else if (ProgramManager.IsHiInTwoDifferentPrograms() && (AreBothHisInAutoPrograms() || AreBothHisInNormalPrograms()))
                return true;

            return false;
        }

        private bool AreBothHisInAutoPrograms()
        {
            // True when both sides have the same IsAutoProgram value, whether both auto or both
            // not; AreBothHisInNormalPrograms gives the same result.
            return HearingSystem.HILeft.GetSelectedProgram().IsAutoProgram == HearingSystem.HIRight.GetSelectedProgram().IsAutoProgram;
        }

        private bool AreBothHisInNormalPrograms()
        {
            return !HearingSystem.HILeft.GetSelectedProgram().IsAutoProgram == !HearingSystem.HIRight.GetSelectedProgram().IsAutoProgram;
        }

        private bool ShowMulitpleCardsForOneAutoProgram()
        {
            // True only when the sides run different programs and exactly one of them is an auto
            // program.
            return ProgramManager.IsHiInTwoDifferentPrograms() && (HearingSystem.HILeft.GetSelectedProgram().IsAutoProgram != HearingSystem.HIRight.GetSelectedProgram().IsAutoProgram);
        }

        #region Overriden
        internal override void HearingSystemPropertyListener(object sender, PropertyChangedEventArgs pce)
        {
            base.HearingSystemPropertyListener(sender, pce);
            // Of the hearing system's property changes, only CurrentFeatureValuesChanged rebuilds
            // the cards.
            if (pce.PropertyName == "CurrentFeatureValuesChanged")
                ReflectProgramViewModel();
        }

        internal override void ProgramChangedCompleted(IHearingInstrument instrument)
        {
            base.ProgramChangedCompleted(instrument);
            ReflectProgramViewModel();
        }

        internal override void DefaultFeatureValuesChanged(IHearingInstrument instrument)
        {
            ReflectProgramViewModel();
        }

        internal override void ProgramSelectionChanged(object source, EventArgs args)
        {
            base.ProgramSelectionChanged(source, args);
            ReflectProgramViewModel();
        }

        internal override void AvailableProgramCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.AvailableProgramCollectionChanged(sender, e);
            ReflectProgramViewModel();
        }
        #endregion

        internal void ApplyAdjustments(SmartAdjustments smartAdjustments, SmartAdjustmentDefinition adj, bool apply)
        {
            DelayHearingUpdates(() =>
            {
                // Inside DelayHearingUpdates, both sides' programs are ensured before anything is
                // applied. The action is then tracked with the current program index and applied
                // or undone on the left instrument and then the right.
                EnsureLeftProgram();
                EnsureRightProgram();

                if (apply)
                {
                    QuickButtonTracker.Selected(adj.EnvironmentId, (int)ProgramManager.GetCurrentSelectedProgramIndex().Value, adj.Id, "Activated", "SmartPhone");
                    SmartManager.ApplyAdjustmentToInstrument(HearingSystem.HILeft, smartAdjustments, adj);
                    SmartManager.ApplyAdjustmentToInstrument(HearingSystem.HIRight, smartAdjustments, adj);
                }
                else
                {
                    QuickButtonTracker.Selected(adj.EnvironmentId, (int)ProgramManager.GetCurrentSelectedProgramIndex().Value, adj.Id, "Deactivated", "SmartPhone");
                    SmartManager.ApplyUndoAdjustmentToInstrument(HearingSystem.HILeft, smartAdjustments, adj);
                    SmartManager.ApplyUndoAdjustmentToInstrument(HearingSystem.HIRight, smartAdjustments, adj);
                }
            });
        }

        private void CallStatusListener(object sender, PropertyChangedEventArgs pce)
        {
            
            // Any call-manager property change triggers a rebuild, but only while ProgramManager
            // reports mix-in mode.
            if (ProgramManager.IsMixIn)
            {
                ReflectProgramViewModel();
            }
        }
    }
}
