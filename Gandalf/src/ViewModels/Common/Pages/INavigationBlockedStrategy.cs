/*
 * Single-method strategy that reports whether navigation is currently blocked.
 */
namespace Gandalf.ViewModels.Common.Pages
{
	public interface INavigationBlockedStrategy
	{
		bool IsNavigationBlocked();
	}
}
