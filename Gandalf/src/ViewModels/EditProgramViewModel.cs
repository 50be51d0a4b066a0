/*
 * Lets the user rename one hearing-instrument program. Init loads the program by index from the
 * program manager and hands it to the base editing view model. After that, the bound Name property
 * edits the model's NameHi directly. Each accepted name change makes SaveCommand re-query
 * CanExecuteSaveCommand, which runs IsValid (updating ErrorLabel as a side effect) and HasChanges.
 * Saving trims the name, sends it to the current hearing system, lets the base class commit and
 * then raises SaveComplete, while Cancel only closes; both paths report a tracking event.
 */
using System;
using System.Globalization;
using System.Linq;
using Common;
using Gandalf.ViewModels.Common.Factories;
using Model;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.ViewModels.Common;
using Resources;

namespace Gandalf.ViewModels
{
    public class EditProgramViewModel : AbstractEditViewModel<ProgramInformation>
    {
        public HeaderViewModel Header { get; set; }
        public PelnoDor PageBackgroundColor { get; private set; }
        public IconViewModel ClearTextIcon { get; set; }
        public PelnoDor CardViewBackgroundColor { get; } = SharedThemeManager.LightTheme.Background3;

        private IProgramManager _programManager;

        private ushort _programIndex;

        public EditProgramViewModel(IProgramManager programManager)
        {
            _programManager = programManager;
            // Closes first, then reports the cancellation with "N/A" in the name fields.
            CancelCommand = new MvxCommand(() =>
            {
                Close(this);
                global::Common.Tracking.EditProgram.ProgramEdited(Model.EnvironmentId, Model.Index, false, "Cancel", "N/A", "N/A", "ProgramOverview");
            });
            // CanExecuteSaveCommand is re-evaluated only when RaiseCanExecuteChanged is called,
            // which the Name and ShortcutChanged setters do.
            SaveCommand = new MvxCommand(DoSaveCommand, CanExecuteSaveCommand);
            Header = HeaderViewModelFactory.CreateSaveHeader(Strings.EditProgramHeaderTitle, ColorStyles.Light, SaveCommand, CancelCommand);
            PageBackgroundColor = SharedThemeManager.LightTheme.Background;
            ClearTextIcon = new IconViewModel
            {
                IconName = "icon_edit_delete_s",
                NormalColor = SharedThemeManager.LightTheme.Element
            };
            ErrorLabel = new LabelViewModel()
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.SmartButtonActiveCenter,
                NormalColor = SharedThemeManager.LightTheme.Brand
            };
            ErrorLabel.NormalColor = SharedThemeManager.LightTheme.Brand;
            // Starts as a single space; IsValid later replaces it with a message or an empty
            // string.
            ErrorLabel.Text = " ";
        }

        ~EditProgramViewModel()
        {
        }

        /// <summary>
        /// Converts the raw index to ProgramIndex to look the program up, then passes the result to
        /// the base class's SetModelOnMvxStart.
        /// </summary>
        public void Init(ushort programIndex)
        {
            _programIndex = programIndex;
            var program = _programManager.GetProgram((ProgramIndex)_programIndex);
            SetModelOnMvxStart(program);
        }

        public event EventHandler SaveComplete;

        private void OnSaveComplete()
        {
            SaveComplete.Raise(this, EventArgs.Empty);
        }

        public string Name
        {
            get { return Model.NameHi; }
            set
            {
                if ((Model.NameHi == value)) return;
                // When the stored name is empty and the new text is blank or null, the model is
                // left untouched but a notification still goes out, so the bound field re-reads
                // the empty name and the typed whitespace is discarded.
                if (Model.NameHi == string.Empty && string.IsNullOrWhiteSpace(value))
                {
                    RaisePropertyChanged(() => Name);
                }
                else
                {
                    Model.NameHi = value;
                    RaisePropertyChanged(() => Name);
                    // Re-running CanExecute also refreshes ErrorLabel, because IsValid writes it.
                    SaveCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool _shortcutChanged = false;

        public bool ShortcutChanged
        {
            get { return _shortcutChanged; }
            set
            {
                if (value != _shortcutChanged)
                {
                    _shortcutChanged = value;
                    RaisePropertyChanged(() => ShortcutChanged);
                    SaveCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string ImageName { get { return Model.IconLarge; } }
        public PelnoDor ImageColor { get { return SharedThemeManager.LightTheme.Element; } }
        public LabelViewModel ErrorLabel { get; set; }
        public ushort Index { get { return Model.Index; } }
        public MvxCommand CancelCommand { get; private set; }
        public MvxCommand SaveCommand { get; private set; }

        /// <summary>
        /// Checks run in order and the first failing one decides the result; an unchanged name
        /// passes at once with the error cleared. A name with leading or trailing whitespace, or
        /// any name while the hearing system is not fully connected, fails without changing the
        /// label.
        /// </summary>
        public bool IsValid()
        {
            if (Name == OriginalModel.NameHi)
            {
                ErrorLabel.Text = "";
                return true;
            }

            if (Name != Name.Trim()) return false;

            var hearingModel = GetHearingModel();
            if (!hearingModel.CurrentHearingSystem.HearingSystemFullyConnected())
            {
                return false;
            }

            if(isNameTooShort())
            {
                ErrorLabel.Text = Strings.EditProgramInfoShortNameError;
                return false;
            }
            if (IsNameTooLong())
            {
                ErrorLabel.Text = Strings.EditProgramInfoLongNameError;
                return false;
            }
            if (String.IsNullOrWhiteSpace(Name))
            {
                ErrorLabel.Text = Strings.EditProgramInfoEmptyNameError;
                return false;
            }

            var hearingInstrument = hearingModel.CurrentHearingSystem.GetConnectedHearingInstrument();
            // Rejects a name that matches, ignoring case, any fitted or streaming program on the
            // connected instrument, so "music" collides with an existing "Music".
            var valid = !(hearingInstrument.FittedPrograms.Any(x => StringComparer.OrdinalIgnoreCase.Compare(x.Name, Name) == 0)
                || hearingInstrument.StreamingPrograms.Any(x => StringComparer.OrdinalIgnoreCase.Compare(x.Name, Name) == 0));

            if (!valid)
            {
                ErrorLabel.Text = Strings.EditProgramInfoSameNameError;
            }
            else
            {
                ErrorLabel.Text = "";
            }
            return valid;
        }

        private bool isNameTooShort()
        {
            // Counts text elements rather than chars, so a base letter with a combining accent
            // counts once: "Cafe" plus a combining acute is 5 chars but 4 elements. Fewer than 3
            // elements, as in "Hi", fails.
            var length = StringInfo.ParseCombiningCharacters(Name.Trim()).Count();
            return length < 3;
        }

        private bool IsNameTooLong()
        {
            // More than 10 text elements fails, so an 11-letter name is rejected while a 10-letter
            // one passes.
            var length = StringInfo.ParseCombiningCharacters(Name).Count();
            return length > 10;
        }

        private bool CanExecuteSaveCommand()
        {
            return (IsValid() && HasChanges());
        }

        private void DoSaveCommand()
        {
            SaveChanges();
            Close(this);
        }

        public bool HasChanges()
        {
            // Retyping the original name counts as no change unless ShortcutChanged is set.
            return Name != OriginalModel.NameHi || ShortcutChanged;
        }

        public override void SaveChanges()
        {
            var hearingModel = GetHearingModel();
            // Trims before sending so the hearing system and the stored model receive the same
            // name.
            Model.NameHi = Model.NameHi.Trim();

            hearingModel.CurrentHearingSystem.SetProgramName(Model.NameHi, (ProgramIndex)Model.Index);
            // The name reaches the hearing system before the base commit, and SaveComplete
            // subscribers run after both.
            base.SaveChanges();
            OnSaveComplete();
            global::Common.Tracking.EditProgram.ProgramEdited(Model.EnvironmentId, Model.Index, false, "Save", Model.NameHi, "N/A", "ProgramOverview");
        }

        private static IHearingModel GetHearingModel()
        {
            return Mvx.GetSingleton<IHearingModel>();
        }
    }
}
