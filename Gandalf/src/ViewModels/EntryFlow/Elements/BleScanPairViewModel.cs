/*
 * Represents one scanned pair, a left and a right hearing instrument shown together as one
 * selectable row. Setting DeviceName or ModelNumber pushes the text into child label models, and
 * setting Configuration marks incomplete sides as missing and recomputes which sides are shown.
 * PairRssi averages the readings of the sides that have them. Equals counts two rows as the same
 * when they share an instrument, which is why GetHashCode returns a constant.
 */
using System;

using Gandalf.ViewModels.Common;
using Model;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class BleScanPairViewModel : MvxViewModel, IEquatable<BleScanPairViewModel>
    {
        /// <summary>
        /// Starts true and is only ever lowered, by ValidateConfiguration; as a plain auto-property
        /// it raises no change notification.
        /// </summary>
        public bool IsComplete { get; set; } = true;

        PelnoDor normalColor;
        PelnoDor selectedColor;

        /// <summary>
        /// Either side may be an InCompleteBleScanHIItem; that type, not a null, is what
        /// ValidateConfiguration later checks to flag a side as missing.
        /// </summary>
        public BleScanPairViewModel(BleScanHIItem leftHearingInstrument, BleScanHIItem rightHearingInstrument)
		{
            LeftHearingInstrument = leftHearingInstrument;
            RightHearingInstrument = rightHearingInstrument;

            // Must run before the selected-item label is built below, since that label's font
            // TextColor reads SelectedColor.
            SelectedColor = SharedThemeManager.LightTheme.Element;
            NormalColor = SharedThemeManager.LightTheme.Background;

            // Both labels start with empty text even though DeviceName and ModelNumber default to
            // "N/A"; the labels only show text after those properties are set to a different
            // value.
            _deviceNameLabelModel = new LabelViewModel()
            {
                Text = "",
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
            };

            _modelNumberLabelModel = new LabelViewModel()
            {
                Text = "",
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
            };

            _isConnectingViewModel = new IconViewModel{
                IsIndeterminate = true,
                IconName = "icon_radiobutton_s",
                NormalColor = PelnoDor.FromHex("AC162C"),

            };

            // Initializer order matters here: assigning FontStyle first copies its TextColor (the
            // theme Element color) into NormalColor and its SelectedColor into SelectedColor, and
            // then SelectedColor = WhiteColor overrides that copy.
            _selectedItemLabel = new LabelViewModel
            {
                Text = "Selected",
                FontStyle = new FontStyle
                {
                    Name = Resources.CommonConfig.FontName,
                    TextColor = SelectedColor,
                    Size = 12.0f,
                    HorizontalAlignment = Alignment.Center

                },
                SelectedColor = PelnoDor.WhiteColor
            };
        }

        BleScanHIItem _leftHearingInstrument, _rightHearingInstrument;

        public BleScanHIItem LeftHearingInstrument
        {
            get
            {
                return _leftHearingInstrument;
            }
            private set
            {
                SetProperty(ref _leftHearingInstrument, value);
            }
        }

        public BleScanHIItem RightHearingInstrument
        {
            get
            {
                return _rightHearingInstrument;
            }
            set
            {
                SetProperty(ref _rightHearingInstrument, value);
            }
        }

        /// <summary>
        /// Computed on every read and never raised as changed, so bindings see a new value only
        /// when something else causes a re-read.
        /// </summary>
        public float PairRssi
        {
            get
            {
                return CalculatedRssi();
            }
        }

        string _modelNumber = "N/A";

        public string ModelNumber
        {
            get
            {
                return _modelNumber;
            }
            set
            {
                if(SetProperty(ref _modelNumber, value))
                {
                    UpdateModelNumberLabelModel();
                }
            }
        }

        /// <summary>
        /// The label instance stays the same and only its Text changes, so the parent property is
        /// raised as well for views bound through it.
        /// </summary>
        void UpdateModelNumberLabelModel()
        {
            ModelNumberLabelModel.Text = ModelNumber;
            RaisePropertyChanged(() => ModelNumberLabelModel);
        }

        LabelViewModel _deviceNameLabelModel;
        public LabelViewModel DeviceNameLabelModel
        {
            get
            {
                return _deviceNameLabelModel;
            }
        }

        LabelViewModel _modelNumberLabelModel;
        public LabelViewModel ModelNumberLabelModel
        {
            get
            {
                return _modelNumberLabelModel;
            }
        }

        LabelViewModel _selectedItemLabel;

        public LabelViewModel SelectedItemLabel
        {
            get
            {
                return _selectedItemLabel;
            }
        }

        string _deviceName = "N/A";

        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                if (SetProperty(ref _deviceName, value))
                {
                    UpdateDeviceNameLabelModel();
                }
            }
        }

        void UpdateDeviceNameLabelModel()
        {
            DeviceNameLabelModel.Text = DeviceName;
            RaisePropertyChanged(() => DeviceNameLabelModel);
        }

        /// <summary>
        /// Changing this runs ValidateConfiguration; setting the same value again does not.
        /// </summary>
        HearingSystemConfiguration _configuration;

        public HearingSystemConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                if(SetProperty(ref _configuration, value))
                {
                    ValidateConfiguration();
                }
            }
        }

        /// <summary>
        /// Only an InCompleteBleScanHIItem on a side the configuration needs is flagged as missing.
        /// For example, with MonauralRight an incomplete left item is ignored and IsComplete stays
        /// true. Any other configuration value changes nothing but the visibility notifications.
        /// </summary>
        void ValidateConfiguration()
        {
            switch(Configuration)
            {
                // Monaural Left
                case HearingSystemConfiguration.MonauralLeft:
                    if(LeftHearingInstrument is InCompleteBleScanHIItem)
                    {
                        LeftHearingInstrument.IsMissing = true;
                        IsComplete = false;
                    }
                    break;

                // Monaural Right
                case HearingSystemConfiguration.MonauralRight:
                    if (RightHearingInstrument is InCompleteBleScanHIItem)
                    {
                        RightHearingInstrument.IsMissing = true;
                        IsComplete = false;
                    }
                    break;

                // Binaural
                case HearingSystemConfiguration.Binaural:
                    if (LeftHearingInstrument is InCompleteBleScanHIItem)
                    {
                        LeftHearingInstrument.IsMissing = true;
                        IsComplete = false;
                    }

                    if (RightHearingInstrument is InCompleteBleScanHIItem)
                    {
                        RightHearingInstrument.IsMissing = true;
                        IsComplete = false;
                    }

                    break;
                default:
                    break;
            }

            // ShowLeft and ShowRight are derived from Configuration and have no setters, so they
            // must be raised here for the view to update.
            RaisePropertyChanged(() => ShowLeft);
            RaisePropertyChanged(() => ShowRight);
        }

        public PelnoDor SelectedColor
        {
            get
            {
                return selectedColor;
            }
            set
            {
                SetProperty(ref selectedColor, value);
            }
        }

        public PelnoDor NormalColor
        {
            get
            {
                return normalColor;
            }
            set
            {
                SetProperty(ref normalColor, value);
            }
        }

        IconViewModel _isConnectingViewModel;

        public IconViewModel IsConnectingViewModel
        {
            get
            {
                return _isConnectingViewModel;
            }
            set
            {
                SetProperty(ref _isConnectingViewModel, value);
            }
        }

        bool _isConnecting = false;

        public bool IsConnecting
        {
            get
            {
                return _isConnecting;
            }
            set
            {
                SetProperty(ref _isConnecting, value);
            }
        }


        bool _isSelected = false;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // The label's Selected flag mirrors this row's selection, and the label property
                // is raised again because the same instance was changed in place.
                if (SetProperty(ref _isSelected, value))
                {
                    SelectedItemLabel.Selected = _isSelected;
                    RaisePropertyChanged(() => SelectedItemLabel);
                }
                    
            }
        }

        /// <summary>
        /// True for Binaural and MonauralLeft; ShowRight below is the matching test for the right
        /// side, so a Binaural pair shows both.
        /// </summary>
        public bool ShowLeft
        {
            get
            {
                return Configuration == HearingSystemConfiguration.Binaural || Configuration == HearingSystemConfiguration.MonauralLeft;
            }
        }



        public bool ShowRight
        {
            get
            {
                return Configuration == HearingSystemConfiguration.Binaural || Configuration == HearingSystemConfiguration.MonauralRight;
            }
        }

        /// <summary>
        /// Switches the connecting icon from indeterminate to determinate and re-raises the
        /// property, since the icon instance itself is unchanged.
        /// </summary>
        void UpdateIsConnectingViewModel()
        {
            IsConnectingViewModel.IsIndeterminate = false;
            RaisePropertyChanged(() => IsConnectingViewModel);
        }

        /// <summary>
        /// Compares the instruments with ==: left against the other's left and right, and right
        /// against the other's left. One shared instrument is enough for a true result.
        /// </summary>
        public bool Equals(BleScanPairViewModel other)
        {
            if (LeftHearingInstrument == other.LeftHearingInstrument ||
               LeftHearingInstrument == other.RightHearingInstrument ||
               RightHearingInstrument == other.LeftHearingInstrument)
                return true;
            return false;
        }

        /// <summary>
        /// Equals matches on any shared instrument, so only a constant hash agrees with it for every pair.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Averages only the sides that report an Rssi (a side with no samples yet reads NaN). For
        /// example, -60 and -70 give -65, a single -60 gives -60, and no readings at all give 0.
        /// </summary>
        float CalculatedRssi()
        {
            float total = 0.0f;
            float count = 0.0f;

            var lrssi = LeftHearingInstrument?.Rssi;
            var rrssi = RightHearingInstrument?.Rssi;

            // A side counts only when it exists and its Rssi is a number. A null side or a NaN
            // reading adds nothing to the total or the count.
            if (lrssi != null && !float.IsNaN(lrssi.Value))
            {
                total += lrssi.Value;
                count++;
            }
            if (rrssi != null && !float.IsNaN(rrssi.Value))
            {
                total += rrssi.Value;
                count++;
            }

            // Skipping the division when count is 0 keeps the result at 0 instead of the NaN that
            // 0/0 would give.
            if(count != 0)
            {
                total /= count;
            }
            return total;
        }
    }
}
