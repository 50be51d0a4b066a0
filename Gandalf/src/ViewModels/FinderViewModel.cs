/*
 * Drives a screen that shows where the user's left and right hearing instruments are on a map. The
 * constructor subscribes to the hearing model, the demo-mode flag and both instruments, and builds
 * the header and cancel button. It then shows one of two first-run dialogs and checks whether
 * location and network are available. Whenever an instrument's LastKnownLocation changes, it
 * raises LastKnownPositionWasUpdated and rebuilds HiMapAnnotationList from the phone's position
 * and each instrument's stored position. Dispose, which the cancel button also calls, removes
 * every subscription and releases the child view models.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.Helpers;
using Gandalf.Location;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.Finder;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using Plugin.DeviceInfo;
using Plugin.Geolocator.Abstractions;
using Resources;

namespace Gandalf.ViewModels
{
    public class FinderViewModel: MvxViewModel, IDisposable
    {
        /// <summary>
        /// Used as 360 in the span conversions, and halved to 180 to turn degrees into radians.
        /// </summary>
        public const int NumberOfDegressInCircle = 360;
        /// <summary>
        /// The east-west and north-south map extents in meters, which the span methods turn into
        /// degrees.
        /// </summary>
        public const double LongitudeSpanMeters = 750;
        public const double LatitudeSpanMeters = 750;
        /// <summary>
        /// Length of the equator; LatitudeCircumference scales it by the cosine of the latitude to
        /// get the length of a parallel.
        /// </summary>
        public const int EarthLongitudeCircumferenceMeters = 40075160;
        public const int EarthLatitudeCircumferenceMeters = 40008000;
        public const string LeftHiIcon = "con_hearingaid_left_s";
        public const string RightHiIcon = "con_hearingaid_right_s";
        private RSSIViewModel _rViewModel;
        private FinderMapViewModel _finderMapModel;
        public IHearingModel HearingModel;
        /// <summary>
        /// The system whose instruments are currently subscribed; it is null after Dispose, and
        /// AnnotationForHearingInstrument returns early in that case.
        /// </summary>
        internal IHearingSystem hearingSystem;
        private IPersistenceManager _SettingsManager;
        private string _ScreenTitle;
        public bool LocationIsAccurateEnough;
        public DialogButtonViewModel FirstTimeDialogOkButton;
        /// <summary>
        /// Raised from HiPropertyChanged before the annotations are rebuilt, and only when an
        /// instrument's LastKnownLocation changes.
        /// </summary>
        public event EventHandler LastKnownPositionWasUpdated;

        /// <summary>
        /// Created through the IoC container in the constructor and disposed in Dispose(true).
        /// </summary>
        public RSSIViewModel RViewModel
        {
            get
            {
                return _rViewModel;
            }
            set
            {
                _rViewModel = value;
                RaisePropertyChanged(() => RViewModel);
            }
        }

        /// <summary>
        /// Supplies IsDefaultLocation, which is used throughout to reject placeholder coordinates
        /// for both the phone and the instruments.
        /// </summary>
        public FinderMapViewModel FinderMapModel
        {
            get { return _finderMapModel; }
            set
            {
                _finderMapModel = value;
                RaisePropertyChanged(() => FinderMapModel);
            }
        }

        public HeaderViewModel Header { get; set; }
        public FontStyle TitleFontStyle { get; set; } = SharedThemeManager.LightTheme.FontStyles.Title;
        public string FirstTimeAlertTitle { get; set; } = Strings.FinderInfoTitleHaveLost;
        public string FirstTimeAlertMessage { get; set; } = Strings.FinderInfoMessageHaveLost;
        public string FirstTimeAlertButtonOk { get; set; } = Strings.FinderInfoHaveLostButtonOK;
        public string AnnotationTitleBoth { get; set; } = Strings.FinderAnnotationLabelBoth;
        public string AnnotationTitleLeft { get; set; } = Strings.FinderAnnotationLabelLeft;
        public string AnnotationTitleRight { get; set; } = Strings.FinderAnnotationLabelRight;
        public IHearingInstrument HiLeft { get; set; }
        public IHearingInstrument HiRight { get; set; }
        /// <summary>
        /// Cleared and refilled in place on every rebuild, so bound views get Clear and Add
        /// notifications rather than a new collection instance.
        /// </summary>
        public ObservableCollection<HiAnnotationModel> HiMapAnnotationList { get; set; } = new ObservableCollection<HiAnnotationModel>();

        public string ScreenTitle
        {
            get
            {
                return _ScreenTitle;
            }
            set 
            {
                // The first assignment from null is stored without notification; later values
                // notify only when they differ from the current one.
                if (_ScreenTitle == null)
                {
                    _ScreenTitle = value;
                }
                else if (!_ScreenTitle.Equals(value))
                {
                    _ScreenTitle = value;
                    RaisePropertyChanged("ScreenTitle");
                }
            }
        }

        /// <summary>
        /// Reads the static helper on every access; DemoModeHelper_IsInDemoModeChanged raises the
        /// change notification so bindings re-read it.
        /// </summary>
        public bool IsInDemoMode => DemoModeHelper.IsInDemoMode;

        public FinderViewModel(IHearingModel hearingModel)
        {
            RViewModel = Mvx.IocConstruct<RSSIViewModel>();
            FinderMapModel = new FinderMapViewModel();
            DemoModeHelper.IsInDemoModeChanged += DemoModeHelper_IsInDemoModeChanged;
            RaisePropertyChanged("IsInDemoMode");
            HearingModel = hearingModel;
            HearingModel.CurrentHearingSystemChanged += HearingModel_CurrentHearingSystemChanged;
            // CurrentHearingSystem must be non-null here, because AttachToHearingSystem reads both
            // of its instruments without checks.
            AttachToHearingSystem(HearingModel.CurrentHearingSystem);
            ScreenTitle = Strings.FinderHeaderTitle;

            var cancelButton = CreateCancelButton();
            cancelButton.HorizontalAlignment = Alignment.Right;
            Header = HeaderViewModelFactory.CreateHeader(ScreenTitle, ColorStyles.Light);
            Header.ButtonList.Add(cancelButton);

            // The location manager must be set before CheckLocationAndNetwork or
            // AnnotationForHearingInstrument run, and both are reached later in this constructor.
            _locationManager = Mvx.GetSingleton<ILocationManager>();
            bool yesMeansEnabled = Mvx.GetSingleton<IConnectionManagerConfiguration>().DisconnectWhenGoingToBackground;
            var settingsManager = Singleton.Get<IPersistenceManager>();
            // The persistence manager is obtained asynchronously; the constructor blocks here
            // until it is ready, because the first-run flag is read and written just below.
            settingsManager.Wait();
            _SettingsManager = settingsManager.Result;
            var keepItCommand = new MvxCommand(() => FinderTracker.FindMyHearingAidsDecision("KeepIt"));
            // On iOS, when connections drop in the background, this dialog offers to disable that
            // behavior. It also sets the first-run flag, so the plain first-run dialog is never
            // shown afterwards. Its final callback runs CheckLocationAndNetwork, so the check
            // follows the dialog instead of being called directly.
            if (yesMeansEnabled && CrossDeviceInfo.Current.Platform == Plugin.DeviceInfo.Abstractions.Platform.iOS)
            {
                var disableButton = DialogViewModelInitArguments.CreateDefaultButton(Strings.FinderInfoMFiOptimizedDisableButtonText, new MvxCommand(DisableOptimizeConnection));
                var enableButton = DialogViewModelInitArguments.CreateBoldButton(Strings.FinderInfoMFiOptimizedEnableButtonText, keepItCommand);
                DialogViewModel.ShowDialog(Strings.FinderInfoMFiOptimizedOnTitle,
                    Strings.FinderInfoMFiOptimizedOnBody, new[] {disableButton, enableButton}, float.NaN,
                    DialogPlacement.NotSet,
                    null, false, (obj) => { CheckLocationAndNetwork(); });
                _SettingsManager.SetUserSetting("settings.finder.first.time.dialog.shown", true);
            }
            else
            {
                FirstTimeDialogOkButton =
                    DialogViewModelInitArguments.CreateDefaultButton(Strings.FinderInfoHaveLostButtonOK);
                bool shouldShowFirstTimeAlert =
                    !_SettingsManager.GetUserSettingAsBool("settings.finder.first.time.dialog.shown");
                // The first-run message is shown only once across launches; on later visits the
                // location and network check runs straight away.
                if (shouldShowFirstTimeAlert)
                {
                    DialogViewModel.ShowDialog(Strings.FinderInfoTitleHaveLost, Strings.FinderInfoMessageHaveLostShort,
                        new[] {FirstTimeDialogOkButton}, float.NaN, DialogPlacement.NotSet, null, false,
                        (obj) => { CheckLocationAndNetwork(); });
                    _SettingsManager.SetUserSetting("settings.finder.first.time.dialog.shown", true);
                }
                else
                {
                    CheckLocationAndNetwork();
                }
                // Records "NA" on every non-iOS-optimized path, whether or not the dialog was
                // shown.
                FinderTracker.FindMyHearingAidsDecision("NA");
            }
            // This method is async void, so the constructor returns before the first annotations
            // exist.
            AnnotationForHearingInstrument();

            NavigationTracker.Navigation("FindMyHearingAid");
        }

        private void CheckLocationAndNetwork()
        {
            var networkMonitor = Mvx.GetSingleton<INetworkMonitor>();
            // Either missing capability leads to the same single message.
            if (!_locationManager.IsGeolocationEnabled || !networkMonitor.IsNetworkAvailable)
            {
                DialogViewModel.ShowDialog("", Strings.EnableLocationAndNetwork);
            }
        }
        private void DisableOptimizeConnection()
        {
            var connectionManager = Mvx.GetSingleton<IConnectionManagerConfiguration>();
            // Changes the same shared configuration whose DisconnectWhenGoingToBackground value
            // the constructor read to decide which dialog to show.
            connectionManager.DisconnectWhenGoingToBackground = false;
            FinderTracker.FindMyHearingAidsDecision("Disable");
        }

        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            // Both instruments are assumed non-null because they are subscribed without checks.
            // This method does not rebuild the annotations itself; they update when a
            // LastKnownLocation changes.
            HiLeft = hearingSystem.HILeft;
            HiRight = hearingSystem.HIRight;
            HiLeft.PropertyChanged += HiPropertyChanged;
            HiRight.PropertyChanged += HiPropertyChanged;
            RaiseAllPropertiesChanged();
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            // The null guard covers a change where no system was attached before, and Dispose
            // after the system has already been cleared.
            if (oldHearingSystem == null) return;
            oldHearingSystem.HILeft.PropertyChanged -= HiPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= HiPropertyChanged;
        }

        private void HiPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var hi = sender as IHearingInstrument;
            // The property name is taken from an expression so it matches LastKnownLocation
            // exactly; other changes, such as State, are ignored and do not refresh the map.
            if (e.PropertyName == PropertyUtility.GetPropertyName<Place>(() => hi.LastKnownLocation))
            {
                LastKnownPositionWasUpdated.Raise(this, EventArgs.Empty);
                AnnotationForHearingInstrument();
            }
        }

        private void HearingModel_CurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            // The old instruments are detached first so they stop triggering rebuilds before the
            // new ones are subscribed.
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
        }

        private void DemoModeHelper_IsInDemoModeChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsInDemoMode");
        }

        /// <summary>
        /// Returns the latitude circumference for specific latitude
        /// </summary>
        /// <param name="latitudeForCoordinate">the latitude of the coordinate</param>
        public double LatitudeCircumference(double latitudeForCoordinate)
        {
            // Gives the length of the parallel at the given latitude in meters. For example, at
            // 60° the cosine is 0.5, so 40075160 × 0.5 = 20037580 m; at 0° it returns the full
            // 40075160 m.
            double latitudeCircumference = EarthLongitudeCircumferenceMeters * Math.Cos(latitudeForCoordinate * Math.PI / (NumberOfDegressInCircle / 2));
            return latitudeCircumference;
        }

        /// <summary>
        /// Returns the longitude span in degrees
        /// </summary>
        /// <param name="latitudeForCoordinate">the latitude of the coordinate</param>
        public double LongitudeSpanAsDegrees(double latitudeForCoordinate)
        {
            // 750 × 360 = 270000, divided by the parallel's length. At the equator this is about
            // 0.006737°, and at 60° about 0.013475°. The divisor shrinks toward the poles, so the
            // span grows very large there.
            double longitudeSpanInDegree = (LongitudeSpanMeters * NumberOfDegressInCircle) / LatitudeCircumference(latitudeForCoordinate);
            return longitudeSpanInDegree;
        }

        /// <summary>
        /// Returns the latitude span in degrees
        /// </summary>
        public double LatitudeSpanAsDegrees()
        {
            // Does not depend on latitude: 270000 / 40008000 ≈ 0.006749°.
            double latitudeSpanInDegree = (LatitudeSpanMeters * NumberOfDegressInCircle) / EarthLatitudeCircumferenceMeters;
            return latitudeSpanInDegree;
        }

        
        /// <summary>
        /// Attempt to fix HI Location for hi with default location
        /// </summary>
        public void AttemptLocationCorrection(IHearingInstrument hi)
        {
            // Only binaural systems have a partner to borrow from; in any other configuration the
            // location is left as it is.
            if (HearingModel.CurrentHearingSystem.GetHearingSystemConfiguration() == HearingSystemConfiguration.Binaural)
            {
                // The partner starts as the left instrument and switches to the right one when the
                // given instrument is the left side.
                var pairedHi = HiLeft;

                if (hi.Side == HearingInstrumentSide.Left)
                {
                    pairedHi = HiRight;
                }

                // Partner coordinates are copied only if both fixes were taken within 10 s of each
                // other. Fixes 6 s apart are copied, but fixes 12 s apart are not. The copy
                // overwrites the instrument's LastKnownLocation object in place.
                if (Math.Abs((hi.LastKnownLocation.Timestamp - pairedHi.LastKnownLocation.Timestamp).TotalSeconds) < 10)
                {
                    hi.LastKnownLocation.Latitude = pairedHi.LastKnownLocation.Latitude;
                    hi.LastKnownLocation.Longitude = pairedHi.LastKnownLocation.Longitude;
                }

            }

        }
        /// <summary>
        /// Check if both sides are connected
        /// </summary>
        /// <returns>true if both left and right are connected</returns>
        public bool AreBothSidesConnected()
        {
            // A missing instrument on either side counts as not connected.
            if (HiLeft == null || HiRight == null)
            {
                return false;
                    
            }
            else if (HiLeft.State == HearingInstrumentState.Connected &&
                     HiRight.State == HearingInstrumentState.Connected)
            {
                return true;
            }
            return false;
        }

        public ToolbarButtonViewModel CreateCancelButton()
        {
            // Clicking closes this view model and then runs the managed cleanup in Dispose(true).
            // The constructor moves the button to the right after it is created.
            var action = new SimplePageButtonCommand((m) =>
            {
                Close(this);
                Dispose(true);
            }, (m) => true);

            var icon = new IconViewModel()
            {
                IconName = "icon_close_m",
                NormalColor = SharedThemeManager.LightTheme.Element
            };
            var button = new ToolbarButtonViewModel()
            {
                ButtonType = ToolbarButtonType.Cancel,
                Click = action,
                HorizontalAlignment = Alignment.Left,
                Label = null,
                Icon = icon,
                IconHorizontalAlignment = Alignment.Left,
            };

            return button;
        }

        /// <summary>
        /// Annotates map based on left and right hi location
        /// </summary>
        private async void AnnotationForHearingInstrument()
        {
            if (HearingModel != null)
            {                
                // In demo mode, markers are based only on the phone's own position. No markers are
                // added when there is no hearing system, no position, or the position equals the
                // map's default location.
                if (HearingModel.DemoMode)
                {
                    var position = await _locationManager.GetPosAsync();
                    // The list is cleared only after the position await completes, so the old
                    // markers stay visible while the position is being fetched.
                    HiMapAnnotationList.Clear();
                    if (hearingSystem == null) return;
                    if (position == null) return;
                    var leftHiLocation = GetHiLocation(HiLeft, position);
                    var rightHiLocation = GetHiLocation(HiRight, position);

                    if (FinderMapModel.IsDefaultLocation(position.Latitude, position.Longitude))
                    {
                        return;
                    }
                        
                    // If both sides are connected, one combined marker is placed at the phone's
                    // position.
                    if (AreBothSidesConnected())
                    {
                        HiMapAnnotationList.Add(new HiAnnotationModel()
                        {
                            Title = AnnotationTitleBoth,
                            Icon = LeftHiIcon,
                            Location = position,
                            PastTime = DateTime.Now,
                        });
                    } else {
                        // This relies on the order of the enum values: only states ordered after
                        // Connecting get a marker. A connected side's timestamp is now; any other
                        // side shows the time of its stored fix.
                        if (HiLeft.State > HearingInstrumentState.Connecting)
                        {
                            HiMapAnnotationList.Add(new HiAnnotationModel()
                            {
                                Title = AnnotationTitleLeft,
                                Icon = LeftHiIcon,
                                Location = leftHiLocation,
                                PastTime = HiLeft.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HILeft.LastKnownLocation.Timestamp.DateTime,
                            });
                        }
                        if (HiRight.State > HearingInstrumentState.Connecting)
                        {
                            HiMapAnnotationList.Add(new HiAnnotationModel()
                            {
                                Title = AnnotationTitleRight,
                                Icon = RightHiIcon,
                                Location = rightHiLocation,
                                PastTime = HiRight.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HIRight.LastKnownLocation.Timestamp.DateTime,
                            });
                        }
                    }
                }
                else
                {
                    var position = await _locationManager.GetPosAsync();
                    HiMapAnnotationList.Clear();
                    if (hearingSystem == null)
                    {
                        return;
                    }
                    // GetHiLocation returns null for a side that is absent, still connecting, or
                    // connected with no usable phone position. The branches below add markers only
                    // for sides that have a location.
                    var leftHiLocation = GetHiLocation(HiLeft, position);
                    var rightHiLocation = GetHiLocation(HiRight, position);

                    if (leftHiLocation != null && rightHiLocation != null)
                    {
                        // One combined marker is used only when both sides are connected and their
                        // positions are within NearbyDistance of each other.
                        if (AreBothSidesConnected() && IsNearbyAnnotation(leftHiLocation, rightHiLocation))
                        {
                            HiMapAnnotationList.Add(new HiAnnotationModel()
                            {
                                Title = AnnotationTitleBoth,
                                Icon = LeftHiIcon,
                                Location = position,
                                PastTime = DateTime.Now,
                            });
                        }
                        else
                        {
                            // Two nearby but separate markers would overlap. The left one is
                            // shifted by 0.00002° in latitude and longitude, which is about 2.2 m
                            // north (0.00002 × roughly 111 km per degree), plus a
                            // latitude-dependent amount east.
                            if (IsNearbyAnnotation(leftHiLocation, rightHiLocation))
                            {
                                leftHiLocation.Latitude = leftHiLocation.Latitude + 0.00002;
                                leftHiLocation.Longitude = leftHiLocation.Longitude + 0.00002;
                            }

                            // A new Position copies the coordinates, so the marker does not share
                            // the location object it was built from.
                            HiMapAnnotationList.Add(new HiAnnotationModel()
                            {
                                Title = AnnotationTitleLeft,
                                Icon = LeftHiIcon,
                                Location = new Position()
                                {
                                    Latitude = leftHiLocation.Latitude,
                                    Longitude = leftHiLocation.Longitude
                                },
                                PastTime = HiLeft.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HILeft.LastKnownLocation.Timestamp.DateTime,
                            });

                            HiMapAnnotationList.Add(new HiAnnotationModel()
                            {
                                Title = AnnotationTitleRight,
                                Icon = RightHiIcon,
                                Location = new Position()
                                {
                                    Latitude = rightHiLocation.Latitude,
                                    Longitude = rightHiLocation.Longitude
                                },
                                PastTime = HiRight.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HIRight.LastKnownLocation.Timestamp.DateTime,
                            });
                        }
                    }
                    else if (leftHiLocation != null)
                    {
                        HiMapAnnotationList.Add(new HiAnnotationModel()
                        {
                            Title = AnnotationTitleLeft,
                            Icon = LeftHiIcon,
                            Location = new Position()
                            {
                                Latitude = leftHiLocation.Latitude,
                                Longitude = leftHiLocation.Longitude
                            },
                            PastTime = HiLeft.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HILeft.LastKnownLocation.Timestamp.DateTime,
                        });
                    }
                    else if (rightHiLocation != null)
                    {
                        HiMapAnnotationList.Add(new HiAnnotationModel()
                        {
                            Title = AnnotationTitleRight,
                            Icon = RightHiIcon,
                            Location = new Position()
                            {
                                Latitude = rightHiLocation.Latitude,
                                Longitude = rightHiLocation.Longitude
                            },
                            PastTime = HiRight.State == HearingInstrumentState.Connected ? DateTime.Now : hearingSystem.HIRight.LastKnownLocation.Timestamp.DateTime,
                        });
                    }

                }
            }
        }

        /// <summary>
        /// A connected instrument is placed at the phone's current position. Any other state,
        /// except Connecting, uses the instrument's stored LastKnownLocation.
        /// </summary>
        private Position GetHiLocation(IHearingInstrument hearingInstrument, Position currentLocation)
        {
            Position hiLocation=null;
            if (hearingInstrument == null || hearingInstrument.State == HearingInstrumentState.Connecting)
            {
                return null;
            }
            if (hearingInstrument.State == HearingInstrumentState.Connected)
            {
                if (currentLocation != null)
                {
                    // A phone position equal to the map's default location is treated as unknown,
                    // so a connected instrument then gets no location.
                    if (!FinderMapModel.IsDefaultLocation(currentLocation.Latitude, currentLocation.Longitude))
                    {
                        hiLocation = currentLocation;
                    }                        
                }
            }
            else
            {
                // A stored location that is still the default may be replaced by the partner's fix
                // through AttemptLocationCorrection, before its coordinates are copied into a
                // fresh Position.
                if (FinderMapModel.IsDefaultLocation(hearingInstrument.LastKnownLocation.Latitude, hearingInstrument.LastKnownLocation.Longitude))
                {
                    AttemptLocationCorrection(hearingInstrument);
                }
                hiLocation = new Position()
                {
                    Latitude = hearingInstrument.LastKnownLocation.Latitude,
                    Longitude = hearingInstrument.LastKnownLocation.Longitude
                };
            }

            if (hiLocation == null)
            {
                return null;
            }
            return hiLocation;
        }

        /// <summary>
        /// Check whether the distance between left and right is at most NearbyDistance meters
        /// </summary>
        /// <param name="hiLeftPosition">hiLeftPosition</param>
        /// <param name="hiRightPosition">hiRightPosition</param>
        /// <returns>BOOLEAN - true if the hi left and right are at most NearbyDistance meters apart</returns>
        public bool IsNearbyAnnotation(Position hiLeftPosition, Position hiRightPosition)
        {
            if (hiLeftPosition == null || hiRightPosition == null)
            {
                return false;
            }
            // The location manager measures the distance. NearbyDistance is both the limit for
            // merging the two markers into one and the limit for shifting the left marker.
            return _locationManager.GetDistanceBetween(hiLeftPosition, hiRightPosition) <= NearbyDistance;
        }

        private ILocationManager _locationManager;
        public const float NearbyDistance = 2f;


        #region IDisposable Members

        /// <summary>
        /// Dispose resources.
        /// </summary>
        public void Dispose()
        {
            // Suppresses finalization first, then runs the same managed cleanup that the cancel
            // button triggers.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Performs actual dispose.
        /// </summary>
        /// <param name="disposing">True, if called manually. False, if called by finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribes from the instruments before the references are cleared, since the
                // detach reads them through the hearing system.
                DetachFromHearingSystem(hearingSystem);
                if (HearingModel != null)
                {
                    HearingModel.CurrentHearingSystemChanged -= HearingModel_CurrentHearingSystemChanged;
                }
                RViewModel.Dispose();
                FinderMapModel.Dispose();
                HiLeft = null;
                HiRight = null;
                hearingSystem = null;
                HearingModel = null;
                // The demo-mode event is static, so this handler would keep the instance reachable
                // until it is removed.
                DemoModeHelper.IsInDemoModeChanged -= DemoModeHelper_IsInDemoModeChanged;
            }
        }

        ~FinderViewModel()
        {
            // The finalizer path passes false, which skips all managed cleanup in Dispose(bool).
            Dispose(false);
        }

        #endregion
        
    }
}
