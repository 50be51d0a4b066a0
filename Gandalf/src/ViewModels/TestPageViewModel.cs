using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.ViewModels
{
	/// <summary>
	/// Container that builds and holds the four test page view models for binding; it has no
	/// behavior of its own but releasing them.
	/// </summary>
	public class TestPageViewModel
		: MvxViewModel, System.IDisposable
	{
		public TestPage1ViewModel TestPage1ViewModel { get; set; }
		public TestPage2ViewModel TestPage2ViewModel { get; set; }
		public TestPage3ViewModel TestPage3ViewModel { get; set; }
		public TestPage4ViewModel TestPage4ViewModel { get; set; }

		public TestPageViewModel()
		{
			TestPage1ViewModel = Mvx.IocConstruct<TestPage1ViewModel>();
			TestPage2ViewModel = Mvx.IocConstruct<TestPage2ViewModel>();
			TestPage3ViewModel = Mvx.IocConstruct<TestPage3ViewModel>();
			TestPage4ViewModel = Mvx.IocConstruct<TestPage4ViewModel>();
		}

		/// <summary>
		/// The closed page's view disposes it, and with it the four pages it holds.
		/// </summary>
		public void Dispose()
		{
			TestPage1ViewModel.Dispose();
			TestPage2ViewModel.Dispose();
			TestPage3ViewModel.Dispose();
			TestPage4ViewModel.Dispose();
		}
	}
}
