/*
 * Holds one option of a sound-enhancer feature for binding: its display text, the value names that
 * count as this option, and whether it is the default and enabled; all four setters go through
 * SetProperty, which raises a change only when the value differs.
 */
namespace Gandalf.ViewModels.FineTuning
{
	public class SEFeatureValueViewModel : MvvmCross.Core.ViewModels.MvxViewModel
	{
		private string displayValue;
		/// <summary>
		/// Matched as a whole when default and selected names are looked up, but only element 0 is
		/// sent when the option is chosen.
		/// </summary>
		private string[] featureValues;
		private bool defaultValue;
		private bool enabled = true;

		public bool Enabled
		{
			get { return this.enabled; }
			internal set { SetProperty(ref this.enabled, value); }
		}

		public string DisplayValue
		{
			get
			{
				return this.displayValue;
			}
			set
			{
				SetProperty(ref this.displayValue, value);
			}
		}

		public string[] FeatureValues
		{
			get
			{
				return this.featureValues;
			}
			set
			{
				SetProperty(ref this.featureValues, value);
			}
		}

		public bool DefaultValue
		{
			get
			{
				return this.defaultValue;
			}
			set
			{
				SetProperty(ref this.defaultValue, value);
			}
		}

	}
}
