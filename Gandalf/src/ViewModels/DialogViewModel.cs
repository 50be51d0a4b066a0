/*
 * Shows a dialog whose settings travel separately from navigation. A static ShowDialog builds a
 * DialogViewModelInitArguments, stores it in the DialogViewModelStateManager singleton under a
 * fresh Guid, and navigates with only that Guid as a parameter. When MvvmCross calls Init with
 * that Guid, the view model takes the stored arguments out of the manager and copies them into
 * bindable properties. It then wraps the click of each close button so that the dialog closes and
 * FinishedHandler runs. Because navigation parameters are reduced to strings, the Guid handoff is
 * what lets delegates and view models reach the dialog.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.ViewModels.Common;
using System.Linq;
using Gandalf.Classes;
using Gandalf.Consent.ViewModels;
using Newtonsoft.Json;

namespace Gandalf.ViewModels
{
    public class DialogViewModel : MvxViewModel
    {
        public const float TopYOffset = 130;
        public const float BottomYOffset = 296;

        /// <summary>
        /// Null means no explicit offset. The ShowDialog overloads only set it when the caller
        /// passes a number instead of the NaN default.
        /// </summary>
        private float? yOffset;
        /// <summary>
        /// Stays null unless a ShowDialog caller passes a placement other than
        /// DialogPlacement.NotSet.
        /// </summary>
        private DialogPlacement? dialogPlacementValue;

        private List<DialogButtonViewModel> buttons;
        private bool displayCloseIcon;
        private LabelViewModel titleViewModel;
        private LabelViewModel messageViewModel;
        private PelnoDor backgroundColor;
        private float cornerRadius;

        private bool showCheckbox;
        private LabelViewModel checkboxLabel;
        private bool isChecked;

        /// <summary>
        /// Starts true, but Init overwrites it with the arguments' value. Arguments from the
        /// three-parameter ShowDialog or from the fallback path carry false.
        /// </summary>
        private bool androidDismiss = true;
        private GNOrientation orientation;

        public float? YOffset {
            get { return yOffset; }
            set 
            {
                yOffset = value;
                RaisePropertyChanged ("YOffset");
            }
        }

        public DialogPlacement? DialogPlacementValue
        {
            get { return dialogPlacementValue; }
            set
            {
                dialogPlacementValue = value;
                RaisePropertyChanged("DialogPlacementValue");
            }
        }

        /// <summary>
        /// Excluded from JSON serialization because it is a delegate. Init sets it from the
        /// arguments' CompletionHandler, and the wrapped close commands invoke it after closing.
        /// </summary>
        [JsonIgnore]
        public Action<DialogViewModel> FinishedHandler { get; set; }

        public List<DialogButtonViewModel> Buttons { 
            get { return buttons; }
            set 
            { 
                buttons = value;
                RaisePropertyChanged ("Buttons");
            }
        }

        public bool DisplayCloseIcon { 
            get { return displayCloseIcon; }
            set
            {
                displayCloseIcon = value;
                RaisePropertyChanged ("DisplayCloseIcon"); 
            }
        }

        public LabelViewModel TitleViewModel {
            get { return titleViewModel; }
            set
            {
                titleViewModel = value;
                RaisePropertyChanged ("TitleViewModel"); 
            }
        }

        public LabelViewModel MessageViewModel {
            get { return messageViewModel; }
            set
            {
                messageViewModel = value;
                RaisePropertyChanged ("MessageViewModel"); 
            }
        }

        public PelnoDor BackgroundColor {
            get { return backgroundColor; }
            set
            {
                backgroundColor = value;
                RaisePropertyChanged ("BackgroundColor");
            }
        }

        public float CornerRadius
        {
            get { return cornerRadius; }
            set
            {
                cornerRadius = value;
                RaisePropertyChanged ("CornerRadius"); 
            }
        }

        //Checkbox
        public bool ShowCheckbox
        {
            get { return showCheckbox; }
            set
            {
                // Unlike the setters above, these use SetProperty, which stores the value and
                // raises a notification only when the new value differs from the current one.
                SetProperty (ref showCheckbox, value); 
            }
        }

        public LabelViewModel CheckboxLabel
        {
            get { return checkboxLabel; }
            set { 
                SetProperty (ref checkboxLabel, value);  
            }
        }

        public bool IsChecked {
            get { return isChecked; }
            set { 
                SetProperty (ref isChecked, value);  
            }
        }

        public bool AndroidDismiss
        {
            get { return androidDismiss; }
            set 
            {
                SetProperty(ref androidDismiss, value);
            }

        }

        public GNOrientation Orientation
        {
            get => orientation;
            set
            {
                SetProperty(ref orientation, value);
            }
        }

        public DialogViewModel () : base()
        {
        }

        /// <summary>
        /// MvvmCross calls this with the argumentsId navigation parameter. The parameter name must
        /// match the anonymous-object property used in ShowDialog(Guid), otherwise the stored
        /// arguments are not found and the defaults are used.
        /// </summary>
        public void Init(Guid argumentsId)
        {
            try
            {
                var stateManager = Mvx.GetSingleton<DialogViewModelStateManager>();

                DialogViewModelInitArguments arguments;

                // Arguments are read once. Removing them after a hit keeps finished dialogs from
                // piling up in the manager, and a second Init with the same id falls through to
                // the defaults.
                if (stateManager.TryGetItem(argumentsId, out arguments))
                {
                    stateManager.Remove(argumentsId);
                }
                else
                {
                    // Fallback when nothing was registered: an empty title and message, one OK
                    // close button and no close icon.
                    arguments = new DialogViewModelInitArguments();
                    arguments.FillDefaultArguments("", "", false);
                }

                // Buttons and FinishedHandler must be assigned before the loop below. The loop
                // reads Buttons, and its commands read FinishedHandler when pressed.
                Buttons             = arguments.Buttons;
                DisplayCloseIcon    = arguments.DisplayCloseIcon;
                YOffset             = arguments.YOffset;
                DialogPlacementValue = arguments.DialogPlacementValue;
                TitleViewModel      = arguments.TitleViewModel;
                MessageViewModel    = arguments.MessageViewModel;
                BackgroundColor     = arguments.BackgroundColor;
                CornerRadius        = arguments.CornerRadius;
                ShowCheckbox        = arguments.ShowCheckbox;
                IsChecked           = arguments.IsChecked;
                CheckboxLabel       = arguments.CheckboxLabel;
                FinishedHandler     = arguments.CompletionHandler;
                AndroidDismiss      = arguments.AndroidDismiss;
                Orientation         = arguments.Orientation;

                // Each close button's existing command is captured and replaced. For example, a
                // button created with command C becomes: close this dialog, run C if it is not
                // null, then call FinishedHandler with this view model. Buttons whose
                // IsCloseButton is false are left untouched.
                foreach (var closeButton in Buttons.Where(x => x.IsCloseButton))
                {
                    // The old command is captured in a local so the new lambda calls it rather
                    // than reading Click, which would call itself.
                    var cmd = closeButton.Click;
                    closeButton.Click = new MvxCommand(() =>
                    {
                        Close(this);
                        cmd?.Execute();
                        FinishedHandler?.Invoke(this);
                    });
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing singleton, is rethrown as a plain Exception
                // with the original kept as InnerException.
                throw new Exception(
                    "Failed to init the DialogViewModel. " +
                    "Make sure you have registered a DialogViewModelStateManager singleton (e.g. in Setup.cs call Mvx.RegisterSingleton (() => new DialogViewModelStateManager ())). " +
                    "Also, if you have registered init arguments by id, make sure it is the same id you use in your ShowViewModel call.", 
                    e);
            }
        }

        /// <summary>
        /// Makes a new Guid and has the state manager start an entry for it. The caller fills the
        /// returned arguments, and their Id is what navigation carries to Init.
        /// </summary>
        public static DialogViewModelInitArguments CreateAndRegisterArguments()
        {
            //Create and register init arguments
            var stateManager = Mvx.GetSingleton<DialogViewModelStateManager>();
            return stateManager.StartNew(Guid.NewGuid());
        }

        /// <summary>
        /// Uses the default title and message styles and a single OK close button. NaN and
        /// DialogPlacement.NotSet mean "not given": yOffset = 130 sets YOffset to 130, while the
        /// default leaves it null.
        /// </summary>
        public static void ShowDialog(
            string title, 
            string message,
            float yOffset = float.NaN, 
            DialogPlacement dPlacement = DialogPlacement.NotSet,
            string checkboxText = null,
            bool isChecked = false,
            Action<DialogViewModel> completionHandler = null, 
            bool androidDismiss = true,
            GNOrientation orientation = GNOrientation.Horizontal)
        {
            var arguments = CreateAndRegisterArguments();
            arguments.FillDefaultArguments(title, message);
            arguments.CompletionHandler = completionHandler;
            arguments.AndroidDismiss = androidDismiss;
            arguments.Orientation = orientation;

            if (!float.IsNaN(yOffset))
                arguments.YOffset = yOffset;

            if (dPlacement != DialogPlacement.NotSet)
                arguments.DialogPlacementValue = dPlacement;

            SetupCheckbox(checkboxText, isChecked, arguments);

            ShowDialog(arguments.Id);
        }

        /// <summary>
        /// Only a non-empty checkboxText turns the checkbox on. With null or an empty string,
        /// isChecked is ignored and ShowCheckbox stays false.
        /// </summary>
        static void SetupCheckbox(string checkboxText, bool isChecked, DialogViewModelInitArguments args)
        {
            if (!string.IsNullOrEmpty(checkboxText))
            {
                args.ShowCheckbox = true;
                args.CheckboxLabel = DialogViewModelInitArguments.CreateDefaultCheckboxLabel(checkboxText);
                args.IsChecked = isChecked;
            }
        }

        /// <summary>
        /// Same as the overload above, but with caller-supplied buttons instead of the OK button,
        /// plus showCloseButton for the close icon. The null check runs before any arguments are
        /// registered, so a null list leaves no entry behind in the state manager.
        /// </summary>
        public static void ShowDialog(
            string title,
            string message,
            IEnumerable<DialogButtonViewModel> buttons,
            float yOffset = float.NaN,
            DialogPlacement dPlacement = DialogPlacement.NotSet,
            string checkboxText = null,
            bool isChecked = false,
            Action<DialogViewModel> completionHandler = null, 
            bool androidDismiss = true,
            GNOrientation orientation = GNOrientation.Horizontal,
            bool showCloseButton = false)
        {
            if (buttons == null)
                throw new ArgumentNullException("buttons");

            var arguments = CreateAndRegisterArguments();
            arguments.TitleViewModel = DialogViewModelInitArguments.CreateDefaultTitleViewModel(title);
            arguments.MessageViewModel = DialogViewModelInitArguments.CreateDefaultMessageViewModel(message);;
            // Buttons starts as an empty list, so the caller's buttons are the only ones. A button
            // that should dismiss the dialog needs IsCloseButton set to true.
            arguments.Buttons.AddRange(buttons);
            arguments.CompletionHandler = completionHandler;
            arguments.AndroidDismiss = androidDismiss;
            arguments.Orientation = orientation;
            arguments.DisplayCloseIcon = showCloseButton;

            if (!float.IsNaN(yOffset))
                arguments.YOffset = yOffset;

            if (dPlacement != DialogPlacement.NotSet)
                arguments.DialogPlacementValue = dPlacement;

            SetupCheckbox(checkboxText, isChecked, arguments);

            ShowDialog(arguments.Id);
        }
            
        /// <summary>
        /// Minimal overload. The handler, offset, placement and checkbox stay unset, AndroidDismiss
        /// stays false and Orientation keeps its enum default.
        /// </summary>
        public static void ShowDialog(string title, string message, IEnumerable<DialogButtonViewModel> buttons)
        {
            if (buttons == null)
                throw new ArgumentNullException("buttons");

            var arguments = CreateAndRegisterArguments();
            arguments.TitleViewModel = DialogViewModelInitArguments.CreateDefaultTitleViewModel(title);
            arguments.MessageViewModel = DialogViewModelInitArguments.CreateDefaultMessageViewModel(message);;
            arguments.Buttons.AddRange(buttons);

            ShowDialog(arguments.Id);
        }

        /// <summary>
        /// Navigates to ConsentDialogViewModel with the same argumentsId parameter name that
        /// dialogs use.
        /// </summary>
        protected static void ShowProgessDialog(Guid id)
        {
            NavigationHelper.ShowViewModel<ConsentDialogViewModel>(new { argumentsId = id });
        }

        /// <summary>
        /// The anonymous property name argumentsId must stay equal to Init's parameter name.
        /// NavigationHelper turns it into a string bundle entry that MvvmCross matches to Init by
        /// name.
        /// </summary>
        static void ShowDialog(Guid id)
        {
            NavigationHelper.ShowViewModel<DialogViewModel>(new { argumentsId = id });
        }
    }
}
