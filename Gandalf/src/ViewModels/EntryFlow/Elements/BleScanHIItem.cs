/*
 * View model row for one hearing instrument found in a BLE scan. Two rows are equal when their
 * Uuid matches. Setting Side or changing IsMissing rebuilds the icon and the "L"/"R" label.
 * AddRssi feeds a three-slot ring buffer, and Rssi averages it.
 */
using System;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using BleDevice = BLE;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class BleScanHIItem : MvxViewModel, IEquatable<BleScanHIItem>
    {
        ConnectionSide _side;
        ulong _ownId;
        ulong _otherId;
        Guid _uuid;
        BleDevice.IBLEDevice _device;

        IconViewModel _hearingAidIconModel;
        static readonly string ErrorImageName = "icon_dot_denei_selected_m";

        bool _isMissing = false;

        /// <summary>
        /// Ring buffer of the latest three signal readings. _rssiCount counts every reading ever
        /// added, and it also picks the next slot to write.
        /// </summary>
        readonly int[] _rssis = new int[3];
        int _rssiCount;

        public BleScanHIItem(ConnectionSide side)
        {
            // The label must exist before Side is assigned, because the Side setter writes its
            // text through UpdateHearingAidIconModel.
            HearingAidTextModel = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
            };

            Side = side;
        }

        /// <summary>
        /// The setter raises no change notice of its own. Bound views see the switch through
        /// HearingAidIconModel, which is replaced on each set.
        /// </summary>
        public ConnectionSide Side
        {
            get { return _side; }
            set
            {
                _side = value;
                UpdateHearingAidIconModel();
            }
        }

        public ulong OwnId
        {
            get { return _ownId; }
            set { SetProperty(ref _ownId, value); }
        }

        public ulong OtherId
        {
            get { return _otherId; }
            set { SetProperty(ref _otherId, value); }
        }

        public Guid Uuid
        {
            get { return _uuid; }
            set { SetProperty(ref _uuid, value); }
        }


        public BleDevice.IBLEDevice Device
        {
            get { return _device; }
            set { SetProperty(ref _device, value); }
        }

        public float Rssi
        {
            // Averages only the slots filled so far: after readings -60 and -70, num is 2 and the
            // result is -65. With no readings, num is 0 and 0f/0f gives NaN.
            get
            {
                var sum = 0;
                var num = Math.Min(_rssis.Length, _rssiCount);
                for (int i = 0; i < num; i++) sum += _rssis[i];
                return (float)sum / (float)num;
            }
        }

        public void AddRssi(int rssi)
        {
            // Writes wrap around. The fourth reading lands in slot 0 and replaces the oldest, so
            // Rssi then averages the three most recent.
            _rssis[_rssiCount++ % _rssis.Length] = rssi;
        }

        /// <summary>
        /// Identity is the Uuid alone, matching GetHashCode, so two rows for one device compare
        /// equal whatever their side or signal.
        /// </summary>
        public bool Equals(BleScanHIItem other)
        {
            if (other == null) return false;
            return Uuid == other.Uuid;
        }

        public IconViewModel HearingAidIconModel
        {
            get
            {
                return _hearingAidIconModel;
            }
            private set
            {
                SetProperty(ref _hearingAidIconModel, value);
            }
        }

		public LabelViewModel HearingAidTextModel { get; }
        /// <summary>
        /// Builds a fresh label on every read.
        /// </summary>
        public LabelViewModel TitleLabelModel => new LabelViewModel
        {
            Text = Resources.Strings.EntryflowPrepareTitle.ToUpper(),
            FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft
        };

        public bool IsMissing
        {
            private get
            {
                return _isMissing;
            }
            set
            {
                // SetProperty reports whether the value changed, so the icon is rebuilt only on a
                // real change.
                if (SetProperty(ref _isMissing, value))
                {
                    UpdateHearingAidIconModel();
                }
            }
        }

        void UpdateHearingAidIconModel()
        {
            // Generate image name
            HearingAidTextModel.Text = Side == ConnectionSide.Left ? "L" : "R";
            string imageName;
            if (Side == ConnectionSide.Left)
            {
                imageName = "con_hearingaid_left_m";
            }
            else
            {
                imageName = "con_hearingaid_right_m";
            }

            // A missing instrument shows the error dot in the brand colour instead of the side
            // image, whichever side it is on.
            if (IsMissing)
            {
                HearingAidIconModel = new IconViewModel { IconName = ErrorImageName, NormalColor = SharedThemeManager.LightTheme.Brand };
            }
            else
            {
                HearingAidIconModel = new IconViewModel { IconName = imageName, NormalColor = SharedThemeManager.LightTheme.Element };
            }
        }

        public override int GetHashCode()
        {
            return Uuid.GetHashCode();
        }
    }
}
