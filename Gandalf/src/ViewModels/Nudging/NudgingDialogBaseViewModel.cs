/*
 * Dialog view model that shows a nudge message, optional highlight rectangles and buttons. Callers
 * use a static ShowDialog overload, which fills an arguments object registered under a fresh Guid
 * in the NudgingDialogViewModelStateManager singleton and returns that id. The id is then passed
 * to navigation, and Init reads the registered arguments back. Init copies each argument into a
 * bindable property and wraps close buttons so that they also close the dialog. That singleton
 * must be registered before any of these calls.
 */
using System;
using MvvmCross.Core.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Gandalf.ViewModels.Common;
using System.Linq.Expressions;
using MvvmCross.Platform;
using Resources;
using Gandalf.Nudging;

namespace Gandalf.ViewModels.Nudging
{
	public class NudgingDialogBaseViewModel : MvxViewModel
	{
		#region Members
		NudgeRectangle[] nudgeRectangles;
		List<NudgingDialogButtonViewModel> buttons;
		bool displayCloseIcon;
		NudgeDirection nudgeDirection;
		LabelViewModel titleViewModel;
		LabelViewModel messageViewModel;
		string nudgingImage;
		TipType nudgingMessageType;

		PelnoDor backgroundColor;
		PelnoDor buttonBackgroundColor;
		PelnoDor imageTint;
		float cornerRadius;
		#endregion

		#region Properties

		public NudgeRectangle[] NudgeRectangles
		{
			get { return nudgeRectangles; }
			set
			{
				nudgeRectangles = value;
				RaisePropertyChanged("NudgeRectangles");
			}
		}
		public PelnoDor ImageTint
		{
			get { return imageTint; }
			set
			{
				imageTint = value;
				RaisePropertyChanged("ImageTint");
			}
		}
		
		public List<NudgingDialogButtonViewModel> Buttons
		{
			get { return buttons; }
			set
			{
				buttons = value;
				RaisePropertyChanged("Buttons");
			}
		}
		public NudgeDirection NudgeDirection
		{
			get { return nudgeDirection; }
			set
			{
				nudgeDirection = value;
				RaisePropertyChanged("NudgeDirection");
			}
		}
		public bool DisplayCloseIcon
		{
			get { return displayCloseIcon; }
			set
			{
				displayCloseIcon = value;
				RaisePropertyChanged("DisplayCloseIcon");
			}
		}
		public LabelViewModel TitleViewModel
		{
			get { return titleViewModel; }
			set
			{
				titleViewModel = value;
				RaisePropertyChanged("TitleViewModel");
			}
		}

		public string NudgingImage
		{
			get
			{
				return nudgingImage;
			}
			set
			{
				nudgingImage = value;
				RaisePropertyChanged("NudgingImage");
			}
		}

		public LabelViewModel MessageViewModel
		{
			get { return messageViewModel; }
			set
			{
				messageViewModel = value;
				RaisePropertyChanged("MessageViewModel");
			}
		}
		public TipType NudgingMessageType{
			get { return nudgingMessageType; }
			set
			{
				nudgingMessageType = value;
				RaisePropertyChanged("NudgingMessageType");
			}
		}
		public PelnoDor BackgroundColor
		{
			get
			{
				return backgroundColor;
			}
			set
			{
				backgroundColor = value;
				RaisePropertyChanged("BackgroundColor");
			}
		}
		public PelnoDor ButtonBackgroundColor
		{
			get
			{
				return buttonBackgroundColor;
			}
			set
			{
				buttonBackgroundColor = value;
				RaisePropertyChanged("ButtonBackgroundColor");
			}
		}
		public float CornerRadius
		{
			get
			{
				return cornerRadius;
			}
			set
			{
				cornerRadius = value;
				RaisePropertyChanged("CornerRadius");
			}
		}
		#endregion

		/// <summary>
		/// Any failure, including a missing state manager singleton, is rethrown as a new exception
		/// with the original as its inner exception.
		/// </summary>
		public void Init(Guid argumentsId)
		{
			try
			{
				var manager = Mvx.GetSingleton<NudgingDialogViewModelStateManager>();

				NudgingDialogViewModelInitArguments arguments;

				// Arguments are removed once read, so each id initialises one dialog. A repeated
				// or unknown id falls back to default arguments with empty title and message.
				if (manager.TryGetItem(argumentsId, out arguments))
				{
					manager.Remove(argumentsId);
				}
				else
				{
					arguments = new NudgingDialogViewModelInitArguments();
					arguments.FillDefaultArguments("", "", null,false);

				}

				this.Buttons = arguments.Buttons;
				this.DisplayCloseIcon = arguments.DisplayCloseIcon;
				this.TitleViewModel = arguments.TitleViewModel;
				this.MessageViewModel = arguments.MessageViewModel;
				this.NudgeDirection = arguments.NudgeDirection;
				this.NudgeRectangles = arguments.NudgeRectangles;
				this.BackgroundColor = arguments.BackgroundColor;
				this.NudgingImage = arguments.NudgingImage;
				this.ButtonBackgroundColor = arguments.ButtonBackgroundColor;
				this.ImageTint = arguments.ImageTintColor;
				this.CornerRadius = arguments.CornerRadius;
				this.NudgingMessageType = arguments.NudgingMessageType;
				// Buttons must be non-null here. A null list throws and is rewrapped by the catch
				// below.
				foreach (var closebtn in Buttons.Where(x => x.IsCloseButton))
				{
					// Captures the original command before replacing it. If the lambda read
					// closebtn.Click instead, it would call itself. The new command runs the
					// original command, when one exists, and then closes the dialog.
					var cmd = closebtn.Click;
					closebtn.Click = new MvxCommand(() =>
					{
						if (cmd != null) cmd.Execute();
						this.Close(this);
					});
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to init the Nud	$$gingDialogViewModel. Make sure you have registered a NudgingDialogViewModelStateManager singleton (e.g. in Setup.cs call Mvx.RegisterSingleton (() => new NudgingDialogViewModelStateManager ())). Also, if you have registered init arguments by id, make sure it is the same id you use in your ShowViewModel call.", ex);
			}
		}
		/// <summary>
		/// Each call registers a new entry under a new Guid, so separate dialogs never share
		/// arguments.
		/// </summary>
		public static NudgingDialogViewModelInitArguments CreateAndRegisterArguments()
		{
			var manager = Mvx.GetSingleton<NudgingDialogViewModelStateManager>();

			return manager.StartNew(Guid.NewGuid());
		}

		/// <summary>
		/// The header and body texts are looked up in the string resources by the nudge's keys for
		/// the current culture. Rectangles and message type override the defaults only when given:
		/// for example, a call with rectangles null and TipType.NoTip keeps everything
		/// FillDefaultArguments set.
		/// </summary>
		public static Guid ShowDialog(NudgeInformation NudgeMessage, NudgeRectangle[] rectangles = null, TipType NudgingMessageType = TipType.NoTip)
		{
			var args = CreateAndRegisterArguments();
			args.FillDefaultArguments(Strings.ResourceManager.GetString(NudgeMessage.NudgeKeyHeader, Strings.Culture), Strings.ResourceManager.GetString(NudgeMessage.NudgeKey, Strings.Culture), NudgeMessage.NudgeImage, false);
			if (rectangles != null)
			{
				args.NudgeRectangles = rectangles;
			}
			if (NudgingMessageType != TipType.NoTip)
			{
				args.NudgingMessageType = NudgingMessageType;
			}

			return args.Id;
		}

		/// <summary>
		/// Validates buttons before anything is registered, so a null list leaves no entry behind.
		/// The entry stays in the manager until Init reads it.
		/// </summary>
		public static Guid ShowDialog(NudgeInformation NudgeMessage, IEnumerable<NudgingDialogButtonViewModel> buttons, NudgeRectangle[] rectangles = null, TipType NudgingMessageType = TipType.NoTip)
		{
			if (buttons == null) throw new ArgumentNullException("buttons");

			var args = CreateAndRegisterArguments();
			args.TitleViewModel = NudgingDialogViewModelInitArguments.CreateDefaultTitleViewModel(Strings.ResourceManager.GetString(NudgeMessage.NudgeKeyHeader, Strings.Culture));
			args.MessageViewModel =NudgingDialogViewModelInitArguments.CreateDefaultMessageViewModel(Strings.ResourceManager.GetString(NudgeMessage.NudgeKey, Strings.Culture));
			// Card nudges are placed above the highlighted area, and all other nudge items are
			// placed in the middle.
			args.NudgeDirection = NudgeMessage.NudgeItem == NudgeItem.Cards ? NudgeDirection.Above : NudgeDirection.Middle;
			args.NudgingImage = NudgeMessage.NudgeImage;
			if (NudgingMessageType != TipType.NoTip)
			{
				args.NudgingMessageType = NudgingMessageType;
			}
			args.Buttons.AddRange(buttons);

			if (rectangles != null)
			{
				args.NudgeRectangles = rectangles;
			}
			return args.Id;
		}

		/// <summary>
		/// Does nothing; each derived dialog declares its own static ShowDialog(Guid), which hides
		/// this one inside that class.
		/// </summary>
		public static void ShowDialog(Guid id)
		{
			
		}

	}
}
