/*
 * Receives boolean state changes and holds a settable MvvmCross view model.
 */
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.Nudging
{
	public interface INudginStateChangedHandler
	{
		void StateChanged (bool newState);
		MvxViewModel StateViewModel { get; set; }
	}
}
