/*
 * Drives the top carousel of program items. Items is kept the same length as
 * ProgramManager.AvailableProgramDefinitions, and each item's selection, left/right side badge,
 * display and enabled state are refreshed whenever connectivity, charging, mix-in, program
 * selection or the program collection changes. As IProgramItemViewModelOwner, it forwards item
 * selection and move reports to the view-supplied SelectionChanged and MovedChanged commands.
 * SelectProgramItemCommand goes through DoSelect to the program manager. Touch down and touch up
 * fade all item titles in and out using a self-stopping async timer loop.
 */
namespace Gandalf.Home.TopCarousel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Common.Tracking;
    using Gandalf.ViewModels;
    using MvvmCross.Core.ViewModels;
    using MvvmCross.Platform;
    using Model;
    using ReSound.XPlatform.Helpers;
    using Gandalf.Home.Program;
    using Gandalf.Managers.VolumeManager;
    using System.Runtime.CompilerServices;

    public class TopCarouselViewModel : HIConnectedViewModel, IProgramItemViewModelOwner
    {
        /// <summary>
        /// In milliseconds. A fade only interpolates during the last 300 ms before its end time, so
        /// adding 1000 to the window on touch-up holds the titles visible for about a second before
        /// they fade out.
        /// </summary>
        private const double AnimationDuration = 300;
        private const double AnimationDurationDelay = 1000;
        private ObservableCollection<ProgramItemViewModel> items = new ObservableCollection<ProgramItemViewModel>();
        private ICommand selectionChanged;
        private ICommand movedChanged;

        /// <summary>
        /// Fade state shared by ApplyTargetAlphaAnimation and RunTimerLoop. targetLabelTime equal
        /// to default(DateTime) means no fade is pending.
        /// </summary>
        private float targetLabelAlpha;
        private float startLabelAlpha;
        private float currentLabelAlpha;

        private DateTime targetLabelTime;

        public TopCarouselViewModel(IVolumeManager volumeManager) : base(volumeManager)
        {
            this.TouchDown = new MvxCommand(this.OnTouchDown);
            this.TouchUp = new MvxCommand(this.OnTouchUp);
            ProgramManager = Mvx.GetSingleton<ProgramManager>();
            SelectProgramItemCommand = new MvxCommand<ProgramItemViewModel>(SelectProgramItem, CanSelectProgramItem);
            SelectionMoveCommand = new MvxCommand<uint>(MoveItem);
            SelectionMoveToSelectedCommand = new MvxCommand(MoveToSelected);
            EvaluateTopNudging = new MvxCommand(EvalNudgingAction);
            // Populates the items once at construction; after that, the event overrides below keep
            // them in step.
            this.ReflectProgramViewModel();
        }

        public ObservableCollection<ProgramItemViewModel> Items
        {
            get
            {
                return this.items;
            }

            set
            {
                this.items = value;
            }
        }

        public IMvxCommand SelectProgramItemCommand { get; private set; }
        
        public MvxCommand EvaluateTopNudging { get; private set; }

        public MvxCommand<uint> SelectionMoveCommand { get; private set; }
        
        public MvxCommand SelectionMoveToSelectedCommand { get; private set; }

        public ICommand SelectionChanged
        {
            get { return this.selectionChanged; }
            set { this.selectionChanged = value; }
        }

        public ICommand MovedChanged
        {
            get { return this.movedChanged; }
            set { this.movedChanged = value; }
        }

        public ICommand TouchDown { get; }

        public ICommand TouchUp { get; }

        private void OnTouchDown()
        {
            this.ApplyTargetAlphaAnimation(1, AnimationDuration);
        }

        private void OnTouchUp()
        {
            this.ApplyTargetAlphaAnimation(0, AnimationDuration + AnimationDurationDelay);
        }

        private bool evalNudging = false;
        public bool EvalNudging
        {
            get { return evalNudging; }

            set
            {
                evalNudging = value;

                this.RaisePropertyChanged(() => this.EvalNudging);
            }
        }

        /// <summary>
        /// Starts a new fade from the current alpha. If a fade is pending and the alpha has not
        /// reached its target, the running loop is reused: the new end time is now + timespan +
        /// (now − old end). Worked example: touch down at t=0 sets the end to 300. A touch up at
        /// t=100 gives 100 + 1300 + (100 − 300) = 1200, so the titles hold until about t=900 and
        /// then fade from wherever they were to 0 by t=1200. Otherwise a fresh end time is set and
        /// a loop is started.
        /// </summary>
        private void ApplyTargetAlphaAnimation(float target, double timespan)
        {
            this.startLabelAlpha = this.currentLabelAlpha;
            this.targetLabelAlpha = target;

            if (this.targetLabelTime != default(DateTime) && this.currentLabelAlpha != this.targetLabelAlpha)
            {
                var nw = DateTime.Now;
                this.targetLabelTime = nw.AddMilliseconds(timespan + nw.Subtract(this.targetLabelTime).TotalMilliseconds);
            }
            else
            {
                this.targetLabelTime = DateTime.Now.AddMilliseconds(timespan);
                this.RunTimerLoop();
            }
        }

        /// <summary>
        /// Ticks every 25 ms. While more than 300 ms remain, the alpha holds. Within the last 300
        /// ms, z falls from 1 to 0, moving the alpha linearly from startLabelAlpha to
        /// targetLabelAlpha; for example, 150 ms left gives the midpoint. Once past the end time,
        /// it snaps to the target and resets targetLabelTime, so the next call starts a new loop.
        /// </summary>
        private async void RunTimerLoop()
        {
            while (true)
            {
                var nw = DateTime.Now;
                var ms = this.targetLabelTime.Subtract(nw).TotalMilliseconds;
                if (ms < 0)
                {
                    this.currentLabelAlpha = this.targetLabelAlpha;
                    this.targetLabelTime = default(DateTime);
                    this.ApplyAlpha();
                    break;
                }

                if (ms < AnimationDuration)
                {
                    var z = (float) (ms/AnimationDuration);
                    this.currentLabelAlpha = (this.targetLabelAlpha*(1 - z)) + (this.startLabelAlpha*z);
                    this.ApplyAlpha();
                }

                await Task.Delay(25);
            }
        }

        /// <summary>
        /// Writes the alpha to every existing item. Items created later keep their constructor
        /// value of 0 until the next tick.
        /// </summary>
        private void ApplyAlpha()
        {
            foreach (var item in this.items)
            {
                item.TitleAlpha = this.currentLabelAlpha;
            }
        }

        /// <summary>
        /// Dereferences the parameter, so the command must not be evaluated with a null item.
        /// </summary>
        private bool CanSelectProgramItem(ProgramItemViewModel selectedProgram)
        {
            return selectedProgram.CanSelectProgram();
        }

        private void SelectProgramItem(ProgramItemViewModel item)
        {
            this.DoSelect(item);
        }

        private void EvalNudgingAction()
        {
            EvalNudging = true;
        }

        /// <summary>
        /// No manager, no definition list or an empty list all clear the carousel. Otherwise the
        /// item count is matched first, because UpdateItemInformation indexes Items by definition
        /// position.
        /// </summary>
        internal void ReflectProgramViewModel()
        {
            if (this.ProgramManager == null || this.ProgramManager.AvailableProgramDefinitions == null || this.ProgramManager.AvailableProgramDefinitions.Count == 0)
            {
                this.Items.Clear();
                return;
            }

            this.MatchNumberOfItems();
            this.UpdateItemInformation();
        }

        /// <summary>
        /// Existing item objects are reused. New ones are appended with this carousel as owner, and
        /// surplus ones are removed from the end, so position i pairs with definition i.
        /// </summary>
        private void MatchNumberOfItems()
        {
            var count = this.ProgramManager.AvailableProgramDefinitions.Count;
            while (this.Items.Count < count)
            {
                var item = new ProgramItemViewModel(this, ColorStyles.Dark);
                this.Items.Add(item);
            }

            while (this.Items.Count > count)
            {
                this.Items.RemoveAt(this.Items.Count - 1);
            }
        }

        private void MoveItem(uint environmentID)
        {
            var item = this.Items.FirstOrDefault(x => x.EnvironmentId == environmentID);

            if (item != null)
                item.Moved = true;
        }

        private void MoveToSelected()
        {
            var item = this.Items.FirstOrDefault(x => x.Selected == true);

            if (item != null)
                item.Moved = true;
        }

        /// <summary>
        /// Items must already have one entry per definition. A side whose state is NotUsed is
        /// treated as absent, and with both sides absent the carousel is emptied. An item is
        /// selected when its definition is the current program on either side. The side badge
        /// appears only when both sides have a current program and they differ: left on A and right
        /// on B shows the left letter on A and the right letter on B, while both on A shows none.
        /// Selected is set before the program and enabled state are refreshed, so any WasSelected
        /// callback raised here sees the item's previous program.
        /// </summary>
        private void UpdateItemInformation()
        {
            var itemIndex = 0;
            var hiLeft = HearingSystem.HILeft;
            var hiRight = HearingSystem.HIRight;
            if (hiLeft.State == HearingInstrumentState.NotUsed) hiLeft = null;
            if (hiRight.State == HearingInstrumentState.NotUsed) hiRight = null;

            if (hiRight == null && hiLeft == null)
            {
                this.Items.Clear();
                return;
            }

            var curSelectedLeft = this.ProgramManager.AvailableProgramInformationLeft;
            var curSelectedRight = this.ProgramManager.AvailableProgramInformationRight;

            foreach (var pi in this.ProgramManager.AvailableProgramDefinitions)
            {
                var cell = this.Items[itemIndex++];
                var selected = pi.Index;
                IProgram progLeft0 = hiLeft != null ? hiLeft.AllPrograms[(int)selected] : null;
                IProgram progRight0 = hiRight != null ? hiRight.AllPrograms[(int)selected] : null;

                var selectedLeft = pi == curSelectedLeft;
                var selectedRight = pi == curSelectedRight;

                cell.Selected = selectedLeft | selectedRight;
                if (selectedLeft && curSelectedRight != null && !selectedRight)
                {
                    cell.SideVisible = true;
                    cell.SideLabel = Resources.Strings.ProgramItemTopLeftLetter;
                }
                else if (selectedRight && curSelectedLeft != null && !selectedLeft)
                {
                    cell.SideVisible = true;
                    cell.SideLabel = Resources.Strings.ProgramItemTopRightLetter;
                }
                else
                    cell.SideVisible = false;

                cell.Favorite = pi.Favorite;
                cell.ReflectBasedOnProgram(pi);
                cell.ReflectEnabledState();
            }
        }

        /// <summary>
        /// Refreshes the existing items without resizing them.
        /// </summary>
        internal override void DefaultFeatureValuesChanged(IHearingInstrument instrument)
        {
            this.UpdateItemInformation();
        }

        /// <summary>
        /// Each hearing-system event below first lets the base class react, then rebuilds the items
        /// from the program manager.
        /// </summary>
        internal override void BatteryChargingStateChanged(IHearingInstrument instrument)
        {
            base.BatteryChargingStateChanged(instrument);
            this.ReflectProgramViewModel();
        }

        internal override void ConnectivityChanged(IHearingInstrument hearingInstrument)
        {
            base.ConnectivityChanged(hearingInstrument);
            this.ReflectProgramViewModel();
        }

        internal override void MixInStateChanged(IHearingInstrument instrument)
        {
            base.MixInStateChanged(instrument);
            this.ReflectProgramViewModel();
        }

        internal override void ProgramSelectionChanged(object source, EventArgs args)
        {
            base.ProgramSelectionChanged(source, args);
            this.ReflectProgramViewModel();
        }

        internal override void AvailableProgramCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.AvailableProgramCollectionChanged(sender, e);
            this.ReflectProgramViewModel();
        }

        /// <summary>
        /// Maps the item to its definition by list position, which relies on the alignment kept by
        /// MatchNumberOfItems. The manager's click command and the tracker call both run inside
        /// DelayHearingUpdates.
        /// </summary>
        public void DoSelect(ProgramItemViewModel program)
        {
            DelayHearingUpdates(() =>
            {
                var i = this.Items.IndexOf(program);

                var pi = this.ProgramManager.AvailableProgramDefinitions[i];
                ProgramManager.TopCollectionViewItemClickCommand.Execute(pi);
                ProgramTracker.ChangedProgram((int)pi.Index, pi.EnvironmentId, "Carousel",
                                              ProgramManager.IsInFavorite, "SmartPhone");
            });
        }

        /// <summary>
        /// Forwarded only when the view has supplied a MovedChanged command that accepts this item.
        /// </summary>
        public void DoMove(ProgramItemViewModel program)
        {
            if (this.movedChanged != null && this.movedChanged.CanExecute(program))
                this.movedChanged.Execute(program);
        }

        /// <summary>
        /// Ignored while no instrument is connected or any is charging, so state refreshes in those
        /// conditions never reach the view's SelectionChanged command.
        /// </summary>
        public void WasSelected(ProgramItemViewModel program)
        {
            if (!HearingSystem.AnyConnectedHearingInstruments() || HearingSystem.IsHIsCharging())
                return;

            if (this.selectionChanged != null && this.selectionChanged.CanExecute(program))
                this.selectionChanged.Execute(program);
        }
    }
}
