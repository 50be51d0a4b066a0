/*
 * Model for one row in the nudge archive list. It holds the nudge data, a title, a text label and
 * a selected and a deselected icon. Icon chooses between the two icons by NudgeInfo.Shown. The
 * constructor sets the title and creates both icons from fixed icon names in the light theme's
 * element colour.
 */
using System;
using MvvmCross.Core.ViewModels;
using System.Linq.Expressions;
using Gandalf.Nudging;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.Nudging
{
	public class NudgingArchiveMessageViewModel : MvxViewModel
	{
		public NudgeInformation NudgeInfo {
			get {
				return nudgeInformation;
			}
			set {
				nudgeInformation = value;
			}
		}

		public HeaderViewModel Header { get; set; }
		public LabelViewModel NudingHeader {
			get;
			set;
		}

		/// <summary>
		/// Style and background defaults are taken from the light theme when the object is created.
		/// </summary>
		public FontStyle NudingHeaderStyle { get; set; } = SharedThemeManager.LightTheme.FontStyles.BodyLeft;
		public PelnoDor BackgroundColor { get; set; } = SharedThemeManager.LightTheme.Background;

		LabelViewModel text;
		public LabelViewModel Text
		{
			get { return text; }
			set
			{
				text = value;
				RaisePropertyChanged("Text");
			}
		}

		string _Title;
		public string Title
		{
			get { return _Title; }
			set
			{
				// The first assignment, made by the constructor, stores the value without a change
				// notification. Later assignments notify only when the value differs, and
				// assigning null over a set title notifies too.
				if (_Title == null)
				{
					_Title = value;
				}
				else if (!_Title.Equals(value))
				{
					_Title = value;
					RaisePropertyChanged("Title");
				}
			}
		}

		bool satisfyActivated;
		public bool SatisfyActivated
		{
			get { return satisfyActivated; }
			set
			{
				satisfyActivated = value;
				RaisePropertyChanged<bool>(() => SatisfyActivated);
			}
		}


		IconViewModel selectedIcon;
		IconViewModel deSelectedIcon;

		/// <summary>
		/// Computed on each read, with no change notification of its own. NudgeInfo must be set
		/// before this is read.
		/// </summary>
		public IconViewModel Icon => NudgeInfo.Shown ? SelectedIcon : DeSelectedIcon;
		NudgeInformation nudgeInformation;

		public IconViewModel SelectedIcon {
			get {
				return selectedIcon;
			}
			set {
				selectedIcon = value;
				RaisePropertyChanged("SelectedIcon");
			}
		}

		public IconViewModel DeSelectedIcon { get {
				return deSelectedIcon;
			} set {
				deSelectedIcon = value;
				RaisePropertyChanged("DeSelectedIcon");
			} }
		public NudgingArchiveMessageViewModel()
		{
			Title = Resources.Strings.MyMenuNudgingTipsText;
			SelectedIcon = new IconViewModel {
				IconName = "icon_dot_nudge_selected2_s",
				NormalColor = SharedThemeManager.LightTheme.Element
			};
			DeSelectedIcon = new IconViewModel {
				IconName = "icon_dot_nudge_default_s",
				NormalColor = SharedThemeManager.LightTheme.Element
			};
		}
	}
}
