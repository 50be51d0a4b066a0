/*
 * Base startup rule that navigates to view model T with ParametersValues, which is null unless a
 * subclass overrides it. Its defaults are IsMatch true, ShowInDemoMode true and Continue false.
 */
using System.Threading.Tasks;
using Gandalf.ViewModels;
using MvvmCross.Core.ViewModels;

namespace Gandalf.Managers.StartupManager.Rules
{
	public abstract class ShowViewRule<T> : IRule where T : IMvxViewModel
	{
		protected ShowViewRule() { }
		public virtual bool ShowInDemoMode => true;

		public virtual bool IsMatch => true;

		public virtual bool Continue => false;

		public virtual Task<bool> Execute()
		{
			NavigationHelper.ShowViewModel<T>(ParametersValues);
			return Task.FromResult(true);
		}

		protected virtual object ParametersValues => null;
	}
}
