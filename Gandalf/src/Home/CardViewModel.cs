/*
 * Drives the home screen card area: one center card covering both sides, or separate left and
 * right cards, plus a row of smart adjustment buttons. Callers push program state in through one
 * of the ReflectState overloads. Each overload picks single or dual layout, resets CenterCards to
 * one or two CenterCardViewModel items, and lets each card reflect its program. In single layout
 * the smart buttons are rebuilt from the smart adjustment manager; in dual layout they are cleared
 * and hidden. Unmute and smart button actions go to the owning CardsViewModel, which carries out
 * the mute, volume and adjustment changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Common;
using Gandalf.Home.SmartAdjust;
using Gandalf.ViewModels.Home.Cards;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;

namespace Gandalf.Home
{
    public class CardViewModel : MvxViewModel
    {
        /// <summary>
        /// Parent view model that receives every mute, volume-adjusted and smart adjustment request
        /// raised here; set once in the constructor.
        /// </summary>
        private readonly CardsViewModel owner;
        public ObservableCollection<CenterCardViewModel> CenterCards { get; private set; } = new ObservableCollection<CenterCardViewModel>();
        /// <summary>
        /// Resolved once from the Mvx singleton registry; every layout decision and mute check
        /// below queries it.
        /// </summary>
        private readonly IProgramManager ProgramManager;
        private bool centerVolumeVisible;
        private PelnoDor backgroundColor;
        private PelnoDor centerDividerColor;
        private bool centerUnmuteButtonVisible;
        private IMvxCommand centerUnmuteAction;
        private IMvxCommand leftUnmuteAction;
        private IMvxCommand rightUnmuteAction;
        private const string DualCardBackgroundImage = "cards_themes_allaround";
        /// <summary>
        /// Computed once in the constructor and exposed read-only through
        /// CenterCardBackgroundImageAlpha.
        /// </summary>
        private readonly float centerCardBackgroundImageAlpha;
        /// <summary>
        /// Last program passed in by a setup path; in dual layout it holds the left program.
        /// </summary>
        private ProgramInformation information;

        /// <summary>
        /// The constructor adds one empty card so that LeftCenterCard (index 0) is valid before the
        /// first ReflectState call. The center command is assigned to its field directly, so no
        /// change notification is raised for it, while the left and right commands go through their
        /// property setters.
        /// </summary>
        internal CardViewModel(CardsViewModel owner)
        {
            this.owner = owner;
            this.ProgramManager = Mvx.GetSingleton<IProgramManager>();
            centerUnmuteAction = new MvxCommand(CenterUnmuteActiveHandler);
            LeftUnmuteAction = new MvxCommand(LeftUnmuteActiveHandler);
            RightUnmuteAction = new MvxCommand(RightUnmuteActiveHandler);
            BackgroundColor = SharedThemeManager.DarkTheme.Brand;
            // The brand value is converted to an integer and divided by 10000, so a value of 7500
            // gives an alpha of 0.75.
            centerCardBackgroundImageAlpha = Convert.ToInt32(Brand.CardBackgroundImageAlpha) / 10000f;
            CenterCards.Add(CreateEmptyCenterCardViewModel());
        }

        private CenterCardViewModel CreateDefaultCenterCardViewModel() => Mvx.IocConstruct<CenterCardViewModel>();

        /// <summary>
        /// Placeholder card with blank icon and title strings, shown until real program state
        /// arrives.
        /// </summary>
        private CenterCardViewModel CreateEmptyCenterCardViewModel()
        {
            var centerCard = CreateDefaultCenterCardViewModel();
            centerCard.Icon = string.Empty;
            centerCard.Title = string.Empty;
            centerCard.BaseIcon = string.Empty;
            centerCard.TsgIcon = string.Empty;
            return centerCard;
        }

        /// <summary>
        /// Does nothing when the first card reports Connected. Otherwise it clears the device and
        /// microphone mute on both sides, then tells the owner the volume was changed by the user.
        /// </summary>
        internal void CenterUnmuteActiveHandler()
        {
            if (LeftCenterCard.CardState == CardState.Connected)
            {
                return;
            }

            owner.SetDeviceMuteBoth(false);
            owner.SetMicrophoneMuteBoth(false);
            owner.VolumeAdjustedByUser();
        }

        /// <summary>
        /// Same sequence as the center handler, but limited to the left side; it checks the first
        /// card's state.
        /// </summary>
        internal void LeftUnmuteActiveHandler()
        {
            if (LeftCenterCard.CardState == CardState.Connected)
            {
                return;
            }

            owner.SetDeviceMuteLeft(false);
            owner.SetMicrophoneMuteLeft(false);
            owner.VolumeAdjustedByUser();
        }

        /// <summary>
        /// Checks the second card, so it relies on CenterCards holding two entries, as it does in
        /// dual layout.
        /// </summary>
        internal void RightUnmuteActiveHandler()
        {
            if (RightCenterCard.CardState == CardState.Connected)
            {
                return;
            }

            owner.SetDeviceMuteRight(false);
            owner.SetMicrophoneMuteRight(false);
            owner.VolumeAdjustedByUser();
        }

        public ProgramInformation ProgramInformation => information;

        /// <summary>
        /// Records pi first, so ProgramInformation reflects it even when no setup path below runs.
        /// </summary>
        public void ReflectState(ProgramInformation pi)
        {
            information = pi;

            // Dual layout is used when the instruments run different programs. With mix-in, both
            // sides come from the manager's per-side program info. Without it, pi is treated as
            // the auto program on one side.
            if (ProgramManager.IsHiInTwoDifferentPrograms())
            {
                if (ProgramManager.IsMixIn)
                {
                    SetupDualCard(ProgramManager.AvailableProgramInformationLeft, ProgramManager.AvailableProgramInformationRight);
                }
                else
                {
                    SetupDualCardForOneAutoProgram(pi);
                }
            }
            else
            {
                SetupSingleCard(pi);
            }
        }

        /// <summary>
        /// Variant for callers that already know each side's program; DoSetupSingleCard chooses the
        /// layout.
        /// </summary>
        public void ReflectState(ProgramInformation leftPi, ProgramInformation rightPi)
        {
            if (DoSetupSingleCard(leftPi, rightPi))
                SetupSingleCard(leftPi);
            else
                SetupDualCard(leftPi, rightPi);
        }

        /// <summary>
        /// Single layout when both sides have the same non-null program, or only the left one is
        /// known. Dual layout for every other case, and always when only one side is in mix-in.
        /// Example: (A, A) and (A, null) give single; (A, B) and (null, B) give dual.
        /// </summary>
        private bool DoSetupSingleCard(ProgramInformation leftPi, ProgramInformation rightPi)
        {
            if (ProgramManager.IsOnlyOneSideInMixIn)
                return false;

            if (leftPi != null && leftPi == rightPi)
            {
                return true;
            }

            if (leftPi != null && rightPi == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Toggles the clicked button and deselects all others, then forwards the clicked button's
        /// new state. Example: A selected, click A → all deselected and ApplyAdjustments(...,
        /// false); click B → only B selected and ApplyAdjustments(..., true).
        /// </summary>
        internal void SmartButtonClicked(SmartButtonViewModel button)
        {
            foreach (SmartButtonViewModel btn in smartButtons)
            {
                btn.Selected = button == btn && !button.Selected;
            }

            owner.ApplyAdjustments(button.AdjustmentOwner, button.Adjustment, button.Selected);
        }

        /// <summary>
        /// Returns at once on null. Otherwise rebuilds SmartButtons in place, so bound views see
        /// item changes rather than a new collection.
        /// </summary>
        internal void UpdateSmartButtons(ProgramInformation pi)
        {
            if (pi == null)
                return;
            IHearingSystem hs = Mvx.GetSingleton<IHearingModel>().CurrentHearingSystem;
            ISmartAdjustmentManager adjustmentManager = Mvx.GetSingleton<ISmartAdjustmentManager>();
            try
            {
                // Buttons appear only for a non-favorite program, and only while the best-state
                // instrument reports no ongoing satisfy; otherwise the list is emptied.
                if (pi.Favorite == null && !hs.GetHearingInstrumentWithBestAvailableState().OngoingSatisfy)
                {
                    var adjustments = adjustmentManager.GetAdjustmentFromEnvironment(pi.Index, (int)pi.EnvironmentId);

                    // Resizes the list to the adjustment count. Missing buttons are appended and
                    // extras are removed from the front. Example: 5 buttons and 3 adjustments
                    // removes the first two.
                    while (SmartButtons.Count < adjustments.Adjustments.Count)
                        SmartButtons.Add(new SmartButtonViewModel(this));
                    while (SmartButtons.Count > adjustments.Adjustments.Count)
                        SmartButtons.RemoveAt(0);

                    // Selection is validated only when no program change is in progress and pi is
                    // the currently selected program; a missing index is compared as
                    // ProgramIndex.Undefined.
                    if (!ProgramManager.IsProgramChangeOngoing && (int)ProgramManager.GetCurrentSelectedProgramIndex().GetValueOrDefault(ProgramIndex.Undefined) == pi.Index)
                        adjustments.ValidateSelection(hs, pi.Index);

                    int index = 0;
                    // Buttons are matched to adjustments by position. A button is selected only
                    // when its adjustment is the set's SelectedDefinition.
                    foreach (SmartAdjustmentDefinition adjustment in adjustments.Adjustments)
                    {
                        SmartButtonViewModel btn = SmartButtons[index++];
                        btn.AdjustmentOwner = adjustments;
                        btn.Adjustment = adjustment;
                        btn.NudgeTag = adjustment.NudgeItem;
                        // Spaces in the localized title become line breaks, so each word sits on
                        // its own line.
                        btn.Title = Strings.ResourceManager.GetString(adjustment.Key, Strings.Culture).Replace(" ", "\n");
                        btn.Selected = (adjustments.SelectedDefinition == adjustment);
                    }
                }
                else
                {
                    SmartButtons.Clear();
                }
            }
            catch (NullReferenceException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the same single-layout test as DoSetupSingleCard without the mix-in check, and
        /// updates buttons only for the left program.
        /// </summary>
        private void UpdateSmartButtons(ProgramInformation leftPi, ProgramInformation rightPi)
        {
            if ((leftPi != null && leftPi == rightPi) || (leftPi != null && rightPi == null))
            {
                UpdateSmartButtons(leftPi);
            }
        }

        /// <summary>
        /// Order matters: the card list is reset before the first card is used, and BackgroundColor
        /// is copied only after that card has reflected pi. pi must be non-null because
        /// IconBackground is read from it.
        /// </summary>
        private void SetupSingleCard(ProgramInformation pi)
        {
            information = pi;
            ResetToSingleCard();
            UpdateSmartButtons(pi);

            CenterCardViewModel centerCard = CenterCards.FirstOrDefault();
            centerCard.ReflectState(pi);
            CenterDividerColor = default(PelnoDor);
            CenterCardBackgroundImage = pi.IconBackground;

            // Muted state applies only when connected, both sides are muted and mix-in is off;
            // when not connected, the card is disabled.
            if (ProgramManager.IsHIsConnected)
            {
                if (ProgramManager.IsMuted(pi, ProgramSide.Both) && !ProgramManager.IsMixIn)
                {
                    Muted();
                }
                else
                {
                    Connected();
                }
            }
            else
            {
                Disabled();
            }

            BackgroundColor = LeftCenterCard.BackgroundColor;
        }

        /// <summary>
        /// Drops the card at index 1 and makes sure at least one card exists. It then rebinds the
        /// first card to the center unmute command and to both sides.
        /// </summary>
        private void ResetToSingleCard()
        {
            if (CenterCards.Count > 1)
            {
                CenterCards.RemoveAt(1);
            }

            if (CenterCards == null || CenterCards.Count == 0)
            {
                CenterCards.Add(CreateDefaultCenterCardViewModel());
            }

            CenterCardViewModel centerCard = CenterCards.FirstOrDefault();
            centerCard.UnMuteCommand = CenterUnmuteAction;
            centerCard.ProgramSide = ProgramSide.Both;
            // IsDualCard is a plain auto-property, so this assignment raises no change
            // notification.
            IsDualCard = false;
        }

        /// <summary>
        /// Connected, Muted and Disabled set the center unmute button's visibility and pass the
        /// same state to every smart button; ToList iterates over a snapshot of the collection.
        /// </summary>
        private void Connected()
        {
            CenterUnmuteButtonVisible = false;
            SmartButtons.ToList().ForEach(x => x.Connected());
        }

        private void Muted()
        {
            CenterUnmuteButtonVisible = true;
            SmartButtons.ToList().ForEach(x => x.Muted());
        }

        private void Disabled()
        {
            CenterUnmuteButtonVisible = false;
            SmartButtons.ToList().ForEach(x => x.Disabled());
        }

        public int AvailableProgramDefinitionIndex { get; set; }

        /// <summary>
        /// Puts the auto program pi on whichever side runs it and the manager's program on the
        /// other side. If neither side-only check matches, nothing changes.
        /// </summary>
        private void SetupDualCardForOneAutoProgram(ProgramInformation pi)
        {
            if (ProgramManager.IsHiLeftOnlyAutoProgram())
            {
                AvailableProgramDefinitionIndex = ProgramManager.AvailableProgramDefinitions.IndexOf(pi);
                SetupDualCard(ProgramManager.AvailableProgramInformationLeft, pi);
            }
            else if (ProgramManager.IsHiRightOnlyAutoProgram())
            {
                AvailableProgramDefinitionIndex = ProgramManager.AvailableProgramDefinitions.IndexOf(pi);
                SetupDualCard(pi, ProgramManager.AvailableProgramInformationRight);
            }
        }

        /// <summary>
        /// ResetToDualCard must run first, because RightCenterCard reads index 1. Smart buttons are
        /// hidden and cleared in this layout, and the page background follows the left card.
        /// </summary>
        private void SetupDualCard(ProgramInformation leftPi, ProgramInformation rightPi)
        {
            information = leftPi;
            ResetToDualCard();
            LeftCenterCard.ReflectState(leftPi);
            RightCenterCard.ReflectState(rightPi);
            SmartButtonsVisible = false;
            SmartButtons.Clear();

            LeftCenterCard.UnMuteCommand = LeftUnmuteAction;
            RightCenterCard.UnMuteCommand = RightUnmuteAction;
            CenterDividerColor = DividerColor;
            BackgroundColor = LeftCenterCard.BackgroundColor;
        }

        /// <summary>
        /// Switches to the shared dual background image and tops the list up to at least two cards.
        /// Index 0 is bound to the left side and index 1 to the right side.
        /// </summary>
        private void ResetToDualCard()
        {
            IsDualCard = true;
            CenterCardBackgroundImage = DualCardBackgroundImage;

            if (CenterCards == null || CenterCards.Count == 0)
            {
                CenterCards.Add(CreateDefaultCenterCardViewModel());
                CenterCards.Add(CreateDefaultCenterCardViewModel());
            }
            else if (CenterCards.Count < 2)
            {
                CenterCards.Add(CreateDefaultCenterCardViewModel());
            }

            LeftCenterCard.ProgramSide = ProgramSide.Left;
            RightCenterCard.ProgramSide = ProgramSide.Right;
        }

        /// <summary>
        /// Shows the first available program that the manager reports as an auto program; when
        /// there is none, the card is left as it was.
        /// </summary>
        private void SetCenterCardToAutoProgram(CenterCardViewModel cardCenterToUpdate)
        {
            ProgramInformation autoProgram = ProgramManager.AvailableProgramDefinitions.FirstOrDefault(ProgramManager.IsAutoProgram);
            if (autoProgram == null)
            {
                return;
            }

            cardCenterToUpdate.ReflectState(autoProgram);
        }

        /// <summary>
        /// Both accessors index CenterCards directly, so they need one and two cards respectively.
        /// </summary>
        private CenterCardViewModel LeftCenterCard => CenterCards[0];
        private CenterCardViewModel RightCenterCard => CenterCards[1];
        /// <summary>
        /// Half-transparent white divider, shown only between dual cards. Single mode sets the
        /// divider to default(PelnoDor).
        /// </summary>
        private readonly PelnoDor DividerColor = PelnoDor.FromWhiteAlpha(1, 0.5f);

        #region DataBinding

        private string centerVolume = string.Empty;
        /// <summary>
        /// Bindable properties in this region store the value and raise a change only when it
        /// differs from the current one.
        /// </summary>
        public string CenterVolume
        {
            get { return centerVolume; }
            set
            {
                if (centerVolume != value)
                {
                    centerVolume = value;
                    RaisePropertyChanged("CenterVolume");
                }
            }
        }

        public bool CenterVolumeVisible
        {
            get
            {
                return centerVolumeVisible;
            }

            set
            {
                if (centerVolumeVisible != value)
                {
                    centerVolumeVisible = value;
                    RaisePropertyChanged("CenterVolumeVisible");
                }
            }
        }

        public float CenterCardBackgroundImageAlpha => centerCardBackgroundImageAlpha;

        private string centerCardBackgroundImage = string.Empty;
        public string CenterCardBackgroundImage
        {
            get { return centerCardBackgroundImage; }
            set
            {
                if (centerCardBackgroundImage != value)
                {
                    centerCardBackgroundImage = value;
                    RaisePropertyChanged("CenterCardBackgroundImage");
                }
            }
        }

        public PelnoDor BackgroundColor
        {
            get
            {
                return backgroundColor;
            }

            // Set only inside this class, from the constructor and from the layout setup paths.
            private set
            {
                SetProperty(ref backgroundColor, value, "BackgroundColor");
            }
        }

        public PelnoDor CenterDividerColor
        {
            get { return centerDividerColor; }
            set
            {
                if (centerDividerColor != value)
                {
                    centerDividerColor = value;
                    RaisePropertyChanged("CenterDividerColor");
                }
            }
        }

        /// <summary>
        /// Starts visible; SetupDualCard sets it to false.
        /// </summary>
        private bool smartButtonsVisible = true;
        public bool SmartButtonsVisible
        {
            get { return smartButtonsVisible; }
            set
            {
                if (value != smartButtonsVisible)
                {
                    smartButtonsVisible = value;
                    RaisePropertyChanged("SmartButtonsVisible");
                }
            }
        }

        public bool CenterUnmuteButtonVisible
        {
            get
            {
                return centerUnmuteButtonVisible;
            }

            set
            {
                if (centerUnmuteButtonVisible != value)
                {
                    centerUnmuteButtonVisible = value;
                    RaisePropertyChanged("CenterUnmuteButtonVisible");
                }
            }
        }

        public IMvxCommand CenterUnmuteAction
        {
            get
            {
                return centerUnmuteAction;
            }

            set
            {
                if (centerUnmuteAction != value)
                {
                    centerUnmuteAction = value;
                    RaisePropertyChanged("CenterUnmuteAction");
                }
            }
        }

        public IMvxCommand LeftUnmuteAction
        {
            get
            {
                return leftUnmuteAction;
            }

            set
            {
                if (leftUnmuteAction != value)
                {
                    leftUnmuteAction = value;
                    RaisePropertyChanged("LeftUnmuteAction");
                }
            }
        }

        public IMvxCommand RightUnmuteAction
        {
            get
            {
                return rightUnmuteAction;
            }

            set
            {
                if (rightUnmuteAction != value)
                {
                    rightUnmuteAction = value;
                    RaisePropertyChanged("RightUnmuteAction");
                }
            }
        }

        private ObservableCollection<SmartButtonViewModel> smartButtons = new ObservableCollection<SmartButtonViewModel>();
        /// <summary>
        /// Replacing the whole collection raises a change notification; adds, removes and clears
        /// inside it notify through ObservableCollection itself.
        /// </summary>
        public ObservableCollection<SmartButtonViewModel> SmartButtons
        {
            get
            {
                return smartButtons;
            }

            set
            {
                if (smartButtons != value)
                {
                    smartButtons = value;
                    RaisePropertyChanged(() => SmartButtons);
                }
            }
        }

        public bool IsDualCard { get; set; }

        #endregion
    }
}
