/*
 * Shows a toggle label and an arrow icon and, when expanded, inserts a set of detail elements into
 * the inherited ChildElements. ExpandCollapsCommand flips IsExpanded. Each real change raises
 * CurrentIcon, which picks the expanded or collapsed icon, and then adds or removes the children.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Common.Pages
{
	using Gandalf.ROS.Common;

	public class ExpandableInfoViewModel : PageElementViewModel
	{
		private LabelViewModel toggleItemLabel = CreateDefaultToggleItemLabel();

		private PageElementViewModel[] detailsElements;
		private bool isExpanded;
		private IconViewModel collapsedIcon = CreateDefaultCollapsedIcon();
		private IconViewModel expandedIcon = CreateDefaultExpandedIcon();

		public ExpandableInfoViewModel ()
		{
			ExpandCollapsCommand = new MvvmCross.Core.ViewModels.MvxCommand(() => { IsExpanded = !IsExpanded; });
		}

		public LabelViewModel ToggleItemLabel
		{
			get { return toggleItemLabel; }
			set
			{
				SetProperty(ref toggleItemLabel, value);
			}
		}

		public PageElementViewModel[] DetailsElements
		{
			get
			{
				// A null array reads as empty, so expanding with no details adds nothing.
				// Replacing the array while expanded leaves ChildElements unchanged until the next
				// toggle.
				return detailsElements ?? new PageElementViewModel[0];
			}
			set
			{
				SetProperty(ref detailsElements, value);
			}
		}

		public IconViewModel CollapsedIcon
		{
			get { return collapsedIcon; }
			set
			{
				SetProperty(ref collapsedIcon, value);
			}
		}

		public IconViewModel ExpandedIcon
		{
			get { return expandedIcon; }
			set
			{
				SetProperty(ref expandedIcon, value);
			}
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set
			{
				// The body runs only when the value actually changes, so setting true twice does
				// not add the details twice.
				if (SetProperty(ref isExpanded, value))
				{
					// CurrentIcon is computed, so its change must be raised by hand.
					RaisePropertyChanged(() => CurrentIcon);

					if (value)
					{
						foreach (var element in DetailsElements)
						{
							ChildElements.Add(element);
						}
					}
					else
					{						
						// Collapsing removes every child, including any added by other code,
						// working from the end so the remaining indexes stay valid.
						for (int i = ChildElements.Count - 1; i >= 0 ; i--)
						{
							ChildElements.RemoveAt(i);
						}
					}

				}		
			}
		}

		public IMvxCommand ExpandCollapsCommand { get; }

		public IconViewModel CurrentIcon
		{
			get
			{
				return isExpanded ? ExpandedIcon : CollapsedIcon;
			}
		}

		private static LabelViewModel CreateDefaultToggleItemLabel()
		{
			var fontstyle = SharedThemeManager.LightTheme.FontStyles.BodyRight;
			fontstyle.LineSpace = 0f;
			return new LabelViewModel
			{
				FontStyle = fontstyle,
				Text = Resources.Strings.RFUmoreInfoButtonText
			};
		}

		private static IconViewModel CreateDefaultCollapsedIcon()
		{
            return RosStylingHelper.CreateTintedIcon ("icon_arrow_right_s");
		}

		private static IconViewModel CreateDefaultExpandedIcon()
		{
            return RosStylingHelper.CreateTintedIcon("icon_arrow_down_s");
		}
	}
}
