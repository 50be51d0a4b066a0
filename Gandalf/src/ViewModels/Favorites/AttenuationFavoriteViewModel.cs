/*
 * Holds the display state for one attenuation section of a favorite: a header label, a list of
 * advanced-feature sliders and a Displayed flag. Each property raises change notifications through
 * SetProperty, so a bound view updates when any of them is replaced.
 */
using System.Collections.ObjectModel;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.FineTuning;
using MvvmCross.Core.ViewModels;
using static Gandalf.SharedThemeManager;

namespace Gandalf.ViewModels.Favorites
{
	public class AttenuationFavoriteViewModel : MvxViewModel
	{
		private LabelViewModel subSectionHeader;
		private ObservableCollection<AdvancedFeatureSliderViewModel> sliders;
		private bool displayed;

		public LabelViewModel SubSectionHeader
		{
			get { return this.subSectionHeader;}
			set { this.SetProperty (ref this.subSectionHeader, value);}
		}

		public ObservableCollection<AdvancedFeatureSliderViewModel> Sliders
		{
			get { return this.sliders; }
			set{ this.SetProperty (ref this.sliders, value);}
		}

		public bool Displayed
		{
			get { return this.displayed; }
			set{ this.SetProperty (ref this.displayed, value);}
		}

		public AttenuationFavoriteViewModel()
		{
			// Only the header's font style is set here, and the slider collection starts empty, so
			// the owner must fill in the header text and add sliders.
			SubSectionHeader = new LabelViewModel { FontStyle = LightTheme.FontStyles.BodyLeft };
			this.Sliders = new ObservableCollection<AdvancedFeatureSliderViewModel> ();
			// The section starts visible, and the owner has to clear Displayed to hide it.
			Displayed = true;
		}
	}
}
