/*
 * Builds the grouped help content shown on a help screen and keeps it current as the hearing
 * system and cloud availability change. The constructor stores its dependencies, hooks events on
 * the current hearing system and the cloud manager, and sets SatisfyActivated. It then fills
 * HelpGroups through InitHelpItems. Later changes all go through Reload, which clears HelpGroups
 * and rebuilds every group: a hearing system swap, a configuration or fitting change, a
 * SatisfyActivated change on either instrument, or a cloud availability change. Some groups and
 * items appear only when feature flags, the charging manager, an AI assistant manager singleton or
 * static checker data allow them. Tapping a group stores it in a shared state manager under a new
 * id and navigates to a pager view model.
 */
namespace Gandalf.ViewModels.Help
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Factories;
    using global::Common;
    using MvvmCross.Core.ViewModels;

    /// <summary>
    /// View model whose HelpGroups collection is rebuilt from scratch whenever any watched state
    /// changes, so no group is ever patched in place.
    /// </summary>
    public class HelpViewModel : MvxViewModel
    {
        private PelnoDor collectionViewBackGroundColor;
        /// <summary>
        /// Kept so that each rebuild reads hearingModel.CurrentHearingSystem for feature checks,
        /// rather than the subscribed _hearingSystem field.
        /// </summary>
        private Model.IHearingModel hearingModel;
        /// <summary>
        /// The hearing system whose events are currently subscribed; IsMonoraul also reads it.
        /// </summary>
        private Model.IHearingSystem _hearingSystem;
        private Gandalf.Classes.IChargingManager chargingManager;
        /// <summary>
        /// Queried again on every rebuild, so the What's New group reflects whatever the use case
        /// returns at that moment.
        /// </summary>
        private readonly IGetWhatsNewUseCase GetWhatsNewUseCase;

        /// <summary>
        /// The same collection instance is kept for the view model's lifetime; Reload clears and
        /// refills it rather than replacing it.
        /// </summary>
        public ObservableCollection<HelpGroupsViewModel> HelpGroups { get; set; }

        /// <summary>
        /// Bound to HandleTap in the constructor, so a tapped group is passed straight to that
        /// method.
        /// </summary>
        public MvxCommand<HelpGroupsViewModel> ItemClickedCommand { get; private set; }

        private Gandalf.Classes.IAppInfo appInfo;

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                // The first assignment (while _Title is null) stores the value without raising
                // PropertyChanged, so the constructor's Title assignment is silent. Later
                // assignments notify only when the value differs; assigning null afterwards stores
                // null and notifies, and the next assignment then goes silently through this first
                // branch again.
                if (this._Title == null)
                {
                    _Title = value;
                }
                else if (!this._Title.Equals(value))
                {
                    this._Title = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        public HeaderViewModel HeaderControl { get; set; }

        /// <summary>
        /// True only for MonauralRight or MonauralLeft; every other configuration, including None,
        /// gives false. The configuration is fetched twice per read.
        /// </summary>
        public bool IsMonoraul
        {
            get
            {
                return _hearingSystem.GetHearingSystemConfiguration() == Model.HearingSystemConfiguration.MonauralRight
                    || _hearingSystem.GetHearingSystemConfiguration() == Model.HearingSystemConfiguration.MonauralLeft;
            }
        }

        private bool satisfyActivated;
        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the value is
        /// unchanged. When it is false, InitHelpItems adds the quick buttons group.
        /// </summary>
        public bool SatisfyActivated
        {
            get
            {
                return satisfyActivated;
            }
            set
            {
                satisfyActivated = value;
                RaisePropertyChanged(() => SatisfyActivated);
            }
        }

        /// <summary>
        /// Notifies only on a real change, so assigning the same colour again is silent.
        /// </summary>
        public PelnoDor CollectionViewBackGroundColor
        {
            get
            {
                return collectionViewBackGroundColor;
            }
            set
            {
                if (collectionViewBackGroundColor != value)
                {
                    collectionViewBackGroundColor = value;
                    RaisePropertyChanged("CollectionViewBackGroundColor");
                }
            }
        }

        private Cloud.CloudManager cloudMgr;

        /// <summary>
        /// Wraps the cloud manager so that assigning it also subscribes
        /// CM_CloudAvailabilityChanged, which makes availability changes trigger Reload.
        /// </summary>
        private Cloud.CloudManager CM
        {
            get { return cloudMgr; }
            set
            {
                if (cloudMgr != null)
                {
                    value.CloudAvailabilityChanged -= CM_CloudAvailabilityChanged;
                }

                cloudMgr = value;

                // A null manager leaves no subscription, and CM stays null for the
                // null-conditional check in InitHelpItems.
                if (value != null)
                {
                    value.CloudAvailabilityChanged += CM_CloudAvailabilityChanged;
                }
            }
        }

        /// <summary>
        /// The order matters here: the dependencies, SatisfyActivated and CM must all be set before
        /// InitHelpItems runs, because it reads GetWhatsNewUseCase, hearingModel, chargingManager,
        /// SatisfyActivated and CM.
        /// </summary>
        public HelpViewModel(Model.IHearingModel hearingModel, IGetWhatsNewUseCase getWhatsNewUseCase, Cloud.CloudManager cloudManager, Gandalf.Classes.IChargingManager chargingManager, Gandalf.Classes.IAppInfo appInfo)
        {
            HelpGroups = new ObservableCollection<HelpGroupsViewModel>();
            this.ItemClickedCommand = new MvxCommand<HelpGroupsViewModel>(this.HandleTap);
            this.GetWhatsNewUseCase = getWhatsNewUseCase;
            this.hearingModel = hearingModel;
            this.chargingManager = chargingManager;
            this.appInfo = appInfo;

            // Subscribes to the current system before listening for swaps, so that
            // OnCurrentHearingSystemChanged later has a matching subscription to detach.
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            // Must run before InitHelpItems, since SatisfyActivated decides whether the quick
            // buttons group is built.
            SetSatisfy(hearingModel.CurrentHearingSystem);

            // If cloudManager is null, the cloud section's availability check yields false and the
            // cloud group appears only in demo mode.
            CM = cloudManager;

            this.InitHelpItems();

            // This is the first assignment, so no property change is raised. The header below
            // takes its text from this value.
            Title = Resources.Strings.MyResoundLearningMenuTitleApp;

            // Creates a light header with one left-aligned button that has empty text and runs
            // GoBack.
            HeaderControl = HeaderViewModelFactory
                .CreateHeader(Title, ColorStyles.Light)
                .AddButton(string.Empty, new MvxCommand(GoBack), Alignment.Left);

            // FirstOrDefault finds the back button just added by AddButton, and its icon is set
            // after creation.
            HeaderControl.ButtonList.FirstOrDefault().Icon.IconName = "icon_arrow_back_m";
            global::Common.Tracking.NavigationTracker.Navigation("LearingAboutTheApp");
        }

        void GoBack()
        {
            // Closes this view model through MvvmCross navigation.
            Close(this);
        }

        /// <summary>
        /// These font styles are read from the light theme when the instance is created and are
        /// shared by every label that InitHelpItems builds.
        /// </summary>
        FontStyle HeaderFonstyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft;
        FontStyle TitleFonstyle = SharedThemeManager.LightTheme.FontStyles.Title;
        FontStyle BodyFonstyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonInactive;

        /// <summary>
        /// Detaches from the old system first so its events stop triggering rebuilds, then attaches
        /// to the new one and recomputes SatisfyActivated from it. The groups are rebuilt last, so
        /// they see the new state.
        /// </summary>
        private void OnCurrentHearingSystemChanged(Model.IHearingSystem oldHearingSystem, Model.IHearingSystem newHearingSystem)
        {
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
            SetSatisfy(newHearingSystem);
            Reload();
        }

        /// <summary>
        /// Hooks PropertyChanged on both instruments plus the system's configuration and fitting
        /// events. Each call must be paired with DetachFromHearingSystem on the same system, or
        /// handlers pile up and Reload runs several times per event.
        /// </summary>
        private void AttachToHearingSystem(Model.IHearingSystem newHearingSystem)
        {
            this._hearingSystem = newHearingSystem;
            this._hearingSystem.HILeft.PropertyChanged += OnHearingModelPropertyChanged;
            this._hearingSystem.HIRight.PropertyChanged += OnHearingModelPropertyChanged;
            this._hearingSystem.HearingSystemConfigurationChanged += OnHearingSystemConfigurationChanged;
            this._hearingSystem.HearingSystemFittingChanged += OnHearingSystemFittingChanged;
        }

        /// <summary>
        /// Removes exactly the four handlers that AttachToHearingSystem added, using the system
        /// passed in by the change event.
        /// </summary>
        private void DetachFromHearingSystem(Model.IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHearingModelPropertyChanged;
            oldHearingSystem.HearingSystemConfigurationChanged -= OnHearingSystemConfigurationChanged;
            oldHearingSystem.HearingSystemFittingChanged -= OnHearingSystemFittingChanged;
        }

        private void OnHearingSystemConfigurationChanged(Model.HearingSystemConfiguration hearingSystemConfiguration)
        {
            // A change to None does not rebuild, so the groups keep the content built for the last
            // configuration other than None.
            if (hearingSystemConfiguration != Model.HearingSystemConfiguration.None)
            {
                Reload();
            }
        }

        private void OnHearingSystemFittingChanged()
        {
            Reload();
        }

        /// <summary>
        /// Shared handler for both instruments. It reacts only to the SatisfyActivated property,
        /// whose name comes from PropertyUtility rather than a literal. Groups are rebuilt only
        /// when the reported value differs from the cached one. For example, if the cache holds
        /// false and the left instrument reports true, the cache becomes true and Reload drops the
        /// quick buttons group. The last instrument to report wins.
        /// </summary>
        private void OnHearingModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Model.IHearingInstrument hi = sender as Model.IHearingInstrument;
            if (e.PropertyName == PropertyUtility.GetPropertyName(() => hi.SatisfyActivated))
            {
                if (SatisfyActivated != hi.SatisfyActivated)
                {
                    SatisfyActivated = hi.SatisfyActivated;
                    Reload();
                }
            }
        }

        /// <summary>
        /// Uses the instrument with the best available state. If that instrument is in use, its
        /// flag is adopted; otherwise the value defaults to true, which hides the quick buttons
        /// group.
        /// </summary>
        private void SetSatisfy(Model.IHearingSystem hearingSystem)
        {
            Model.IHearingInstrument hi = hearingSystem.GetHearingInstrumentWithBestAvailableState();
            if (hi.IsInUse)
            {
                SatisfyActivated = hi.SatisfyActivated;
            }
            else
            {
                SatisfyActivated = true;
            }
        }

        /// <summary>
        /// InitHelpItems only appends, so the Clear is needed to avoid duplicate groups. The
        /// explicit HelpGroups notification follows the collection's own change events.
        /// </summary>
        private void Reload()
        {
            HelpGroups.Clear();
            this.InitHelpItems();
            RaisePropertyChanged("HelpGroups");
        }

        /// <summary>
        /// Appends groups in this fixed order: What's New (only when the use case returns items),
        /// programs, status, favorites, finder, quick buttons (only when SatisfyActivated is
        /// false), sound enhancer, tinnitus (only when any high-level tinnitus manager feature is
        /// enabled), volume, then cloud (conditional). Any caller other than the constructor must
        /// clear HelpGroups first.
        /// </summary>
        private void InitHelpItems()
        {
            WhatsNewModel model = GetWhatsNewUseCase.Execute();
            // The test counts the raw items, so the group is still added with an empty list when
            // every item is skipped below.
            if (model.WhatsNewItems.Length > 0)
            {
                ObservableCollection<HelpItemViewModel> whatsnew = new ObservableCollection<HelpItemViewModel>();
                foreach (WhatsNewItemModel item in model.WhatsNewItems)
                {
                    // An item is skipped when either resource key is empty. Otherwise, both texts
                    // are looked up by key in the resource manager using the current resource
                    // culture.
                    if (item.BodyResourceKey != "" && item.HeaderResourceKey != "")
                    {
                        // The image name comes straight from the item model; NormalColor is set to
                        // Empty, as for every other help image here.
                        whatsnew.Add(new HelpItemViewModel() { Body = new LabelViewModel { Text = Resources.Strings.ResourceManager.GetString(item.BodyResourceKey, Resources.Strings.Culture), FontStyle = this.BodyFonstyle }, Title = new LabelViewModel { Text = Resources.Strings.ResourceManager.GetString(item.HeaderResourceKey, Resources.Strings.Culture), FontStyle = this.TitleFonstyle }, HelpImage = new IconViewModel() { IconName = item.Image, NormalColor = PelnoDor.Empty } });
                    }
                }


                // Wraps the collected items in the What's New group with its own header and icon.
                HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.MoreHelpSubmenuWhatsNewLabel, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "menu_whatsnew_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = whatsnew });
            }

            // Program help items vary with the AI assistant setting; see GetValidProgramHelpItems.
            HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitlePrograms, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "icon_main_default_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = this.GetValidProgramHelpItems() });

            // Status items vary with battery charging support; see GetValidStatusHelpItems.
            HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.TabBarStatusTitle, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "icon_status_default_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = this.GetValidStatusHelpItems() });

            // The favorites group is fixed: six image-based items in this order, with no
            // conditions.
            this.HelpGroups.Add(new HelpGroupsViewModel()
            {
                Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleFavorites, FontStyle = this.HeaderFonstyle },
                HelpIconImage = new IconViewModel { IconName = "icon_favorites_s", NormalColor = SharedThemeManager.LightTheme.Element },
                HelpItems = new ObservableCollection<HelpItemViewModel>
                    {
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFavoritesIntroText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesIntroTitle, FontStyle = this.TitleFonstyle },
                                HelpImage = new IconViewModel { IconName = "help_program_menu_favorite", NormalColor = PelnoDor.Empty }
                            },
                        new HelpItemViewModel
                            {
                                Body =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesSaveViaPOText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesSaveViaPOTitle, FontStyle = this.TitleFonstyle },
                                HelpImage =
                                    new IconViewModel
                                        {
                                            IconName = "help_save_favorite_in_program_overview",
                                            NormalColor = PelnoDor.Empty
                                        }
                            },
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFavoritesSaveViaSEText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesSaveViaSETitle, FontStyle = this.TitleFonstyle },
                                HelpImage =
                                    new IconViewModel
                                        {
                                            IconName = "help_save_favorite_in_soundenhancer",
                                            NormalColor = PelnoDor.Empty
                                        }
                            },
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFavoritesEditNameText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel
                                        {
                                            Text = Resources.Strings.HelpFavoritesEditNameTitle,
                                            FontStyle = this.TitleFonstyle
                                        },
                                HelpImage = new IconViewModel { IconName = "help_favorite_rename", NormalColor = PelnoDor.Empty }
                            },
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFavoritesLocationText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesLocationTitle, FontStyle = this.TitleFonstyle },
                                HelpImage =
                                    new IconViewModel { IconName = "help_favorite_location", NormalColor = PelnoDor.Empty }
                            },
                        new HelpItemViewModel
                            {
                                Body =
                                    new LabelViewModel { Text = Resources.Strings.HelpFavoritesDetailsText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel
                                        {
                                            Text = Resources.Strings.HelpFavoritesDetailsTitle,
                                            FontStyle = this.TitleFonstyle
                                        },
                                HelpImage = new IconViewModel { IconName = "help_favorite_summary", NormalColor = PelnoDor.Empty }
                            }
                    }
            });

            // The finder group is fixed at two image-based items.
            this.HelpGroups.Add(new HelpGroupsViewModel()
            {
                Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleFinder, FontStyle = this.HeaderFonstyle },
                HelpIconImage = new IconViewModel { IconName = "menu_finder_s", NormalColor = SharedThemeManager.LightTheme.Element },
                HelpItems = new ObservableCollection<HelpItemViewModel>
                    {
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFinderMapText, FontStyle = this.BodyFonstyle },
                                Title = new LabelViewModel { Text = Resources.Strings.HelpFinderMapTitle, FontStyle = this.TitleFonstyle },
                                HelpImage = new IconViewModel { IconName = "help_finder_map", NormalColor = PelnoDor.Empty }
                            },
                        new HelpItemViewModel
                            {
                                Body = new LabelViewModel { Text = Resources.Strings.HelpFinderNearbyText, FontStyle = this.BodyFonstyle },
                                Title =
                                    new LabelViewModel { Text = Resources.Strings.HelpFinderNearbyTitle, FontStyle = this.TitleFonstyle },
                                HelpImage = new IconViewModel { IconName = "help_finder_sliders", NormalColor = PelnoDor.Empty }
                            }
                    }
            });

            // Added only when SatisfyActivated is false. It holds a single item that uses a video
            // instead of an image.
            if (!SatisfyActivated)
            {
                this.HelpGroups.Add(new HelpGroupsViewModel()
                {
                    Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleQuickButtons, FontStyle = this.HeaderFonstyle },
                    HelpIconImage = new IconViewModel { IconName = "icon_quickbuttons_s", NormalColor = SharedThemeManager.LightTheme.Element },
                    HelpItems = new ObservableCollection<HelpItemViewModel>
                        {
                            new HelpItemViewModel
                                {
                                    Body = new LabelViewModel { Text = Resources.Strings.HelpQuickButtonsQBText, FontStyle = this.BodyFonstyle },
                                    Title =
                                        new LabelViewModel { Text = Resources.Strings.HelpQuickButtonsQBTitle, FontStyle = this.TitleFonstyle },
                                        HelpVideo = "help_quickbuttons"
                                }
                        }
                });
            }

            // The sound enhancer group is always present, but its items depend on enabled
            // features.
            this.HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleSoundEnhancer, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "icon_finetune_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = this.GetValidSoundEnhancerHelpItems() });

            // Reads the current hearing system from the model at rebuild time, so a swapped system
            // is reflected after Reload.
            if (hearingModel.CurrentHearingSystem.AnyEnabledHighLevelTinnitusManagerFeaturesForStdFeaturesPrograms())
            {
                HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleTSG, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "icon_tinnitusmanager_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = this.GetValidTinnitusHelpItems() });
            }

            this.HelpGroups.Add(new HelpGroupsViewModel() { Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleVolumeControls, FontStyle = this.HeaderFonstyle }, HelpIconImage = new IconViewModel { IconName = "icon_volume_outlined_s", NormalColor = SharedThemeManager.LightTheme.Element }, HelpItems = this.GetValidVolumeHelpItems() });

            // Requires the static CloudDisabled flag to be false, and also either a cloud manager
            // whose availability is not hidden or demo mode. When CM is null, the null-conditional
            // result is null, null == false is false, and only demo mode can let the group
            // through. Availability changes call Reload, so this check is re-evaluated.
            if (!Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled
                && (CM?.CloudAvailability.IsHidden == false || Classes.DemoModeHelper.IsInDemoMode))
            {
                HelpGroups.Add(new HelpGroupsViewModel() 
                { 
                    Header = new LabelViewModel { Text = Resources.Strings.HelpChapterTitleROS, FontStyle = HeaderFonstyle }, 
                    HelpIconImage = new IconViewModel { IconName = "ros_update_s", NormalColor = SharedThemeManager.LightTheme.Element }, 
                    HelpItems = GetValidROSHelpItems() 
                });
            }
        }

        /// <summary>
        /// Produces five items when RSRDisabled is false (four request and fitting items, then the
        /// software update item). Otherwise it produces only the software update item.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidROSHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();
            
            if (!Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.RSRDisabled)
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpROSIntroText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpROSIntroTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "assist_intro", NormalColor = PelnoDor.Empty } });
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpROSSendRequestText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpROSSendRequestTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "assist_send_req", NormalColor = PelnoDor.Empty } });
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpROSFittingRatingText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpROSFittingRatingTitel, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_rating", NormalColor = PelnoDor.Empty } });
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpROSUpdateText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpROSUpdateTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "assist_fit_update", NormalColor = PelnoDor.Empty } });
            }

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpROSSoftwareUpdateText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpROSSoftwareUpdateTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "assist_install_update", NormalColor = PelnoDor.Empty } });

            return arr;
        }

        /// <summary>
        /// Intro and tones are always first and reset is always last, with up to three
        /// feature-gated items in between, so the list holds 3 to 6 items. For example, if only
        /// Speech.Focus is enabled for any standard features program, the list is intro, tones,
        /// speech, reset.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidSoundEnhancerHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerIntroText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerIntroTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_sound_enhancer" });
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerTonesText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerTonesTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_tones" });


            // Each feature check asks whether the named key is enabled in any standard features
            // program of the current system.
            if (hearingModel.CurrentHearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Pnr.Mode"))
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerNoiseText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerNoiseTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_noise", NormalColor = PelnoDor.Empty } });
            }

            if (hearingModel.CurrentHearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Speech.Focus"))
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerSpeechText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerSpeechTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_focus", NormalColor = PelnoDor.Empty } });
            }

            if (hearingModel.CurrentHearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("WindNoiseReduction"))
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerWindText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerWindTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_wind", NormalColor = PelnoDor.Empty } });
            }

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerResetText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpSoundEnhancerResetTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_reset", NormalColor = PelnoDor.Empty } });

            return arr;
        }


        /// <summary>
        /// The two connectivity items are always present. The three battery items follow only when
        /// BatteryChargingSupported is true, giving 2 or 5 items.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidStatusHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpConnectivityOverviewText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpConnectivityOverviewTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_connection", NormalColor = PelnoDor.Empty } });
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpConnectivityMissingText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpConnectivityMissingTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_connectionerror", NormalColor = PelnoDor.Empty } });

            if (chargingManager.BatteryChargingSupported == true)
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpBatteryOverviewText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpBatteryOverviewTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_batterystatus" });
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpChargeOverviewText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpChargeOverviewTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_batterycharging" });
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpRebootOverviewText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpRebootOverviewTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_reboot", NormalColor = PelnoDor.Empty } });
            }

            return arr;
        }

        /// <summary>
        /// Three fixed volume items, plus a fourth when the AI assistant manager is enabled. The
        /// manager singleton is resolved again on every rebuild.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidVolumeHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsVolumeText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsVolumeTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_volume" });
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsSplitText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsSplitTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_splitvolume", NormalColor = PelnoDor.Empty } });
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsMuteText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsMuteTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_mute", NormalColor = PelnoDor.Empty } });
            if (MvvmCross.Platform.Mvx.GetSingleton<Managers.AIAssistantManager.IAIAssistantManager>().IsEnabled)
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsSiriText2, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpVolumeControlsSiriTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_program_siri", NormalColor = PelnoDor.Empty } });
            }

            return arr;
        }

        /// <summary>
        /// Three video items, plus the assistant program item when the AI assistant manager is
        /// enabled, so 3 or 4 items.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidProgramHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpProgramsCardsText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpProgramsCardsTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_program_change"});
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpProgramsProgramOverviewText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpProgramsProgramOverviewTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_program_overview"});
            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpProgramsTopMenuText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpProgramsTopMenuTitle, FontStyle = TitleFonstyle }, HelpVideo = "help_program_top"});

            if (MvvmCross.Platform.Mvx.GetSingleton<Managers.AIAssistantManager.IAIAssistantManager>().IsEnabled)
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpProgramsSiriProgramText2, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpProgramsSiriProgramTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_program_siri", NormalColor = PelnoDor.Empty } });
            }
            return arr;
        }

        /// <summary>
        /// The nature sounds item depends on the Tsg.NaturalSound feature, and pitch modulation is
        /// always added, so the list holds 1 or 2 items.
        /// </summary>
        private ObservableCollection<HelpItemViewModel> GetValidTinnitusHelpItems()
        {
            ObservableCollection<HelpItemViewModel> arr = new ObservableCollection<HelpItemViewModel>();

            if (hearingModel.CurrentHearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Tsg.NaturalSound"))
            {
                arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpTSGNatureText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpTSGNatureTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_nature_sounds", NormalColor = PelnoDor.Empty } });
            }

            arr.Add(new HelpItemViewModel() { Body = new LabelViewModel() { Text = Resources.Strings.HelpTSGPitchModulationText, FontStyle = BodyFonstyle }, Title = new LabelViewModel() { Text = Resources.Strings.HelpTSGPitchModulationTitle, FontStyle = TitleFonstyle }, HelpImage = new IconViewModel() { IconName = "help_tsg", NormalColor = PelnoDor.Empty } });

            return arr;
        }

        /// <summary>
        /// The tapped group object itself is handed to the pager through the shared state manager;
        /// only its id travels as a navigation parameter. The group is given a footer before
        /// hand-over. Because Reload builds new group objects, the pager keeps the instance from
        /// tap time.
        /// </summary>
        public void HandleTap(HelpGroupsViewModel GroupViewModel)
        {
            var helpViewModelStateManager = MvvmCross.Platform.Mvx.GetSingleton<Gandalf.ViewModels.Help.HelpViewModelStateManager>();

            // A fresh Guid per tap gives each navigation its own state entry, even when the same
            // group is tapped twice.
            var initArguments = helpViewModelStateManager.StartNew(System.Guid.NewGuid());
            GroupViewModel.FooterViewModel = GroupViewModel.CreateFooter(true);
            initArguments.HelpGroup = GroupViewModel;

            // The anonymous object carries the Id so the target can find the init arguments stored
            // above.
            ShowViewModel<HelpViewPagerViewModel>(new { Id = initArguments.Id });
        }

        /// <summary>
        /// Any availability change rebuilds all groups, which lets the cloud group appear or
        /// disappear as the availability check in InitHelpItems changes.
        /// </summary>
        private void CM_CloudAvailabilityChanged(object sender, System.EventArgs e)
        {
            Reload();
        }
    }
}
