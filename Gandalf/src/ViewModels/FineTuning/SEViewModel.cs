/*
 * Creates the features Pnr.Mode, WindNoiseReduction and Speech.Focus from a JSON resource. The
 * resource is picked by the product info of the best-state hearing instrument. Update then keeps
 * the features in line with the selected program. CreateFeature builds each feature's option list
 * and saves it in allValues. Update refills Values from that saved list, sets the default and
 * selected names, and removes options the program does not describe. A feature absent from the
 * JSON stays an empty model with no name or options.
 */
using MvvmCross.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Model;

namespace Gandalf.ViewModels.FineTuning
{
	public class SEViewModel : MvvmCross.Core.ViewModels.MvxViewModel
	{
		private SEFeatureViewModel pnr;
		private SEFeatureViewModel windNoise;
		private SEFeatureViewModel speechFocus;
		private FineTuningViewModel owner;
		/// <summary>
		/// Full option list per feature, kept so options removed by one Update come back in the
		/// next; features missing from the JSON have no entry.
		/// </summary>
		private readonly Dictionary<SEFeatureViewModel, SEFeatureValueViewModel[]> allValues = new Dictionary<SEFeatureViewModel, SEFeatureValueViewModel[]>();

		public SEViewModel(FineTuningViewModel owner)
		{
			this.owner = owner;
			this.CreateSEFeatureModels();
		}

		public SEFeatureViewModel PNR
		{
			get { return this.pnr; }
		}

		public SEFeatureViewModel WindNoise
		{
			get { return this.windNoise; }
		}

		public SEFeatureViewModel SpeechFocus
		{
			get { return this.speechFocus; }
		}

		public SEFeaturesDAO SEFeaturesDAO { get; private set; }

		private void CreateSEFeatureModels()
		{
			var hm = Mvx.GetSingleton<Model.IHearingModel>();
			this.SEFeaturesDAO = LoadFeatures(hm);
			
			this.pnr = CreateFeature(SEFeaturesDAO.Features.FirstOrDefault(e => "Pnr.Mode" == e.FeatureName));
			this.windNoise = CreateFeature(SEFeaturesDAO.Features.FirstOrDefault(e => "WindNoiseReduction" == e.FeatureName));
			this.speechFocus = CreateFeature(SEFeaturesDAO.Features.FirstOrDefault(e => "Speech.Focus" == e.FeatureName));
		}

		/// <summary>
		/// Reads the whole embedded resource as text and deserializes it with Json.NET; a resource
		/// that cannot be found throws rather than returning null.
		/// </summary>
		public static SEFeaturesDAO LoadFeatures(Model.IHearingModel hearingModel)
		{
			var resourceName = Resources.SEFeaturesResourceHelper.GetSEFeaturesResourceName(hearingModel.CurrentHearingSystem.GetHearingInstrumentWithBestAvailableState().Info.ProductInfo);

			Stream resource = typeof(Resources.Strings).GetTypeInfo().Assembly.GetManifestResourceStream(resourceName);

			if (resource != null)
			{
				StreamReader reader = new StreamReader(resource);
				return JsonConvert.DeserializeObject<SEFeaturesDAO>(reader.ReadToEnd());
			}
			else
			{
				throw new Exception(string.Format("Could not load Resources.sefeatures.json from the Assembly"));
			}
		}

		/// <summary>
		/// Assigning a new collection to Values, rather than filling the existing one, makes the
		/// setter subscribe to it and compute slider positions once. The array saved in allValues
		/// holds the same option instances the feature shows.
		/// </summary>
		private SEFeatureViewModel CreateFeature(SEFeatureDAO features)
		{
			var model = new SEFeatureViewModel(this.owner);
			if (features != null)
			{
				model.FeatureName = features.FeatureName;
				model.Title.Text = Resources.Strings.ResourceManager.GetString(features.FeatureNameKey, Resources.Strings.Culture);
				var values = new System.Collections.ObjectModel.ObservableCollection<SEFeatureValueViewModel>();
				foreach (var v in features.Values)
				{
					values.Add(new SEFeatureValueViewModel
					{
						DisplayValue = Resources.Strings.ResourceManager.GetString(v.DisplayNameKey, Resources.Strings.Culture),
						FeatureValues = v.ValueKeys.ToArray()
					});
				}
				model.Values = values;
				this.allValues[model] = values.ToArray();
			}
			return model;
		}

		internal void Update(Model.IHearingSystem system, IProgramManager manager, Classes.IChargingManager chargingManager)
		{
			Update(system, manager, chargingManager, new[] { this.pnr, this.speechFocus, this.windNoise });
		}

		/// <summary>
		/// A feature is hidden when the instruments run different programs and none is charging, or
		/// when the selected program has no descriptor for it; otherwise it is enabled only while
		/// the best-state instrument is Connected. The default name comes from the favorite when
		/// one exists and stores a value for this feature, else from the program.
		/// </summary>
		private void Update(Model.IHearingSystem system, IProgramManager programManager, Classes.IChargingManager chargingManager, SEFeatureViewModel[] models )
		{
			bool hasBinaural = programManager.IsHiInTwoDifferentPrograms();
			bool isCharging = chargingManager.AnyCharging;
			var selectedHearingInstrument = system.GetHearingInstrumentWithBestAvailableState();
			var selectedProgram = selectedHearingInstrument.GetSelectedProgram();

			foreach (var m in models)
			{
				if ((hasBinaural && !isCharging) || ((IAdvancedFeatures)selectedProgram).GetFeatureDescriptorForFeatureWithName(m.FeatureName) == null)
				{
					m.Visible = false;
					continue;
				}
				
				m.Visible = true;
				m.Enabled = selectedHearingInstrument.State == HearingInstrumentState.Connected;

				// To be sure, we take the current value from the FeatureDescriptor
				var selectedValue = ((IAdvancedFeatures)selectedProgram).GetCurrentFeatureValueNameForFeatureWithName(m.FeatureName);

				// Favorites and env can store values not visible via the feature descriptor
				string defaultValue = null;
				var fav = programManager.Favorite;
				if(fav != null)
				{
					if (m == this.pnr)
						defaultValue = fav.NoiseValue;
					else if (m == this.speechFocus)
						defaultValue = fav.SpeechValue;
					else if (m == this.windNoise)
						defaultValue = fav.WindValue;
				}

				if (defaultValue == null)
					defaultValue = ((IAdvancedFeatures)selectedProgram).GetDefaultFeatureValueNameForFeatureWithName(m.FeatureName);
	
				SEFeatureValueViewModel[] all;
				if (this.allValues.TryGetValue(m, out all))
				{
					// Clear and each Add raise CollectionChanged, so slider positions are rebuilt
					// from the full list before the names are applied.
					m.Values.Clear();
					foreach (var value in all)
						m.Values.Add(value);
				}

				// The setters act only on changed names, but the collection events above have
				// already re-run UpdateDefaultValue and UpdateCurrentValue.
				m.DefaultValue = defaultValue;
				m.SelectedValue = selectedValue;

				// Disabled values are removed
				foreach (var value in m.Values.ToArray())
				{
					// An option stays only when its first value name matches exactly one value
					// descriptor; SingleOrDefault throws if two share that name. The descriptor is
					// non-null here because a missing one hid the feature above. The loop walks a
					// copy so Remove is allowed, and each Remove recomputes the slider for the
					// remaining options.
					value.Enabled = ((IAdvancedFeatures)selectedProgram).GetFeatureDescriptorForFeatureWithName(m.FeatureName).FeatureValueDescriptors.SingleOrDefault(e => e.Name == value.FeatureValues[0]) != null;
					if(!value.Enabled)
					{
						m.Values.Remove(value);
					}

				}
			}
		}
	}
}
