/*
 * Presents an internal settings screen where the user picks a cloud environment from a fixed list,
 * edits a nudging speed factor and an ADL send interval, and toggles demo-badge hiding and debug
 * mode. The constructor builds the header, footer, labels and one CloudSettingViewModel per
 * environment, then fills the two text values from the ConfigurationManager singleton. A tap on a
 * row reaches SelectionChanged through ItemSelected, and each row's Selected setter updates its
 * own highlight. Save writes the chosen URL and the parsed numbers into the configuration, marks
 * it persistent and reloads it from JSON, while Cancel only closes. The badge and debug toggles
 * skip Save and write through on every set.
 */
using Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Core.ViewModels;
using Persistence;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Model;
using Model.Configuration;
using static Model.HearingInstrumentCheckerJSON;
using Newtonsoft.Json;
using Gandalf.Classes;

namespace Gandalf.ViewModels.More
{
    public class CloudSettingsViewModel : MvxViewModel
    {
        private ObservableCollection<CloudSettingViewModel> cloudSettings = new ObservableCollection<CloudSettingViewModel>();
        /// <summary>
        /// Resolved synchronously in the constructor; DebugMode reads and writes through it with no
        /// null check.
        /// </summary>
        IPersistenceManager persistenceManager;
        private FooterViewModel footer;
        private HeaderViewModel header;
        private IMvxCommand itemSelected;
        private LabelViewModel caption;
        private LabelViewModel acceleratedLabel;
        private LabelViewModel adlSendLabel;
        private LabelViewModel removeDemoBagde;
        private LabelViewModel debugModeLabel;
        /// <summary>
        /// The nudging factor is held as text so the entry can contain anything; it is only parsed
        /// to a double in SaveCommand.
        /// </summary>
        private string accelerated;
        private string adlSendInterval;

        public CloudSettingsViewModel()
        {
            // Waiting on the singleton task blocks the constructor until the persistence manager
            // is available, so the field is set before any binding reads DebugMode.
            Task<IPersistenceManager> t = Singleton.Get<IPersistenceManager>();
            t.Wait();
            persistenceManager = t.Result;
            Footer = new FooterViewModel();
            Footer.ColorStyle = ColorStyles.Light;
            // Cancel is added before Save, so the footer shows them in that order.
            Footer.AddButton(null, "Cancel", new MvxCommand(CancelCommand), Alignment.Default);
            Footer.AddButton(null, "Save", new MvxCommand(SaveCommand), Alignment.Default);
            Header = new HeaderViewModel();
            header.ColorStyle = ColorStyles.Light;
            header.Title = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.Title,
                Text = "Internal Settings"
            };
            // The typed command receives the tapped row, which SelectionChanged compares by
            // reference against every entry.
            itemSelected = new MvxCommand<CloudSettingViewModel>(SelectionChanged);

            caption = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.HeaderCenter,
                Text = "Set the current environment for the cloud interaction but only if cloud is enabled as a feature in the app. You might have to restart the App after saving the new environment setting."
            };

            // Each row's constructor marks itself selected when its URL equals
            // DemoModeHelper.CloudURL, so the current environment starts highlighted; if no URL
            // matches, no row starts selected.
            cloudSettings.Add(new CloudSettingViewModel("Production", "https://services.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Alpha", "https://alpservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Verification", "https://verservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Evl", "https://evlservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Integration", "https://intservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Stageing", "https://stgservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Test", "https://tstservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Education", "https://eduservices.cloud.example/"));
            cloudSettings.Add(new CloudSettingViewModel("Development", "https://devservices.cloud.example/"));

            AcceleratedLabel = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                Text = "Nudging speed factor"
            };

            ADLSendLabel = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                Text = "ADL Interval"
            };

            removeDemoBagde = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                Text = "Hide badge"
            };

            debugModeLabel = new LabelViewModel
            {
                FontStyle = SharedThemeManager.LightTheme.FontStyles.CaptionLeft,
                Text = "Debug mode"
            };

            // The returned task is not awaited, so Accelerated and ADLSendInterval stay null until
            // the ConfigurationManager resolves, and then announce their values through
            // SetProperty.
            UpdateAccelerated();
        }

        /// <summary>
        /// Turns the stored configuration into display text. A missing NudgingSpeedFactor is shown
        /// as "1", and a factor of 1.5 becomes "1.5" through ToString. AdlSendInterval is converted
        /// with no substitute for a missing value.
        /// </summary>
        private async Task UpdateAccelerated()
        {
            ConfigurationManager cfgMgr = await Singleton.Get<ConfigurationManager>();
            ConfigurationData c = cfgMgr.Configuration;
            Accelerated = (c.NudgingSpeedFactor == null) ? "1" : cfgMgr.Configuration.NudgingSpeedFactor.ToString();
            ADLSendInterval = cfgMgr.Configuration.AdlSendInterval.ToString();
        }

        public bool CloudEnabled
        {
            get
            {
                // Re-read from HearingInstrumentCheckerData on every access, so SelectionChanged
                // and SaveCommand see the flag as it is at call time.
                return !HearingInstrumentCheckerData.CloudDisabled;
            }
        }
        public string Accelerated
        {
            get
            {
                return this.accelerated;
            }

            set
            {
                this.SetProperty(ref this.accelerated, value);
            }
        }

        public string ADLSendInterval
        {
            get => this.adlSendInterval;
            set => this.SetProperty(ref this.adlSendInterval, value);

        }

        public LabelViewModel AcceleratedLabel
        {
            get
            {
                return this.acceleratedLabel;
            }

            set
            {
                this.SetProperty(ref this.acceleratedLabel, value);
            }
        }

        /// <summary>
        /// Has no backing field and raises no change notification. Every set goes straight to
        /// DemoModeHelper, so the change holds even if the user then presses Cancel.
        /// </summary>
        public bool ForceRemovingDemoBadge
        {
            get => DemoModeHelper.ForceHideDemoIndicator;
            set => DemoModeHelper.ForceHideDemoIndicator = value;
        }

        public LabelViewModel ForceRemovingDemoBadgeLabel
        {
            get => this.removeDemoBagde;
            set => SetProperty(ref this.removeDemoBagde, value);
        }

        public LabelViewModel ADLSendLabel
        {
            get => this.adlSendLabel;
            set => SetProperty(ref this.adlSendLabel, value);
        }

        /// <summary>
        /// Each set persists the flag under the "settings.debug.mode" user setting at once, so
        /// Cancel does not undo it.
        /// </summary>
        public bool DebugMode
        {
            get => persistenceManager.GetUserSettingAsBool("settings.debug.mode");
            set => persistenceManager.SetUserSetting("settings.debug.mode", value);

        }

        public LabelViewModel DebugModeLabel
        {
            get
            {
                return this.debugModeLabel;
            }

            set
            {
                this.SetProperty(ref this.debugModeLabel, value);
            }
        }

        public ObservableCollection<CloudSettingViewModel> CloudSettings
        {
            get
            {
                return this.cloudSettings;
            }

            set
            {
                this.SetProperty(ref this.cloudSettings, value);
            }
        }

        public FooterViewModel Footer
        {
            get
            {
                return this.footer;
            }

            set
            {
                this.SetProperty(ref this.footer, value);
            }
        }

        public HeaderViewModel Header
        {
            get
            {
                return this.header;
            }

            set
            {
                this.SetProperty(ref this.header, value);
            }
        }

        public LabelViewModel Caption
        {
            get
            {
                return this.caption;
            }

            set
            {
                this.SetProperty(ref this.caption, value);
            }
        }

        public IMvxCommand ItemSelected
        {
            get
            {
                return this.itemSelected;
            }

            set
            {
                this.SetProperty(ref this.itemSelected, value);
            }
        }

        /// <summary>
        /// Closes the screen first and only then awaits the configuration manager, so the rest of
        /// the method runs after the view is gone. Being async void, its failures reach no caller.
        /// </summary>
        private async void SaveCommand()
        {
            Close(this);
            ConfigurationManager cfgMgr = await Singleton.Get<ConfigurationManager>();
            // The assignments below go to the object returned by Configuration, and that object is
            // what gets serialized at the end.
            ConfigurationData newConfig = cfgMgr.Configuration;

            if (this.CloudEnabled)
            {
                // If several rows were selected, the last one in list order wins. If none is
                // selected, CloudUrl keeps its previous value.
                foreach (CloudSettingViewModel s in CloudSettings)
                {
                    if (s.Selected)
                        newConfig.CloudUrl = s.Url;
                }
            }
            // double.Parse uses the current culture, so "1.5" or "1,5" may fail depending on the
            // locale. Any failure is swallowed, and text such as "abc" leaves the previous factor
            // in place.
            try
            {
                newConfig.NudgingSpeedFactor = double.Parse(this.Accelerated);
            }
            catch (Exception)
            {
            }

            // While the cloud is disabled, the edited ADL interval is ignored. Otherwise a value
            // that does not parse as a long, such as "10s", keeps the old interval.
            if (this.CloudEnabled)
            {
                try
                {
                    newConfig.AdlSendInterval = long.Parse(ADLSendInterval);
                }
                catch (Exception)
                {
                }
            }

            // The flag is set before serializing so that it travels inside the JSON handed to
            // LoadAsync.
            newConfig.PersistentConfiguration = true;
            // The edited configuration is serialized with Newtonsoft.Json and fed back through
            // LoadAsync.
            await cfgMgr.LoadAsync(JsonConvert.SerializeObject(newConfig));
        }

        private void CancelCommand()
        {
            Close(this);
        }

        /// <summary>
        /// Taps do nothing while the cloud is disabled, which leaves the initial selection in
        /// place. Otherwise every row's Selected is set to whether it is the tapped item, so
        /// tapping the already selected row keeps it selected and clears all others.
        /// </summary>
        private void SelectionChanged(CloudSettingViewModel item)
        {
            if (this.CloudEnabled)
            {
                foreach (CloudSettingViewModel c in CloudSettings)
                    c.Selected = c == item;
            }
        }
    }

    /// <summary>
    /// One environment row, made of a display label, the service URL and a selection flag that
    /// drives the label's selected state and the row background.
    /// </summary>
    public class CloudSettingViewModel : MvxViewModel
    {
        private bool selected;
        private string url;
        private LabelViewModel name;
        /// <summary>
        /// The row highlight: PelnoDor.Empty while unselected and the theme Brand colour while
        /// selected.
        /// </summary>
        private PelnoDor backgroundColor;

        public CloudSettingViewModel(string name, string url)
        {
            this.name = new LabelViewModel
                {
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.BodyLeft,
                    SelectedColor = SharedThemeManager.LightTheme.Background,
                    Text = name
                };
            // The background starts Empty before Selected is assigned, because the Selected setter
            // only touches it when the value actually changes.
            backgroundColor = PelnoDor.Empty;
            Url = url;
            // Going through the property means a matching row gets its label selected and the
            // Brand background. For a non-matching row, false equals the default field value,
            // SetProperty reports no change, and the background stays Empty.
            Selected = DemoModeHelper.CloudURL == url;
        }

        public bool Selected
        {
            get
            {
                return this.selected;
            }

            set
            {
                // The label and background are only updated when SetProperty reports a change, so
                // writing the same value twice leaves them untouched.
                if (this.SetProperty(ref this.selected, value))
                {
                    name.Selected = value;
                    BackgroundColor = value ? SharedThemeManager.LightTheme.Brand : PelnoDor.Empty;
                }
            }
        }

        public LabelViewModel Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.SetProperty(ref this.name, value);
            }
        }

        public string Url
        {
            get
            {
                return this.url;
            }

            set
            {
                this.SetProperty(ref this.url, value);
            }
        }

        public PelnoDor BackgroundColor
        {
            get
            {
                return backgroundColor;
            }

            set
            {
                SetProperty(ref backgroundColor, value);
            }
        }
    }
}
