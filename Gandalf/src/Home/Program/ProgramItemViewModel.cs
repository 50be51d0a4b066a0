/*
 * Represents one program entry in a selectable list. It copies a ProgramInformation into a child
 * label and icon, and passes Selected and Enabled changes down to those children. When an owner is
 * given, it reports selection and move requests back to that owner. Enabled is worked out by
 * ReflectEnabledState from charging, connection, mix-in and auto-program state, which it reads
 * from singleton managers. ReflectBasedOnProgram must run before ReflectEnabledState, because the
 * latter does nothing while ProgramInformation is still null.
 */
namespace Gandalf.Home.Program
{
    using Common.Tracking;
    using Gandalf.Managers.CallManager;
    using Gandalf.ViewModels;
    using Gandalf.ViewModels.Common;
    using ReSound.XPlatform.Helpers;
    using MvvmCross.Platform;
    using Gandalf.Classes;

    public class ProgramItemViewModel : UISelectorViewModel
    {
        /// <summary>
        /// IsStreamerProgram compares ProgramInformation.Index against exactly these three indices;
        /// any other index is not treated as a streamer program.
        /// </summary>
        private const int StreamerProgram1Index = 6;
        private const int StreamerProgram2Index = 7;
        private const int StreamerProgram3Index = 8;

        private float titleAlpha;
        private bool fadeLabel;
        private bool sideVisible;
        private bool tsgVisible;
        private string sideLabel;

        /// <summary>
        /// May be null when the single-argument constructor is used, so every callback to it is
        /// guarded by a null check.
        /// </summary>
        private readonly IProgramItemViewModelOwner owner;
        private LabelViewModel name;

        private readonly IProgramManager ProgramManager;
        private readonly ICallManager CallManager;
        private readonly IChargingManager ChargingManager;

        public IconViewModel Icon { get; set; }

        public LabelViewModel Name
        {
            get { return this.name; }
            set
            {
                this.name = value;
                this.RaisePropertyChanged(() => this.Name);
            }
        }

        public ProgramInformation ProgramInformation { get; private set; }

        public uint EnvironmentId { get; private set; }

        public Favorite Favorite { get; set; }

        /// <summary>
        /// Initialize creates Name and Icon before ColorStyle is assigned, because SetupColors
        /// dereferences both. Items that have an owner start with TitleAlpha 0, and the owner fades
        /// them in later; items without an owner start fully visible at 1.
        /// </summary>
        public ProgramItemViewModel(IProgramItemViewModelOwner owner, ColorStyles colorStyle)
        {
            this.owner = owner;
            this.Initialize();
            this.ColorStyle = colorStyle;
            this.TitleAlpha = owner != null ? 0 : 1;
            this.ProgramManager = Mvx.GetSingleton<IProgramManager>();
            this.CallManager = Mvx.GetSingleton<ICallManager>();
            this.ChargingManager = Mvx.GetSingleton<IChargingManager>();
        }

        public ProgramItemViewModel(ColorStyles colorStyle) : this(null, colorStyle)
        {
        }

        private void Initialize()
        {
            this.Name = new LabelViewModel();
            this.Icon = new IconViewModel();
        }

        /// <summary>
        /// Acts only on a real change. The new state is mirrored into Icon and Name, and the owner
        /// is told only when the item becomes selected, never when it is deselected.
        /// </summary>
        public override bool Selected
        {
            get
            {
                return base.Selected;
            }
            set
            {
                if (value != base.Selected)
                {
                    base.Selected = value;
                    this.Icon.Selected = value;
                    this.Name.Selected = value;
                    if (value && this.owner != null)
                    {
                        this.owner.WasSelected(this);
                    }
                }
            }
        }

        /// <summary>
        /// When an item that is already selected is enabled again, it is reported to the owner
        /// again. The owner then hears about that selection once the item becomes usable.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                if (base.Enabled != value)
                {
                    base.Enabled = value;
                    this.Icon.Enabled = base.Enabled;
                    this.Name.Enabled = base.Enabled;
                    if (value && this.Selected && this.owner != null)
                    {
                        this.owner.WasSelected(this);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Selected and Enabled, there is no change check here: every assignment of true is
        /// forwarded to owner.DoMove, even if Moved was already true.
        /// </summary>
        public override bool Moved
        {
            get
            {
                return base.Moved;
            }
            set
            {
                base.Moved = value;
                if (value && this.owner != null)
                    owner.DoMove(this);
            }
        }

        /// <summary>
        /// Set from IsTsgIconVisible each time ReflectBasedOnProgram runs.
        /// </summary>
        public bool TSGVisible
        {
            get { return this.tsgVisible; }
            set
            {
                this.SetProperty(ref this.tsgVisible, value); }
        }

        public bool SideVisible
        {
            get
            {
                return this.sideVisible;
            }

            set
            {
                if (this.sideVisible != value)
                {
                    this.sideVisible = value;
                    this.RaisePropertyChanged("SideVisible");
                }
            }
        }

        public string SideLabel
        {
            get
            {
                return this.sideLabel;
            }

            set
            {
                if (this.sideLabel != value)
                {
                    this.sideLabel = value;
                    this.RaisePropertyChanged("SideLabel");
                }
            }
        }

        public float TitleAlpha
        {
            get { return this.titleAlpha; }
            set
            {
                if (this.titleAlpha != value)
                {
                    this.titleAlpha = value;
                    this.RaisePropertyChanged("TitleAlpha");
                }
            }
        }

        public bool FadeLabel
        {
            get { return this.fadeLabel; }
            set
            {
                if (this.fadeLabel != value)
                {
                    this.fadeLabel = value;
                    this.RaisePropertyChanged("FadeLabel");
                }
            }
        }

        public string TSGIcon
        {
            get { return "prg_tsg_s"; }
        }

        internal override void SetupColors()
        {
            base.SetupColors();
            this.Name.ColorStyle = this.ColorStyle;
            this.Icon.ColorStyle = this.ColorStyle;
            this.Name.FontStyle = Theme.FontStyles.IconLabelActive;
            this.Name.SelectedColor = Theme.BrandAlternate;
            this.Name.NormalColor = Theme.Element;
            this.Name.DisabledColor = Theme.ElementDialog;
            this.Icon.SelectedColor = Theme.BrandAlternate;
            this.Icon.NormalColor = Theme.Element;
            this.Icon.DisabledColor = Theme.ElementDialog;
        }

        /// <summary>
        /// pi is dereferenced on every line, so it must not be null. The display name comes from
        /// ProgramManager rather than from pi itself, and ProgramInformation is stored here for the
        /// later ReflectEnabledState and IsUnSelectedStreamer checks.
        /// </summary>
        public void ReflectBasedOnProgram(ProgramInformation pi)
        {
            this.Name.Text = ProgramManager.GetProgramInformationName(pi); 
            this.Icon.IconName = pi.Icon;
            this.ProgramInformation = pi;
            this.EnvironmentId = pi.EnvironmentId;
            this.TSGVisible = this.IsTsgIconVisible(pi);
        }

        /// <summary>
        /// In mix-in the badge is hidden whatever the program's own setting is.
        /// </summary>
        private bool IsTsgIconVisible(ProgramInformation pi)
        {
            if(ProgramManager.IsMixIn) return false;
            return ProgramManager.IsTSGEnabled(pi);
        }
      

        /// <summary>
        /// Does nothing until ReflectBasedOnProgram has stored a program, so the carousel calls it
        /// right after that method.
        /// </summary>
        public void ReflectEnabledState()
        {
            if (this.ProgramInformation == null)
                return;

            if(IsProgramDisabled())
            {
                this.Enabled = false;
            }
            else
                this.Enabled = true;
        }

        /// <summary>
        /// Checks run in priority order: boot from charging, then no connected instruments, then
        /// mix-in with an unselected streamer, then auto-program mismatch. For example, in mix-in
        /// an item with Index 7 that is not the selected program is disabled. If Index 7 is the
        /// selected program, the check falls through to the auto-program test, which disables it
        /// only when auto program is active and it is not the auto program.
        /// </summary>
        private bool IsProgramDisabled()
        {
            if (ChargingManager.BootFromCharging)
                return true;

            else if (!ProgramManager.IsHIsConnected)
                return true;

            else
            {
                if (ProgramManager.IsMixIn)
                {
                    if (IsUnSelectedStreamer())
                    {
                        return true;
                    }
                }

                if(ProgramManager.IsInAutoProgram)
                {
                    if (!ProgramManager.IsProgramAutoProgram(ProgramInformation))
                        return true;
                }


                return false;
            }
        }

        /// <summary>
        /// True only for one of the three streamer indices that is not the currently selected
        /// program.
        /// </summary>
        private bool IsUnSelectedStreamer()
        {
            return IsStreamerProgram(this.ProgramInformation) && !this.ProgramManager.IsProgramInformationSelected(this.ProgramInformation);
        }

        private bool IsStreamerProgram(ProgramInformation pi)
        {
            return pi.Index == StreamerProgram1Index ||
                pi.Index == StreamerProgram2Index ||
                pi.Index == StreamerProgram3Index;
        }

        /// <summary>
        /// Used by the carousel as the CanExecute test of its select command.
        /// </summary>
        public bool CanSelectProgram()
        {
            return Enabled;
        }

    }
}
