/*
 * Shows a nudge dialog with highlight rectangles by registering its arguments and then navigating
 * to this view model with the returned id.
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
	public class NudgingDialogViewModel : NudgingDialogBaseViewModel
	{
	
		public static void ShowNudgingDialog(NudgeInformation nudgeMessage, IEnumerable<NudgingDialogButtonViewModel> buttons, List<NudgeRectangle> nudgingRectangles)
		{
			// The rectangle list must be non-null, because it is converted to an array before the
			// call.
			Guid id = ShowDialog(nudgeMessage, buttons, nudgingRectangles.ToArray(), TipType.NoTip);
			ShowDialog(id);
		}

		public static void ShowDialog(Guid id)
		{
			// The anonymous member name argumentsId matches Init's parameter name, which is how
			// the id reaches Init.
			NavigationHelper.ShowViewModel<NudgingDialogViewModel>(new { argumentsId = id });
		}

	}
}
