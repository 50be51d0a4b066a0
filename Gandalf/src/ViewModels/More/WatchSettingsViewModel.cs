/*
 * Shows three watch preference switches (crown adjustment, haptic feedback and sound enhancer),
 * each followed by a description line, and writes every switch change straight to user settings.
 * The constructor resolves the persistence manager synchronously and hides the footer.
 * CreateItemsAsync first fills any missing setting with its default and stores it, then builds the
 * switches from those values and hooks their PropertyChanged events. There is no save step: each
 * flip persists immediately.
 */
using Common;
using Resources;
using Gandalf.ViewModels.Common.Pages;
using Persistence;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System;
using System.Linq.Expressions;
using Gandalf.ViewModels.Common;

namespace Gandalf.ViewModels.More
{
    public class WatchSettingsViewModel : PageViewModelBase
    {
        IPersistenceManager persistenceManager;

        /// <summary>
        /// Exposes the base class's PageElements collection as this page's elements.
        /// </summary>
        protected override ObservableCollection<PageElementViewModel> Elements
        {
            get
            {
                return PageElements;
            }
        }

        public WatchSettingsViewModel()
        {
            // Blocks until the persistence manager is available, because CreateItemsAsync uses it
            // without a null check.
            Task<IPersistenceManager> t = Singleton.Get<IPersistenceManager>();
            t.Wait();
            persistenceManager = t.Result;

            Title = CreateTitle(Strings.WatchHeaderTitle);
            // With the footer hidden the page has no buttons, so the switch handlers below are the
            // only place where settings are saved.
            Footer.ShowView = false;
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            LabelAndSwitchViewModel crownSwitch = null;
            LabelAndSwitchViewModel hapticSwitch = null;
            LabelAndSwitchViewModel seSwitch = null;

            //default
            bool? crown = persistenceManager.GetUserSettingAsBoolNullable("crown_adjustment_preference");
            // A missing value is filled with its default and written back, so later reads find a
            // stored value: crown adjustment defaults to on, and the other two default to off.
            if (!crown.HasValue)
            {
                crown = true;
                persistenceManager.SetUserSetting("crown_adjustment_preference", true);
            }

            bool? haptic = persistenceManager.GetUserSettingAsBoolNullable("haptic_feedback_preference");
            if (!haptic.HasValue)
            {
                haptic = false;
                persistenceManager.SetUserSetting("haptic_feedback_preference", false);
            }

            bool? se = persistenceManager.GetUserSettingAsBoolNullable("sound_enhancer_preference");
            if (!se.HasValue)
            {
                se = false;
                persistenceManager.SetUserSetting("sound_enhancer_preference", false);
            }

            // After the defaults above, every nullable holds a value. The null checks only repeat
            // the same defaults: a null crown setting reads as on, and a null haptic or sound
            // enhancer setting reads as off.
            crownSwitch = LabelAndSwitchViewModel.CreateLabelAndSwitchViewModel(Strings.WatchSettingCrownAdjustmentHeader, SharedThemeManager.LightTheme.Background, crown == null || crown.Value);
            hapticSwitch = LabelAndSwitchViewModel.CreateLabelAndSwitchViewModel(Strings.WatchSettingHapticFeedbackHeader, SharedThemeManager.LightTheme.Background, haptic != null && haptic.Value);
            seSwitch = LabelAndSwitchViewModel.CreateLabelAndSwitchViewModel(Strings.WatchSettingSoundEnhancerHeader, SharedThemeManager.LightTheme.Background, se != null && se.Value);

            // Only a SelectedValue change is persisted; other property notifications from the
            // switch are ignored by the name comparison.
            crownSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
            {
                SwitchViewModel control = sender as SwitchViewModel;
                if (e.PropertyName == PropertyUtility.GetPropertyName(() => control.SelectedValue))
                {
                    if (control != null)
                    {
                        persistenceManager.SetUserSetting("crown_adjustment_preference", control.SelectedValue);
                    }
                }
            };

            // Same pattern as the crown switch, writing the haptic feedback key.
            hapticSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
            {
                SwitchViewModel control = sender as SwitchViewModel;
                if (e.PropertyName == PropertyUtility.GetPropertyName(() => control.SelectedValue))
                {
                    if (control != null)
                    {
                        persistenceManager.SetUserSetting("haptic_feedback_preference", control.SelectedValue);
                    }
                }
            };

            // Same pattern again, writing the sound enhancer key.
            seSwitch.SwitchViewModel.PropertyChanged += (sender, e) =>
            {
                SwitchViewModel control = sender as SwitchViewModel;
                if (e.PropertyName == PropertyUtility.GetPropertyName(() => control.SelectedValue))
                {
                    if (control != null)
                    {
                        persistenceManager.SetUserSetting("sound_enhancer_preference", control.SelectedValue);
                    }
                }
            };


            // Order on the page: a 44-high divider at indentation -1, then each switch directly
            // followed by its description. The array is already complete, so awaiting
            // Task.FromResult returns at once.
            return await Task.FromResult(new PageElementViewModel[]
            {
                        new DividerPageElementViewModel(){Height = 44, IndentationLevel = -1, BackgroundColor = SharedThemeManager.LightTheme.Background3},
                        crownSwitch,
                        FooterMessageViewModel.CreateFooterMessageWithText(Strings.WatchSettingCrownAdjustmentDescription),
                        hapticSwitch,
                        FooterMessageViewModel.CreateFooterMessageWithText(Strings.WatchSettingHapticFeedbackDescription),
                        seSwitch,
                        FooterMessageViewModel.CreateFooterMessageWithText(Strings.WatchSettingSoundEnhancerDescription)
            });
        }
    }
}
