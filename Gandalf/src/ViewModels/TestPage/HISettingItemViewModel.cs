using System.Collections.Generic;
using System.Linq;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels.TestPage
{
	/// <summary>
	/// Represents a single feature for one dispenser
	/// </summary>
	public class HISettingItemViewModel : MvxViewModel
	{
		/// <summary>
		/// Gets or sets the name for this setting.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is enabled for the left instrument.
		/// </summary>
		public bool LeftButtonEnabled
		{
			// Enabled and Selected are independent flags, so a button can be selected while
			// disabled.
			get { return _leftButtonEnabled; }
			set { this.SetProperty(ref _leftButtonEnabled, value); }
		}
		private bool _leftButtonEnabled;

		/// <summary>
		/// Gets or sets a value indicating whether this instance is enabled for the right instrument.
		/// </summary>
		public bool RightButtonEnabled
		{
			get { return _rightButtonEnabled; }
			set { this.SetProperty(ref _rightButtonEnabled, value); }
		}
		private bool _rightButtonEnabled;

		/// <summary>
		/// Gets or sets a value indicating whether this setting is set for the left instrument.
		/// It manifests itself through having its button highlighted.
		/// </summary>
		public bool LeftButtonSelected
		{
			get { return _leftButtonSelected; }
			set { this.SetProperty(ref _leftButtonSelected, value); }
		}
		private bool _leftButtonSelected;

		/// <summary>
		/// Gets or sets a value indicating whether this setting is set for the right instrument.
		/// It manifests itself through having its button highlighted.
		/// </summary>
		public bool RightButtonSelected
		{
			get { return _rightButtonSelected; }
			set { this.SetProperty(ref _rightButtonSelected, value); }
		}
		private bool _rightButtonSelected;

		/// <summary>
		/// Gets or sets the left side value. Where applicable, this is the value selected for the setting in the
		/// left instrument.
		/// </summary>
		public string LeftSideValue
		{
			get { return _leftSideValue; }
			set { this.SetProperty(ref _leftSideValue, value); }
		}
		private string _leftSideValue;

		/// <summary>
		/// Gets or sets the right side value. Where applicable, this the value selected for the setting in the
		/// right insturment.
		/// </summary>
		public string RightSideValue
		{
			get { return _rightSideValue; }
			set { this.SetProperty(ref _rightSideValue, value); }
		}
		private string _rightSideValue;

		/// <summary>
		/// Gets a value indicating whether this instance has configurable options for
		/// the left instrument.
		/// </summary>
		public bool HasOptionsLeft { get { return _leftSideValues != null && _leftSideValues.Any() && !string.IsNullOrEmpty(_leftSideValue); } }

		/// <summary>
		/// Gets a value indicating whether this instance has configurable options for
		/// the left right instrument.
		/// </summary>
		public bool HasOptionsRight { get { return _rightSideValues != null && _rightSideValues.Any() && !string.IsNullOrEmpty(_rightSideValue); } }

		/// <summary>
		/// Gets the left side values.
		/// </summary>
		public IEnumerable<string> LeftSideValues
		{
			// The sequence is stored as given, not copied, and Any() enumerates it on every
			// HasOptions read, so a lazy query is evaluated again each time.
			get { return _leftSideValues; }
			set { this.SetProperty(ref _leftSideValues, value); }
		}
		private IEnumerable<string> _leftSideValues;

		/// <summary>
		/// Gets the right side values.
		/// </summary>
		public IEnumerable<string> RightSideValues
		{
			get { return _rightSideValues; }
			set { this.SetProperty(ref _rightSideValues, value); }
		}
		private IEnumerable<string> _rightSideValues;

		/// <summary>
		/// Gets or sets the left button select command.
		/// </summary>
		public MvxCommand LeftButtonSelectCommand { get; set; }

		/// <summary>
		/// Gets or sets the right button select command.
		/// </summary>
		public MvxCommand RightButtonSelectCommand { get; set; }

		/// <summary>
		/// Gets or sets the left spinner select command.
		/// </summary>
		public MvxCommand<string> LeftSpinnerSelectCommand { get; set; }

		/// <summary>
		/// Gets or sets the right spinner select command.
		/// </summary>
		public MvxCommand<string> RightSpinnerSelectCommand { get; set; }
	}
}
