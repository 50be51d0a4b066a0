/*
 * Exposes the observable collection of page element view models that it owns.
 */
using System.Collections.ObjectModel;

namespace Gandalf.ViewModels.Common.Pages
{
	public interface IPageElementOwner
	{
		ObservableCollection<PageElementViewModel> Elements { get; }
	}
}
