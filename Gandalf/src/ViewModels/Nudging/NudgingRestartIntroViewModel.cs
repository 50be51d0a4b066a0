/*
 * Concrete intro page for restarting the nudging introduction, which inherits all of its behaviour
 * unchanged.
 */
using System.Linq.Expressions;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Resources;
using Gandalf.ViewModels.Common.Pages;
using Persistence;
using MvvmCross.Platform;

namespace Gandalf.ViewModels.Nudging
{
	public class NudgingRestartIntroViewModel : AbstractNudgingIntroViewModel
	{
		public NudgingRestartIntroViewModel() : base()
		{
				
		}
	}
}
