/*
 * Drives the fine-tuning screen. It covers the bass/middle/treble gain sliders, the sound-enhancer
 * and tinnitus child view models, a two-tab panel, and a footer with a reset button and an
 * add/save-favourite button. The constructor builds the children, header and tab panel first, then
 * the footer, then calls UpdateModels, which needs the footer and its commands to exist.
 * Hearing-system events (connectivity, program selection, instrument property changes) come back
 * in through the overrides and refresh the views. User edits go out through SetGainInfo and
 * SetSEFeature, which write to each connected side inside DelayHearingUpdates. Short status
 * messages go through ToastIt and clear themselves after two seconds.
 */
using Gandalf.Commands;
using Gandalf.Home;
using Gandalf.Home.SmartAdjust;
using Gandalf.Managers.VolumeManager;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.FineTuning;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Common.Tracking;

namespace Gandalf.ViewModels
{

	public class FineTuningViewModel : HIConnectedViewModel
	{
		

		public FontStyle TitleFontStyle
		{
			get;
			set;
		} = SharedThemeManager.DarkTheme.FontStyles.Title;

		public FooterViewModel FooterViewModel
		{
			get;
			private set;
		}

		public SEViewModel SoundEnhancer
		{
			get;
			private set;
		}

		public GainViewModel GainViewModel 
		{ 
			get; 
			private set; 
		}

		public TSGViewModel TinnitusViewModel
		{
			get;
			private set;
		}

		public SegmentedViewModel TabPanel
		{
			get;
			private set;
		}

		private MvxCommand resetButton;
		private MvxCommand saveOrAddFavoriteButton;
		public IMvxCommand CloseFineTuneCommand { get; private set; }
		private CanAddFavoriteCommand canAddFavorite;

		/// <summary>
		/// Bounds of the gain readout. SetGainChanging subtracts MaxGain from a 0–12 value, so the
		/// text shown runs from MinGain to MaxGain.
		/// </summary>
		public const int MaxGain = 6;
		public const int MinGain = -6;
		/// <summary>
		/// Generation counter for ToastIt, so that only the most recent toast clears the Toast
		/// text.
		/// </summary>
		int id = 0;
		string toast = "";

		public string Toast
		{
			get
			{
				return toast;
			}
			set
			{
				toast = value;
				RaisePropertyChanged(() => Toast);
			}
		}
		string gainTV;
		public string GainTV
		{
			get
			{
				return gainTV;
			}
			set
			{
				gainTV = value;
				RaisePropertyChanged(() => GainTV);
			}
		}

		bool showGainTV = false;
		public bool ShowGainTV
		{
			get
			{
				return showGainTV;
			}
			set
			{
				if (showGainTV != value)
				{
					showGainTV = value;
					RaisePropertyChanged(() => ShowGainTV);
				}
			}
		}

		bool showTinnitusMenu = false;
		public bool ShowTinnitusMenu
		{
			get
			{
				return showTinnitusMenu;
			}
			set
			{
				if (showTinnitusMenu != value)
				{
					showTinnitusMenu = value;
					RaisePropertyChanged(() => ShowTinnitusMenu);
				}
			}
		}

		string currentProgramName;
		public string CurrentProgramName
		{
			get { return currentProgramName; }
			set
			{
				currentProgramName = value;
				RaisePropertyChanged(() => CurrentProgramName);
			}
		}

		HeaderViewModel header;
		public HeaderViewModel HeaderViewModel
		{
			get
			{
				return header;
			}
			set
			{
				if (SetProperty(ref header, value)) { }
			}
		}
		private GainInfo currentGainInfo;
		public GainInfo CurrentGainInfo
		{
			get
			{
				return currentGainInfo;
			}
			set
			{
				currentGainInfo = value;
				RaisePropertyChanged(() => CurrentGainInfo);
			}
		}

		ISmartAdjustmentManager smartManager;

		public FineTuningViewModel(IVolumeManager volumeManager, ISmartAdjustmentManager smartManager) : base(volumeManager)
		{
			this.smartManager = smartManager;
			SharedThemeManager.Theme = SharedThemeManager.DarkTheme;
		
			SoundEnhancer = new SEViewModel(this);
			TinnitusViewModel = new TSGViewModel(this);
			GainViewModel = new GainViewModel(this);

			HeaderViewModel = HeaderViewModelFactory.CreateHeader("",ColorStyles.Dark).AddCloseButton(this);
			TabPanel = new SegmentedViewModel(new[] {
				new SegmentViewModel ("", "") {Title = Strings.FineTuneSwitchButtonTitleFinetune},
				new SegmentViewModel ("", "") {Title = Strings.FineTuneSwitchButtonTitleTinnitusManager}
			})
			{                
				BackColor = PelnoDor.Empty
			};

			// Records one access when the screen opens. The tab handler below records another each
			// time the user comes back to tab 0.
			SoundEnhancerTracker.Accessed(this.ProgramManager.GetCurrentSelectedEnvironmentID(), (uint)this.ProgramManager.GetCurrentSelectedProgramIndex(), this.ProgramManager.IsInFavorite);

			TabPanel.SelectedIndexChanged += (sender, e) =>
			{
				SegmentedViewModel seg = sender as SegmentedViewModel;
				if (seg.SelectedIndex == 0)
					SoundEnhancerTracker.Accessed(this.ProgramManager.GetCurrentSelectedEnvironmentID(), (uint)this.ProgramManager.GetCurrentSelectedProgramIndex(), this.ProgramManager.IsInFavorite);
			};

			CloseFineTuneCommand =  new MvxCommand(() =>
			{
				Close(this);
			});

			// BuildPageViewModels must run first, because UpdateModels indexes
			// FooterViewModel.ButtonList and reads resetButton.
			BuildPageViewModels();
			UpdateModels();
		}

		private ToolbarButtonViewModel CreateToolbarButton(string icon, string title, IMvxCommand execute)
		{
			return new ToolbarButtonViewModel
			{
				Icon = new IconViewModel { IconName = icon, NormalColor = new PelnoDor() { Alpha = 0 } },
				Label = new LabelViewModel { Text = title, FontStyle = SharedThemeManager.DarkTheme.FontStyles.Button1 },
				NormalColor = SharedThemeManager.DarkTheme.Element,
				DisabledColor = SharedThemeManager.DarkTheme.SliderTrack,
				PressedColor = SharedThemeManager.DarkTheme.ElementContrast,
				DisabledSelectedColor = SharedThemeManager.DarkTheme.SliderTrack,
				Enabled = true,
				Click = execute
			};
		}

		private void BuildPageViewModels()
		{
			// A single instance is shared by AddOrSaveFavorite and CanAddOrSaveFavorite, so the
			// button's enabled state and its action use the same check.
			canAddFavorite = new CanAddFavoriteCommand(Mvx.GetSingleton<FavoriteManager>(), false);

			// The command fields are assigned inside the calls so that later code can call
			// RaiseCanExecuteChanged on them. The reset button is added first and the favourite
			// button second.
			FooterViewModel = FooterViewModelFactory.CreateFooter(ColorStyles.Dark)
				.AddButtonNoColorStyle(CreateToolbarButton("icon_reset_s", Strings.FineTuneButtonReset, resetButton = new MvxCommand(ResetProgram, CanReset)))
				.AddButtonNoColorStyle(CreateToolbarButton("icon_plus_s", Strings.ProgOverviewButtonAdd, saveOrAddFavoriteButton = new MvxCommand(AddOrSaveFavorite, CanAddOrSaveFavorite)));

			// Can-execute changes are marshalled to the UI thread, whatever thread the
			// hearing-system events arrive on.
			resetButton.ShouldAlwaysRaiseCECOnUserInterfaceThread = true;
			saveOrAddFavoriteButton.ShouldAlwaysRaiseCECOnUserInterfaceThread = true;
		}

		public bool GainEnabled
		{
			get
			{
				// False while the paired instrument is running Satisfy, or when no instrument is
				// connected.
				return !HearingSystem.GetPairedHearingInstrument().OngoingSatisfy && HearingSystem.AnyConnectedHearingInstruments();
			}
		}

		public GainInfo UpdateGainView
		{
			get
			{
				return HearingSystem.GetHearingInstrumentWithBestAvailableState().GainInfo;
			}
		}

		public void SetGainChanging(GainType gaintype, float value) 
		{
			ShowGainTV = true; 
			// Maps a 0–1 slider position to a signed step. For example, value 0.5 gives Round(6) −
			// 6 = 0, value 1 gives 12 − 6 = 6, and value 0 gives −6.
			int tvValue = (int)Math.Round(12f * value) - MaxGain;
			GainTV = tvValue.ToString();
		}

		internal override void ConnectivityChanged(IHearingInstrument hearingInstrument)
		{
			UpdateModels();
		}


		internal override void ProgramSelectionChanged(object source, EventArgs args)
		{
			UpdateModels();
		}

		/// <summary>
		/// Refreshes the whole screen from the hearing system. It is called at construction, on
		/// connectivity and program changes, after saving a favourite, and when an instrument
		/// reports a GainInfo change.
		/// </summary>
		private void UpdateModels()
		{
			UpdateProgramName();
			UpdateGains();
			UpdateSE();
			UpdateTSG();
			// The reset button (index 0) is enabled from CanReset. Index
			// 1 is the favourite button. This order follows the AddButtonNoColorStyle calls in
			// BuildPageViewModels.
			FooterViewModel.ButtonList[0].Enabled = CanReset();

			// The favourite button turns into a Save button with a check icon while a favourite is
			// active, and back into Add with a plus icon otherwise.
			var favorite = ProgramManager.Favorite;
			if (favorite != null)
			{
				FooterViewModel.ButtonList[1].Label.Text = Strings.FavoriteDetailsButtonSave;
				FooterViewModel.ButtonList[1].Icon.IconName = "icon_check_s";
			}
			else
			{
				FooterViewModel.ButtonList[1].Label.Text = Strings.ProgOverviewButtonAdd;
				FooterViewModel.ButtonList[1].Icon.IconName = "icon_plus_s";
			}
		}

		private void UpdateProgramName()
		{
			CurrentProgramName = this.ProgramManager.ProgramName;
			HeaderViewModel.Title.Text = CurrentProgramName;
		}

		/// <summary>
		/// Builds the gain shown on the sliders as the per-band minimum across connected
		/// instruments. It starts from the best-available instrument and lowers each band for every
		/// other one. For example, bass 3 on one side and −1 on the other shows −1. The minima are
		/// written into the object Clone returns.
		/// </summary>
		Model.GainInfo GetSmallestGain()
		{
			var best = HearingSystem.GetHearingInstrumentWithBestAvailableState();

			GainInfo g = best.GainInfo.Clone();
			foreach (var other in HearingSystem.GetConnectedHearingInstruments())
			{
				if (other == best)
					continue;

				GainInfo ogi = other.GainInfo;
				g.Bass = Math.Min(g.Bass, ogi.Bass);
				g.Middle = Math.Min(g.Middle, ogi.Middle);
				g.Treble = Math.Min(g.Treble, ogi.Treble);
			}
			return g;
		}



		void UpdateGains()
		{
			// If any connected instrument is running Satisfy, the sliders are disabled and the
			// in-progress indicator is shown. Otherwise the sliders are enabled only while
			// something is connected.
			bool ongoingSatifyOnAnyTinnitusMaskers = HearingSystem.GetConnectedHearingInstruments().Any(best => best.OngoingSatisfy);
			GainViewModel.ModelGainInfo = this.GetSmallestGain();
			GainViewModel.SatifyInProgressVisible = ongoingSatifyOnAnyTinnitusMaskers;
			if (GainViewModel.SatifyInProgressVisible)
			{
				GainViewModel.Enabled = false;
			}
			else
			{
				GainViewModel.Enabled = HearingSystem.AnyConnectedHearingInstruments();
			}
			// Thumb colour follows the enabled state, so disabled sliders take the track colour.
			foreach (var slider in GainViewModel.BassMiddleTrebleSliders) slider.Slider.ThumbColor = GainViewModel.Enabled ? SharedThemeManager.DarkTheme.ElementContrast : SharedThemeManager.DarkTheme.SliderTrack;
		}

		void UpdateSE()
		{
			SoundEnhancer.Update(HearingSystem, this.ProgramManager, this.ChargingManager);
		}

		void UpdateTSG()
		{
			// The tinnitus tab exists only when some high-level tinnitus feature is enabled. When
			// it is hidden, the selection is first moved back to tab 0 so the panel is not left on
			// the tinnitus page.
			if (HearingSystem.AnyEnabledHighLevelTinnitusManagerFeaturesForStdFeaturesPrograms())
			{
				TinnitusViewModel.ReflectUI(HearingSystem);
				TabPanel.Visible = true;
			}
			else
			{
				TabPanel.SelectedIndex = 0;
				TabPanel.Visible = false;
			}
		}

		/// <summary>
		/// Writes the same GainInfo object to each side that is currently connected, and skips a
		/// disconnected side. It then re-evaluates whether Reset is available.
		/// </summary>
		public void SetGainInfo(GainInfo info)
		{
			DelayHearingUpdates(() =>
			{
				IHearingInstrument left = HearingSystem.HILeft;
				IHearingInstrument right = HearingSystem.HIRight;
				if (left.State == HearingInstrumentState.Connected)
					left.GainInfo = info;
				if (right.State == HearingInstrumentState.Connected)
					right.GainInfo = info;
				resetButton.RaiseCanExecuteChanged();
			});
		}

		/// <summary>
		/// Sets the named feature on the selected program of each connected side, then re-evaluates
		/// Reset the same way SetGainInfo does.
		/// </summary>
		public void SetSEFeature(string feature, string value)
		{
			DelayHearingUpdates(() =>
			{
				IHearingInstrument left = HearingSystem.HILeft;
				IHearingInstrument right = HearingSystem.HIRight;
				if (left.State == HearingInstrumentState.Connected)
					left.GetSelectedProgram().SetCurrentFeatureValueForFeatureWithName(feature, value, true);
				if (right.State == HearingInstrumentState.Connected)
					right.GetSelectedProgram().SetCurrentFeatureValueForFeatureWithName(feature, value, true);
				resetButton.RaiseCanExecuteChanged();
			});
		}

		/// <summary>
		/// Looks up the smart adjustment for the primary instrument's selected program. If a
		/// definition is selected, it optionally toasts and tracks the deactivation, then clears
		/// the selection. Reset availability is re-evaluated in every case.
		/// </summary>
		void ClearSmartButtons(bool notify = true)
		{
			IHearingInstrument primary = HearingSystem.GetHearingInstrumentWithBestAvailableState();
			var adjs = smartManager.GetAdjustmentFromEnvironment((int)primary.GetSelectedProgram().Index, -1);
			if(adjs.SelectedDefinition != null)
			{
				if (notify)
				{
					ToastIt(String.Format(Strings.FineTuneToastSmartButtonDeselected, Strings.ResourceManager.GetString(adjs.SelectedDefinition.Key, Strings.Culture)));
                    QuickButtonTracker.Selected(adjs.SelectedDefinition.EnvironmentId, (int)this.ProgramManager.GetCurrentSelectedProgramIndex(), adjs.SelectedDefinition.Id, "Deactivated", "SmartPhone");

                }
                adjs.SelectedDefinition = null;
			}
			resetButton.RaiseCanExecuteChanged();
		}

        /// <summary>
        /// Inside a favourite, this re-applies the stored favourite. Otherwise it resets each
        /// connected instrument's selected program to fitted values, and toasts only if at least
        /// one instrument was connected.
        /// </summary>
        public void ResetProgram()
        {
            DelayHearingUpdates(() =>
            {
                if (this.ProgramManager.IsInFavorite)
                {
                    Mvx.GetSingleton<FavoriteManager>().ApplyFavorite(this.ProgramManager.Favorite);
                    ToastIt(Strings.FineTuneToastReset);
                }
                else
                {
                    foreach (var hi in HearingSystem.GetConnectedHearingInstruments())
                    {
                        hi.ResetSelectedProgramToFittedValues(true);
                    }

                    if (HearingSystem.GetConnectedHearingInstruments().Count > 0)
                    {
                        ToastIt(Strings.FineTuneToastReset);
                    }
                }
                SoundEnhancerTracker.Reset(1u, 1u, this.ProgramManager.IsInFavorite);
            });
        }


        /// <summary>
        /// Returns false when no instrument is connected. In a favourite, it is true once the
        /// instruments differ from the favourite. Otherwise it is judged only on the best-available
        /// instrument's selected program.
        /// </summary>
        public bool CanReset()
        {
            if (!this.ProgramManager.IsHIsConnected)
                return false;

            if (this.ProgramManager.IsInFavorite)
            {
				return this.ProgramManager.HasHIChangedFromFavorite();
			}

			IHearingInstrument primary = HearingSystem.GetHearingInstrumentWithBestAvailableState();
			return !primary.IsSelectedProgramAtFittedValues();
		}

		/// <summary>
		/// In a favourite, the current settings overwrite it only when the command allows it; the
		/// footer and both buttons are then refreshed and a toast confirms. Outside a favourite,
		/// the command is executed directly. The button's enabled state comes from
		/// CanAddOrSaveFavorite.
		/// </summary>
		public void AddOrSaveFavorite()
		{
			if (this.ProgramManager.IsInFavorite)
			{
                if (canAddFavorite.CanExecute())
                {
                    canAddFavorite.Execute();
                    UpdateModels();
                    saveOrAddFavoriteButton.RaiseCanExecuteChanged();
                    resetButton.RaiseCanExecuteChanged();
                    ToastIt($"{this.ProgramManager.ProgramName} was updated with the current settings");
                }
			}
			else
			{
				canAddFavorite.Execute();
			}
		}

		public bool CanAddOrSaveFavorite()
		{
			return canAddFavorite.CanExecute();
		}

		/// <summary>
		/// Each call takes a new id and checks it again after 2000 ms. For example, toast A is
		/// shown at 0 s (id 1) and toast B at 1 s (id 2). At 2 s, A sees id 2 and leaves B on
		/// screen; B clears at 3 s.
		/// </summary>
		private async void ToastIt(string message)
		{
			id++;
			var cid = id;
			Toast = message;
			await Task.Delay(2000);
			if (cid == id)
			{
				Toast = "";
			}
		}
        
		// reFlect model changes
		internal override void HearingSystemPropertyListener(object sender, PropertyChangedEventArgs pce)
		{
			// A GainInfo change refreshes everything. A feature-value change refreshes only the
			// sound-enhancer and tinnitus views. Both buttons and the reset button's Enabled flag
			// are re-evaluated for every property change, including changes whose sender is not an
			// instrument.
			base.HearingSystemPropertyListener(sender, pce);
			IHearingInstrument hi = sender as IHearingInstrument;
			if(hi != null)
			{
				if (pce.PropertyName == "GainInfo")
				{
					UpdateModels();
				}
				if (pce.PropertyName == "CurrentFeatureValuesChanged")
				{
					UpdateSE();
					UpdateTSG();
				}
			}
			resetButton.RaiseCanExecuteChanged();
			saveOrAddFavoriteButton.RaiseCanExecuteChanged();
			FooterViewModel.ButtonList[0].Enabled = CanReset();
		}
    }
}
