/*
 * Shows a motivational nudge dialog without highlight rectangles by registering its arguments and
 * navigating to this view model with the returned id.
 */
using System;
using MvvmCross.Core.ViewModels;
using System.Collections.Generic;
using Newtonsoft.Json;
using Gandalf.ViewModels.Common;
using System.Linq.Expressions;
using MvvmCross.Platform;
using Resources;
using Gandalf.Nudging;

namespace Gandalf.ViewModels.Nudging
{
	public class NudgingMotivationalDialogViewModel : NudgingDialogBaseViewModel
	{
		public static void ShowMotivationalDialog(NudgeInformation nudgeMessage, IEnumerable<NudgingDialogButtonViewModel> buttons)
		{
			// Passing null rectangles leaves the arguments' default rectangles in place.
			Guid id = ShowDialog(nudgeMessage, buttons, null, TipType.NoTip);
			ShowDialog(id);
		}

		public static void ShowDialog(Guid id)
		{
			NavigationHelper.ShowViewModel<NudgingMotivationalDialogViewModel>(new { argumentsId = id });
		}

	}
}
