using System.Collections.ObjectModel;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.TestPage
{
	/// <summary>
	/// Main HI settings view model for one complete section of the HI settings test page
	/// </summary>
	public class HISettingSectionViewModel : MvxViewModel
	{
		/// <summary>
		/// Gets or sets the name as it appears in the settings table.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or the HI settings available
		/// </summary>
		/// <value>The settings.</value>
		public ObservableCollection<HISettingItemViewModel> Settings { get; set; }
	}
}
