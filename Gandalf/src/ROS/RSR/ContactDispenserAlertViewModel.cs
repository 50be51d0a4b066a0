/*
 * Page element telling the user to contact their dispenser, made of an animated alert, an icon, a
 * title and a message. Two static factories build the variants. One uses the hearing-aid-problem
 * icon with the hearing-changed strings; the other uses the device-problem icon with the
 * faulty-device strings. RosStylingHelper styles the labels and icon in both. Every property
 * setter raises PropertyChanged with its own name, so bindings refresh when a part is replaced.
 */
using Resources;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ROS.Common;

namespace Gandalf.ROS.RSR
{
    public class ContactDispenserAlertViewModel : PageElementViewModel
    {
        private const string HearingAidProblemIconName = "ros_ear_alert_m";
        private const string DeviceProblemIconName = "ros_aid_alert_m";
        
        private IconViewModel icon;
        public IconViewModel Icon 
        { 
            get { return icon; }  
            set 
            { 
                icon = value;
                // The property name is a string literal, so renaming the property requires
                // changing this text too.
                this.RaisePropertyChanged("Icon");
            }
        }

        private AnimatedAlertViewModel alert;
        public AnimatedAlertViewModel Alert 
        { 
            get { return alert; } 
            set 
            { 
                alert = value;
                this.RaisePropertyChanged("Alert");
            }
        }

        private LabelViewModel title;
        public LabelViewModel Title 
        { 
            get { return title; } 
            set 
            { 
                title = value;
                this.RaisePropertyChanged("Title");
            }
        }

        private LabelViewModel message;
        public LabelViewModel Message 
        { 
            get { return message; } 
            set 
            { 
                message = value;
                this.RaisePropertyChanged("Message");
            }
        }

        static public ContactDispenserAlertViewModel CreateHearingProblemViewModel()
        {
            // The object initializer runs each setter, so every property raises PropertyChanged
            // before the instance is returned.
            var viewModel = new ContactDispenserAlertViewModel()
                {
                    Alert = new AnimatedAlertViewModel(),
                    Icon = RosStylingHelper.CreateTintedIcon(HearingAidProblemIconName),
                    Title = RosStylingHelper.CreateHeaderLabel(Strings.ROSNewRSRContactDispenserHeaderHearingChanged),
                    Message = RosStylingHelper.CreateMessageLabel(Strings.ROSNewRSRContactDispenserLabelHearingChanged)
                };

            return viewModel;
        }

        static public ContactDispenserAlertViewModel CreateDeviceProblemViewModel()
        {
            var viewModel = new ContactDispenserAlertViewModel()
            {
                Alert = new AnimatedAlertViewModel(),
                Icon = RosStylingHelper.CreateTintedIcon(DeviceProblemIconName),
                Title = RosStylingHelper.CreateHeaderLabel(Strings.ROSNewRSRContactDispenserHeaderMessageDeviceFaulty),
                Message = RosStylingHelper.CreateMessageLabel(Strings.ROSNewRSRContactDispenserLabelMessageDeviceFaulty)
            };

            return viewModel;
        }
    }
}
