using MvvmCross.Core.ViewModels;
using Resources;

namespace Gandalf.ViewModels.TestPage
{
	/// <summary>
	/// The view model for each program cell that in the collection for a dispenser
	/// </summary>
	public class TestPageProgramViewModel : MvxViewModel
	{
		/// <summary>
		/// Gets or sets the name for the left dispenser.
		/// </summary>
		public string NameLeft
		{
			// Each property raises a change notification only when the value actually changes,
			// through SetProperty.
			get { return _nameLeft; }
			set { this.SetProperty(ref _nameLeft, value); }
		}
		private string _nameLeft;

		/// <summary>
		/// Gets or sets the name for the right dispenser.
		/// </summary>
		public string NameRight
		{
			get { return _nameRight; }
			set { this.SetProperty(ref _nameRight, value); }
		}
		private string _nameRight;

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="TestPageProgramViewModel"/> is the toggle for
		/// enabling/disabling a program.
		/// </summary>
		public bool ToggleAvailable
		{
			get { return _toggleAvailable; }
			set { this.SetProperty(ref _toggleAvailable, value); }
		}
		private bool _toggleAvailable;

		/// <summary>
		/// Gets or sets a value indicating whether this programs is available in the left instrument or not.
		/// </summary>
		public bool AvailableLeft
		{
			get { return _availableLeft; }
			set { this.SetProperty(ref _availableLeft, value); }
		}
		private bool _availableLeft;

		/// <summary>
		/// Gets or sets a value indicating whether this programs is available in the right instrument or not.
		/// </summary>
		public bool AvailableRight
		{
			get { return _availableRight; }
			set { this.SetProperty(ref _availableRight, value); }
		}
		private bool _availableRight;

		/// <summary>
		/// Gets or sets a value indicating whether this program is currently selected in the left instrument.
		/// </summary>
		public bool SelectedLeft
		{
			get { return _selectedLeft; }
			set { this.SetProperty(ref _selectedLeft, value); }
		}
		private bool _selectedLeft;

		/// <summary>
		/// Gets or sets a value indicating whether this is currently selected in the right instrument.
		/// </summary>
		public bool SelectedRight
		{
			get { return _selectedRight; }
			set { this.SetProperty(ref _selectedRight, value); }
		}
		private bool _selectedRight;

		/// <summary>
		/// Gets or sets the left button select command.
		/// </summary>
		public MvxCommand LeftButtonSelectedCommand { get; set; }

		/// <summary>
		/// Gets or sets the right button select command.
		/// </summary>
		public MvxCommand RightButtonSelectedCommand { get; set; }

		/// <summary>
		/// Gets or sets the available toggle command.
		/// </summary>
		public MvxCommand AvailableToggleCommand { get; set; }
	}
}
