/*
 * Backs a test page that shows demo mode, toggles simulated cloud availability, sends ADL data and
 * edits two custom brand colors. It tracks the current hearing system the same way the feature
 * page does, but listens only to instrument State changes, from which it derives InError. The
 * cloud flags live in one CloudAvailabilityInfo on the CloudManager, and each setter rebuilds that
 * info while keeping the other flag. The color setters validate hex input through
 * UpdateBrandColor, which also pushes the colors to the brand manager when a value is complete or
 * empty.
 */
using System;
using MvvmCross.Platform;
using MvvmCross.Core.ViewModels;
using Cloud;
using System.ComponentModel;
using Common;
using Model;
using System.Text.RegularExpressions;
using Gandalf.Managers.CustomBrandManager;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels
{
	public class TestPage4ViewModel : MvxViewModel, IDisposable
	{
		IHearingModel hearingModel;
		IHearingSystem hearingSystem;
		IHearingInstrument hiLeft;
		IHearingInstrument hiRight;

		private readonly ICustomBrandManager CustomBrandManager;
		CloudManager cloudManager;
		CustomColors _customColors;

		private const string DefaultColorErrorMessage = "Only valid hex color is allowed.";

		public bool DemoMode
		{
			get { return hearingModel.DemoMode; }
		}

		/// <summary>
		/// An unset nullable flag reads as false. Setting either flag replaces the whole info,
		/// writing a null other flag back as false.
		/// </summary>
		public bool CloudIsRosAvailable
		{
			get { return cloudManager.TestCloudAvailability.IsRosAvailable ?? false; }
			set
			{
				var info = cloudManager.TestCloudAvailability;
				info = new CloudAvailabilityInfo((info.IsRfuAvailable ?? false), value);
				cloudManager.SetTestCloudAvailability(info);
				RaisePropertyChanged("CloudIsRosAvailable");
			}
		}

		public bool CloudIsRfuAvailable 
		{
			get { return cloudManager.TestCloudAvailability.IsRfuAvailable ?? false; }
			set
			{
				var info = cloudManager.TestCloudAvailability;
				info = new CloudAvailabilityInfo(value, (info.IsRosAvailable ?? false));
				cloudManager.SetTestCloudAvailability(info);
				RaisePropertyChanged("CloudIsRfuAvailable");
			}
		}

		/// <summary>
		/// Null when CurrentRegistrationInfo is null, because ?. short-circuits the rest of the
		/// chain.
		/// </summary>
		public string PNSHandle { get { return cloudManager.CurrentRegistrationInfo?.DeviceInfo.PNSHandle; } }

		private bool adlIsBusy;
		public bool AdlIsBusy
		{
			get { return adlIsBusy; }
			set
			{
				adlIsBusy = value;
				RaisePropertyChanged("AdlIsBusy");
			}
		}

		string adlError = null;
		public string AdlError
		{
			get { return adlError; }
			set { adlError = value; RaisePropertyChanged("AdlError"); }
		}

		public bool CloudEnabled
		{
			// Reads a static flag on the checker data and negates it, with no subscription, so it
			// is re-read only when properties are raised.
			get { return !global::Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.CloudDisabled; }
		}

		public TestPage4ViewModel(ICustomBrandManager customBrandManager)
		{
			CustomBrandManager = customBrandManager;
			cloudManager = Mvx.GetSingleton<CloudManager>();

			hearingModel = Mvx.GetSingleton<IHearingModel>();
			hearingModel.CurrentHearingSystemChanged += hearingSystemChanged = (oldHearingSystem, newHearingSystem) =>
			{
				DetachFromHearingSystem(oldHearingSystem);
				AttachToHearingSystem(newHearingSystem);
			};
			AttachToHearingSystem(hearingModel.CurrentHearingSystem);

			// Sets AdlIsBusy before the first await so that the canExecute lambda (!AdlIsBusy)
			// returns false and the button disables during the send. SendADL is assigned below,
			// but the lambda reads it only when it runs, by which time SendADL is set. The finally
			// block clears busy and re-raises, so the button returns whether or not the send
			// threw. AdlError holds the exception message and is cleared at the start of each
			// attempt.
			var sendAdlCommand = new MvxCommand(async () =>
			{
				AdlIsBusy = true;
				AdlError = null;

				try
				{
					var adlMgr = Mvx.IocConstruct<ADLManager>();
					SendADL.Click.RaiseCanExecuteChanged();
					await adlMgr.SendADLDataAsync(true);
				}
				catch (Exception e)
				{
					AdlError = e.Message;
				}
				finally
				{
					AdlIsBusy = false;
					SendADL.Click.RaiseCanExecuteChanged();
				}
			},
				() =>
			{
				return !AdlIsBusy;
			});

			SendADL = new ButtonViewModel { Click = sendAdlCommand, Label = new LabelViewModel { FontStyle = SharedThemeManager.DarkTheme.FontStyles.Button1  } }; 

			//Get Custom Colors
			_customColors = CustomBrandManager.GetColors();
			// The backing fields are set directly here, so the stored colors skip the validation
			// in the setters.
			customBrandColor = _customColors.Brand;
			customBrandAlternateColor = _customColors.BrandAlternate;
		}

		bool inError;
		public bool InError
		{
			get { return inError; }
			set { inError = value; RaisePropertyChanged("InError"); }
		}

		public ButtonViewModel SendADL { get; private set; }

		string customBrandColor;
		/// <summary>
		/// Each input is written to _customColors.Brand first, valid or not, and then checked.
		/// Example: "12ab" is hex but short, so it is stored and the error cleared but not pushed.
		/// "12ab34" is pushed and stored. "12abzz" sets the error and keeps the old value.
		/// "1234567" changes neither the value nor the error. The notification is always raised so
		/// the view re-reads whichever value is kept.
		/// </summary>
		public string CustomBrandColor
		{
			get { return customBrandColor; }
			set
			{
				_customColors.Brand = value;
				bool validHexColor = UpdateBrandColor(value);

				if (value.Length > 6)
				{
					//Ignore updating value
				}
				else if (!validHexColor)
				{
					CustomBrandColorError = DefaultColorErrorMessage;
				}
				else
				{
					customBrandColor = value;
					CustomBrandColorError = string.Empty;
				}

				RaisePropertyChanged("CustomBrandColor");
			}
		}

		string customBrandColorError;
		public string CustomBrandColorError
		{
			get { return customBrandColorError; }
			set { customBrandColorError = value; RaisePropertyChanged("CustomBrandColorError"); }
		}

		string customBrandAlternateColor;
		/// <summary>
		/// Follows the same rules as CustomBrandColor, applied to BrandAlternate and its own error
		/// property.
		/// </summary>
		public string CustomBrandAlternateColor
		{
			get { return customBrandAlternateColor; }
			set
			{
				_customColors.BrandAlternate = value;
				bool validHexColor = UpdateBrandColor(value);

				if (value.Length > 6)
				{
					//Ignore updating value
				}
				else if (!validHexColor)
				{
					CustomBrandAlternateColorError = DefaultColorErrorMessage;
				}
				else
				{
					customBrandAlternateColor = value;
					CustomBrandAlternateColorError = string.Empty;
				}

				RaisePropertyChanged("CustomBrandAlternateColor");
			}
		}

		string customBrandAlternateColorError;
		public string CustomBrandAlternateColorError
		{
			get { return customBrandAlternateColorError; }
			set { customBrandAlternateColorError = value; RaisePropertyChanged("CustomBrandAlternateColorError"); }
		}

		/// <summary>
		/// Subscribes only to instrument property changes; this page does not listen to program
		/// events.
		/// </summary>
		private void AttachToHearingSystem(IHearingSystem newHearingSystem)
		{
			hearingSystem = newHearingSystem;
			hiLeft = hearingSystem.HILeft;
			hiRight = hearingSystem.HIRight;

			hiLeft.PropertyChanged += HearingInstrumentPropertyChanged;
			hiRight.PropertyChanged += HearingInstrumentPropertyChanged;
			RaiseAllPropertiesChanged();
		}

		private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
		{
			oldHearingSystem.HILeft.PropertyChanged -= HearingInstrumentPropertyChanged;
			oldHearingSystem.HIRight.PropertyChanged -= HearingInstrumentPropertyChanged;
		}

		~TestPage4ViewModel()
		{
			DetachFromHearingSystem(hearingSystem);
		}

		CurrentHearingSystemChanged hearingSystemChanged;

		/// <summary>
		/// The page's view disposes it when the page is closed: the model's and the instruments'
		/// handlers are released then, as they keep the finalizer from ever running.
		/// </summary>
		public void Dispose()
		{
			hearingModel.CurrentHearingSystemChanged -= hearingSystemChanged;
			DetachFromHearingSystem(hearingSystem);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only State changes matter here. InError is recomputed first, then all properties are
		/// raised.
		/// </summary>
		private void HearingInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var hi = sender as IHearingInstrument;
			if(e.PropertyName == PropertyUtility.GetPropertyName(() => hi.State))
			{
				InError = GetInErrorStatus();
				RaiseAllPropertiesChanged();
			}
		}

		/// <summary>
		/// True when no instrument is paired, or when none is connecting and none is connected.
		/// Example: a paired instrument that is neither connecting nor connected gives true.
		/// </summary>
		private bool GetInErrorStatus()
		{
			if (!hearingSystem.AnyPairedHearingInstruments() || (!hearingSystem.AnyConnectingHearingInstruments() && !hearingSystem.AnyConnectedHearingInstruments()))
				return true;
			return false;
		}

		/// <summary>
		/// The regex needs one or more hex digits, so an empty string does not match. All custom
		/// colors are pushed when the value is exactly six hex digits or empty. The method returns
		/// false for non-hex non-empty input or anything longer than six characters, and true
		/// otherwise, so "" and "abc" both return true but only "" is pushed.
		/// </summary>
		private bool UpdateBrandColor(string newColor)
		{
			Regex regex = new Regex("^[a-fA-F0-9]+$");
			bool validHexColor = regex.IsMatch(newColor);

			if (((newColor.Length == 6) && validHexColor) || (newColor.Length == 0))
			{
				//Set all Application level colors available at first render
				CustomBrandManager.SetColors(_customColors);
			}

			if ((!validHexColor && newColor.Length > 0) || newColor.Length > 6)
				return false;

			return true;
		}
	}
}
