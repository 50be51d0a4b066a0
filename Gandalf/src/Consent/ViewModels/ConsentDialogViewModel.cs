/*
 * Dialog view model reused through the whole consent flow. ShowProgressDialog fills newly
 * registered dialog arguments with the title, message and buttons, shows them as a progress
 * dialog, and returns this same instance. BuildSuccesResponse instead rewrites this instance's
 * text, buttons and finish handler in place and asks the view to refresh. Close buttons are
 * wrapped so that one press runs the button's own command, closes the dialog and then calls the
 * finish handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;

namespace Gandalf.Consent.ViewModels
{
    public class ConsentDialogViewModel : DialogViewModel
    {
		private bool showSpinner = true;

		/// <summary>
		/// A new icon object is built on every read of the property.
		/// </summary>
		public IconViewModel SpinnerIcon => new IconViewModel()
		{
			IconName = "spinner_medium",
			NormalColor = SharedThemeManager.LightTheme.Brand,
			IsIndeterminate = true
		};


		/// <summary>
		/// Contains no await, so the method completes synchronously once the dialog has been
		/// requested.
		/// </summary>
		public async Task<ConsentDialogViewModel> ShowProgressDialog(string title, string message, IEnumerable<DialogButtonViewModel> buttons)
		{
			ProgressDialog(title, message, buttons);
			return this;

		}

		public void ShowDialogMessage(string title, string message, IEnumerable<DialogButtonViewModel> buttons)
		{
			ShowDialog(title, message, buttons);
		}

		private static void ProgressDialog(string title, string message, IEnumerable<DialogButtonViewModel> buttons)
		{
			// A null button list is rejected before any arguments are registered.
			if (buttons == null) throw new ArgumentNullException("buttons");

			var args = CreateAndRegisterArguments();

			args.TitleViewModel = DialogViewModelInitArguments.CreateDefaultTitleViewModel(title);
			args.MessageViewModel = DialogViewModelInitArguments.CreateDefaultMessageViewModel(message);

			args.Buttons.AddRange(buttons);

			ShowProgessDialog(args.Id);
		}
		public void BuildSuccesResponse(string title, string message, IEnumerable<DialogButtonViewModel> buttons, Action<DialogViewModel> completionHandler, bool showSpinner = false)
		{
			// The cast requires the caller to pass a List. Any other sequence type throws
			// InvalidCastException here.
			ReloadViewProperties(title, message, (List<DialogButtonViewModel>)buttons, completionHandler);
			// Defaults to false, so success messages hide the spinner. ConsentContext passes true
			// to keep it while the dialog shows the wait text.
			ShowSpinner = showSpinner;
			ChangePresentation(new RefreshViewModelPresentationHint(this));
		}

		public void Close()
		{
			ChangePresentation(new MvxClosePresentationHint(this));
		}

		private void ReloadViewProperties(string title, string message, List<DialogButtonViewModel> buttons, Action<DialogViewModel> completionHandler)
		{
			
			var viewModelParameters = new DialogViewModelInitArguments();
			// Only the layout defaults are taken from the fresh arguments. Buttons and the finish
			// handler come from the caller.
			viewModelParameters.FillDefaultArguments(title, message);

			Buttons = buttons;
			DisplayCloseIcon = viewModelParameters.DisplayCloseIcon;
			YOffset = viewModelParameters.YOffset;
			TitleViewModel = viewModelParameters.TitleViewModel;
			MessageViewModel = viewModelParameters.MessageViewModel;
			BackgroundColor = viewModelParameters.BackgroundColor;
			CornerRadius = viewModelParameters.CornerRadius;
			ShowCheckbox = viewModelParameters.ShowCheckbox;
			IsChecked = viewModelParameters.IsChecked;
			CheckboxLabel = viewModelParameters.CheckboxLabel;
			FinishedHandler = completionHandler;

			// Each close button's current command is captured and then replaced. On a press, the
			// captured command runs first, then the dialog closes, then FinishedHandler runs;
			// Completed relies on this order to change state only after the dialog has closed.
			foreach (var closeButton in Buttons.Where(x => x.IsCloseButton))
			{
				var cmd = closeButton.Click;
				closeButton.Click = new MvxCommand(() =>
				{
					cmd?.Execute();
					this.Close(this);
					FinishedHandler?.Invoke(this);
				});
			}

		}

		public bool ShowSpinner
		{
			get { return showSpinner; }
			set
			{
				// Raises PropertyChanged on every set, even when the value is unchanged.
				showSpinner = value;
				RaisePropertyChanged(() => ShowSpinner);
			}
		}

    }
}
