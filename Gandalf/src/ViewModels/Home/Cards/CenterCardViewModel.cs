/*
 * Maps one ProgramInformation onto the bindable state of a home-screen card. ReflectState works in
 * two stages. First it picks the title and icons, depending on whether the card's side is in a
 * mix-in. Then it picks colors and CardState from the connection and mute state. Every bindable
 * property except ProgramSide and CardState goes through SetProperty, so views are notified only
 * when a value really changes. The call manager and program manager are injected. The hearing
 * model is fetched once at construction, and GetCurrentMixInType reads it again on each refresh.
 */
using MvvmCross.Core.ViewModels;
using Gandalf.Managers.CallManager;
using Resources;
using Model;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.Home.Cards
{
    /// <summary>
    /// State of the home screen's center program card: title, icons and colors for the program
    /// shown on ProgramSide.
    /// </summary>
    public class CenterCardViewModel : MvxViewModel
    {
        /// <summary>
        /// Backing fields for the bindable properties below; ReflectState writes only the title,
        /// icon and color ones.
        /// </summary>
        private string _icon;
        private string _title;
        private PelnoDor _iconTintColor;
        private PelnoDor _titleColor;
        private PelnoDor _topIconTintColor;
        private PelnoDor _backgroundColor;
        private string _baseIcon;
        private string _tsgIcon;
        private bool _isUnMuteVisible;
        private IMvxCommand _unMuteCommand;
        private bool _leftVolumeLabelVisible;
        private string _centerVolume;
        private bool _rightVolumeLabelVisible;
        private bool _centerVolumeVisible;

        /// <summary>
        /// MuteIcon is written by Muted; TsgXsIcon is used by DefaultTitleAndIcons when the program
        /// has TSG enabled.
        /// </summary>
        const string MuteIcon = "card_mute_l";
        const string TsgXsIcon = "Icon_tinnitus_s";

        /// <summary>
        /// Chosen by MixInTitleAndIcons according to whether a call is active.
        /// </summary>
        const string PhoneIcon = "card_phone_l";
        const string MediaIcon = "card_media_l";

        private readonly IProgramManager ProgramManager;
        private readonly ICallManager CallManager;
        private readonly IHearingModel HearingModel;

        public CenterCardViewModel( ICallManager callManager, IProgramManager programManager )
        {
            CallManager = callManager;
            ProgramManager = programManager;

            // Read once here, so the hearing model registered at construction time answers every
            // later mix-in check.
            HearingModel = Mvx.GetSingleton<IHearingModel>();
        }

        /// <summary>
        /// A null program leaves the card as it was; titles and icons go first because Muted then
        /// replaces Icon.
        /// </summary>
        public void ReflectState(ProgramInformation pi)
		{
            if (pi == null) return;

            SetupTitleAndIcons(pi);
            SetupColors(pi);

		}

        private void SetupTitleAndIcons(ProgramInformation pi)
        {
            // During a mix-in the call or streaming title and icon replace the program's own, with
            // the program shown as small icons.
            if (IsCurrentSideInMixIn())
            {
                MixInTitleAndIcons(pi);
            }
            else
                DefaultTitleAndIcons(pi);
        }

        private void MixInTitleAndIcons(ProgramInformation pi)
        {
            // A call takes precedence; any other mix-in is shown as audio streaming. For example,
            // a side whose mix-in state is not NoMixIn while IsInCall is false gets the streaming
            // title and MediaIcon.
            if (CallManager.IsInCall )
            {
                Title = Strings.ProgramNameMixInPhoneCall;
                Icon = PhoneIcon;
            }
            else
            {
                Title = Strings.ProgramNameMixInAudioStreaming;
                Icon = MediaIcon;
            }

            // The environment icon appears only for favorites; an empty string hides it.
            BaseIcon = ProgramManager.IsFavorite(pi) ? Gandalf.Utils.ImageResourceFactory.ImageFromEnvironmentID(pi.EnvironmentId, IconSize.IconExtraSmall) : string.Empty;
            // In a mix-in the small marker shows the program's own very small icon rather than the
            // tinnitus icon, so the program still appears beside the call or streaming icon.
            TsgIcon =pi.IconVerySmall;
           
        }

        private void DefaultTitleAndIcons(ProgramInformation pi)
        {
            Title = ProgramManager.GetProgramInformationName(pi);
            // The large program icon may still be replaced by MuteIcon when SetupColors picks the
            // muted look.
            Icon = pi.IconLarge;
            BaseIcon = ProgramManager.IsFavorite(pi) ? Gandalf.Utils.ImageResourceFactory.ImageFromEnvironmentID(pi.EnvironmentId, IconSize.IconExtraSmall) : string.Empty;
            // An empty string hides the tinnitus marker when TSG is not enabled for this program.
            TsgIcon = ProgramManager.IsTSGEnabled(pi) ? TsgXsIcon : string.Empty;
        }

        private void SetupColors(ProgramInformation pi)
        {
            // A disconnected side also uses the connected colors; the muted look applies only when
            // connected, muted and not in a mix-in.
            if (ProgramManager.IsConnected(this.ProgramSide))
            {
                if (ShowMutedCard(pi))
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
                // The disconnected branch also ends in Connected, so CardState reads Connected
                // here as well.
                Connected();
            }
        }

        void Connected()
        {
            TitleColor = SharedThemeManager.DarkTheme.Background3;
            IconTintColor = SharedThemeManager.DarkTheme.Background3;
            BackgroundColor = SharedThemeManager.DarkTheme.Brand;
            // Assigned after TitleColor so the top icon takes the color that was just set.
            TopIconTintColor = TitleColor;
            CardState = CardState.Connected;
        }
		void Muted()
		{
			TitleColor = SharedThemeManager.DarkTheme.Background;
			IconTintColor = SharedThemeManager.DarkTheme.BrandAlternate;
			BackgroundColor = SharedThemeManager.DarkTheme.Element;
			TopIconTintColor = TitleColor;
			// Overrides the icon chosen by SetupTitleAndIcons; this is why titles and icons must
			// be set first.
			Icon = MuteIcon;
			CardState = CardState.Muted;
		}
		/// <summary>
		/// Sets the darker colors with CardState Disconnected and leaves Icon unchanged.
		/// </summary>
		void Disabled()
		{
			TitleColor = SharedThemeManager.DarkTheme.Background;
			IconTintColor = SharedThemeManager.DarkTheme.Background;
			BackgroundColor = SharedThemeManager.DarkTheme.Element;
			TopIconTintColor = TitleColor;
			CardState = CardState.Disconnected;
		}


		bool ShowMutedCard(ProgramInformation pi)
		{
			// Both conditions are checked for this card's side. A muted side that is also in a
			// mix-in shows the connected look, so the call or streaming icon is kept.
			return ProgramManager.IsMuted(pi, this.ProgramSide) && !IsCurrentSideInMixIn();
		}

        private bool IsCurrentSideInMixIn()
        {
            // Any state other than NoMixIn counts as a mix-in, whatever its kind.
            return GetCurrentMixInType() != HIMixInState.NoMixIn;
        }

        /// <summary>
        /// Left and Right read that aid; any other side uses the instrument in the best available
        /// state.
        /// </summary>
        private HIMixInState GetCurrentMixInType()
        {
            var system = HearingModel.CurrentHearingSystem;
            // The initial NoMixIn is overwritten by each branch below.
            var mixInState = HIMixInState.NoMixIn;
            if (this.ProgramSide == ProgramSide.Left)
            {
                mixInState = system.HILeft.MixInState;
            }
            else if (this.ProgramSide == ProgramSide.Right) 
            {
                mixInState = system.HIRight.MixInState;
            }
            else
            {
                // Used for any ProgramSide value other than Left or Right.
                mixInState = system.GetHearingInstrumentWithBestAvailableState().MixInState;
            }
            return mixInState;
        }

        public string Icon
        {
            get { return _icon; }
            set { SetProperty(ref _icon, value); }
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public PelnoDor IconTintColor
        {
            get { return _iconTintColor; }
            set { SetProperty(ref _iconTintColor, value); }
        }

        public PelnoDor TitleColor
        {
            get { return _titleColor; }
            set { SetProperty(ref _titleColor, value); }
        }

        public PelnoDor BackgroundColor
        {
            get { return _backgroundColor; }
            set { SetProperty(ref _backgroundColor, value); }
        }

        public PelnoDor TopIconTintColor
        {
            get { return _topIconTintColor; }
            set { SetProperty(ref _topIconTintColor, value); }
        }

        public string BaseIcon
        {
            get { return _baseIcon; }
            set { SetProperty(ref _baseIcon, value); }
        }

        public string TsgIcon
        {
            get { return _tsgIcon; }
            set { SetProperty(ref _tsgIcon, value); }
        }

        /// <summary>
        /// ReflectState never writes these unmute and volume properties; they change only when set
        /// from outside.
        /// </summary>
        public bool IsUnMuteVisible {
            get { return _isUnMuteVisible; }
            set { SetProperty(ref _isUnMuteVisible, value); }
        }

        public IMvxCommand UnMuteCommand {
            get { return _unMuteCommand; }
            set { SetProperty(ref _unMuteCommand, value); }
        }

        public bool LeftVolumeLabelVisible {
            get { return _leftVolumeLabelVisible; }
            set { SetProperty(ref _leftVolumeLabelVisible, value); }
        }

        public bool RightVolumeLabelVisible {
            get { return _rightVolumeLabelVisible; }
            set { SetProperty(ref _rightVolumeLabelVisible, value); }
        }

        public bool CenterVolumeVisible {
            get { return _centerVolumeVisible; }
            set { SetProperty(ref _centerVolumeVisible, value); }
        }

        public string CenterVolume {
            get { return _centerVolume; }
            set { SetProperty(ref _centerVolume, value); }
        }

        /// <summary>
        /// Set by the owner before ReflectState; it selects which aid's mix-in and mute state is
        /// read.
        /// </summary>
        public ProgramSide ProgramSide { get; set; }
        /// <summary>
        /// A plain auto-property with no change notification, written by Connected, Muted and
        /// Disabled.
        /// </summary>
        public CardState CardState { get; set; }

    }
}
