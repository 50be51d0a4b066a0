/*
 * Builds the bindable state for a small demo-mode badge: a label, brand background colour, corner
 * radius, padding and a hidden flag. The constructor creates the label, subscribes to the helper's
 * static change event and computes visibility once. Every later change event runs UpdateHidden
 * again. ForceHidden and Dispose both detach from that event; ForceHidden also pins the badge
 * hidden.
 */
using Gandalf.Classes;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.ViewModels
{
	public class DemoModeViewModel : MvxViewModel, System.IDisposable
	{
		LabelViewModel demoLabel;
		public LabelViewModel DemoLabel 
		{
			get { return demoLabel; }
			set
			{
				demoLabel = value;
				RaisePropertyChanged (()=>DemoLabel);
			}
		}

		PelnoDor backgroundColor;
		public PelnoDor BackgroundColor 
		{ 
			get { return backgroundColor; } 
			set
			{
				backgroundColor = value;
				RaisePropertyChanged (()=>BackgroundColor);
			}
		}

		float cornerRadius = 4;
		public float CornerRadius 
		{ 
			get { return cornerRadius; } 
			set
			{
				cornerRadius = value;
				RaisePropertyChanged (()=>CornerRadius);
			}
		}

		float
		padding = 3;
		public float Padding 
		{ 
			get { return padding; } 
			set
			{
				padding = value;
				RaisePropertyChanged (()=>Padding);
			}
		}

		/// <summary>
		/// Only UpdateHidden and ForceHidden change this, through the private setter.
		/// </summary>
		bool isHidden;
		public bool IsHidden 
		{ 
			get { return isHidden; } 
			private set
			{
				isHidden = value;
				RaisePropertyChanged (()=>IsHidden);
			}
		}

		/// <summary>
		/// Starts from the helper's hide request. If hiding is asked for but the settings cloud URL
		/// differs from the helper's, ForceHideDemoIndicator decides instead and the label shows an
		/// environment tag. When hiding is asked for and the URLs match, the label text is left
		/// unchanged. When no hiding is asked for, the label goes back to the localized demo text.
		/// </summary>
		private void UpdateHidden()
		{
			var shouldHide = DemoModeHelper.HideDemoModeIndicator;
			if (shouldHide)
			{
				if (Resources.Settings.CloudUrl != DemoModeHelper.CloudURL)
				{
                    shouldHide = DemoModeHelper.ForceHideDemoIndicator;

                    // The helper's URL is compared with a fixed set of service addresses to pick a
                    // short tag; any other URL gives "-".
                    if (DemoModeHelper.CloudURL == "https://evlservices.cloud.example/")
                        DemoLabel.Text = "evl";
                    else if (DemoModeHelper.CloudURL == "https://verservices.cloud.example/")
                        DemoLabel.Text = "ver";
                    else if (DemoModeHelper.CloudURL == "https://eduservices.cloud.example/")
                        DemoLabel.Text = "edu";
                    else if (DemoModeHelper.CloudURL == "https://tstservices.cloud.example/")
                        DemoLabel.Text = "tst";
					else if (DemoModeHelper.CloudURL == "https://alpservices.cloud.example/")
						DemoLabel.Text = "alp";
                    else if (DemoModeHelper.CloudURL == "https://services.cloud.example/")
                        DemoLabel.Text = "prod";
                    else if (DemoModeHelper.CloudURL == "https://devservices.cloud.example/")
                        DemoLabel.Text = "dev";
                    else if (DemoModeHelper.CloudURL == "https://intservices.cloud.example/")
                        DemoLabel.Text = "int";
                    else
                        DemoLabel.Text = "-";
                }
			}
			else
			{
				DemoLabel.Text = Resources.Strings.SettingsDemoModeTabIndicator;
			}

			IsHidden = shouldHide;
		}

		/// <summary>
		/// Unsubscribing first means a later helper change cannot make the badge visible again.
		/// </summary>
		public void ForceHidden()
		{
			DemoModeHelper.HideDemoModeIndicatorChanged -= DemoModeHelper_HideDemoModeIndicatorChanged;
			IsHidden = true;
		}

		void DemoModeHelper_HideDemoModeIndicatorChanged (object sender, System.EventArgs e)
		{
			UpdateHidden();
		}

		public DemoModeViewModel ()
		{
			// DemoLabel must exist before UpdateHidden runs below, because that method writes
			// DemoLabel.Text without a null check.
			DemoLabel = new LabelViewModel {
				Text = Resources.Strings.SettingsDemoModeTabIndicator,
				FontStyle = new FontStyle {
					Name = Resources.CommonConfig.FontName,
                    TextColor = PelnoDor.WhiteColor,
					Size = 12,
					HorizontalAlignment = Alignment.Center
				}
			};
			var theme = SharedThemeManager.LightTheme;
			BackgroundColor = theme.Brand;

			DemoModeHelper.HideDemoModeIndicatorChanged += DemoModeHelper_HideDemoModeIndicatorChanged;
			UpdateHidden();
		}

		private bool isDisposed;
		#region IDisposable
		public void Dispose()
		{
			System.GC.SuppressFinalize(this);
			Dispose(true);
		}
		/// <summary>
		/// The event is static, so its delegate keeps this instance alive while subscribed. Only an
		/// explicit Dispose(true) detaches it; the finalizer call just sets the flag.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (isDisposed)
				return;
			if (disposing)
			{
				DemoModeHelper.HideDemoModeIndicatorChanged -= DemoModeHelper_HideDemoModeIndicatorChanged;
			}

			isDisposed = true;
		}
		~DemoModeViewModel()
		{
			Dispose(false);
		}
		#endregion
	}
}
