/*
 * Presents a question with a yes and a no choice, stored as a three-state SelectedAnswer. Changing
 * the answer swaps which side shows the selected icon, unblocks navigation once any answer is
 * given, and raises SelectedChanged. IsSelected maps the selectable-item interface onto that
 * answer. The generic subclass attaches a value of type T to the question.
 */
using Common;

namespace Gandalf.ViewModels.Common.Pages
{
	using System;

	public class YesNoPageElementViewModel : PageElementViewModel, ISelectableItemPageElement
	{
		public event EventHandler SelectedChanged;

	    private void OnSelectedChanged()
		{
			SelectedChanged.Raise(this, EventArgs.Empty);
		}

		/// <summary>
		/// Reads true for either answer. Setting true always chooses yes: with SelectedAnswer
		/// false, IsSelected = true turns it to true. Setting false clears the answer.
		/// </summary>
		public bool IsSelected
		{
			get { return SelectedAnswer.HasValue; }
			set
			{
				if (value)
				{
					SelectedAnswer = true;
				}
				else
				{
					SelectedAnswer = null;
				}
			}
		}

		public bool ClearsSelectionOnSelect { get; set; }

		private const string DeselectedImageName = "icon_dot_nudge_default_s";
		private const string SelectedImageName = "icon_dot_nudge_selected2_s";

		private static readonly PelnoDor DeselectedColor = SharedThemeManager.LightTheme.Element;
		private static readonly PelnoDor SelectedColor = SharedThemeManager.LightTheme.Brand;

		private IconViewModel noImage;
		private IconViewModel yesImage;
		private IconViewModel deselectedImage;
		private IconViewModel selectedImage;
		private bool? selectedAnswer;

		private bool showLabels;            

		private LabelViewModel noText;
		private LabelViewModel yesText;

		/// <summary>
		/// Returns the instance itself.
		/// </summary>
		public PageElementViewModel PageElement
		{
			get { return this; }
		}
		/// <summary>
		/// Both constructors block navigation up front until an answer is set. This one also
		/// leaves the icons and labels null.
		/// </summary>
		public YesNoPageElementViewModel()
		    : base()
		{
			BlocksNavigation = true;
		}

		public YesNoPageElementViewModel(string text)
		{
			BlocksNavigation = true;

			Text = new LabelViewModel
			{
				FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
				Text = text
			};

			deselectedImage = new IconViewModel
			{
				IconName = DeselectedImageName,
				NormalColor = DeselectedColor
			};

			selectedImage = new IconViewModel
			{
				IconName = SelectedImageName,
                NormalColor = SelectedColor
            };

			// Both sides start out sharing the same deselected icon instance.
			noImage = deselectedImage;
			yesImage = deselectedImage;

			NoText = new LabelViewModel
			{                
				FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter,
				Text = Resources.Strings.ROSNewRsrLabelBeforeWeBeginLabelNo,
			};

			YesText = new LabelViewModel
			{                
				FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter,
				Text = Resources.Strings.ROSNewRsrLabelBeforeWeBeginLabelYes,
			};
		}

		public LabelViewModel Text { get; set; }

        public IconViewModel NoImage
		{
			get { return noImage; }
			set
			{
				noImage = value;
                RaisePropertyChanged<IconViewModel>(() => NoImage);
			}
		}

		public IconViewModel YesImage
		{
			get { return yesImage; }
			set
			{
				yesImage = value;

                RaisePropertyChanged<IconViewModel>(() => YesImage);
			}
		}

		/// <summary>
		/// A null answer shows both sides deselected, false selects the no icon, and true selects
		/// the yes icon. With the parameterless constructor both icon fields are null, so NoImage
		/// and YesImage are set to null.
		/// </summary>
		public bool? SelectedAnswer
		{
			get { return selectedAnswer; }
			set
			{
				// Assigning the current value returns early, so no icon update or SelectedChanged
				// event occurs.
				if (selectedAnswer == value)
					return;

				selectedAnswer = value;

				if (!selectedAnswer.HasValue)
				{
					NoImage = deselectedImage;
					YesImage = deselectedImage;
				}
				else if (selectedAnswer == false)
				{
					NoImage = selectedImage;
					YesImage = deselectedImage;
				}
				else
				{
					NoImage = deselectedImage;
					YesImage = selectedImage;
				}

				// Any answer, no included, unblocks navigation; only clearing the answer blocks it
				// again.
				BlocksNavigation = !selectedAnswer.HasValue;

				// Subscribers see the new icons and BlocksNavigation already applied.
				OnSelectedChanged();
			}
		}

		public bool ShowLabels
		{
			get { return showLabels; }
			set
			{
				showLabels = value;
				RaisePropertyChanged<bool>(() => ShowLabels);
			}
		}

		public LabelViewModel NoText
		{
			get { return noText; }
			set
			{
				noText = value;
				RaisePropertyChanged<LabelViewModel>(() => NoText);
			}
		}

		public LabelViewModel YesText
		{
			get { return yesText; }
			set
			{
				yesText = value;

				RaisePropertyChanged<LabelViewModel>(() => YesText);
			}
		}
	}

	/// <summary>
	/// Carries a Value of type T alongside the question. The parameterless constructor leaves Value
	/// at default(T).
	/// </summary>
	public class YesNoPageElementViewModel<T> : YesNoPageElementViewModel
	{
		public YesNoPageElementViewModel()
			: base()
		{
		}

		public YesNoPageElementViewModel(string text, T value)
			: base(text)
		{
			Value = value;
		}

		public T Value { get; set; }
	}
}
