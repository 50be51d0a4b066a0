/*
 * Covers the screens that turn guiding tips on or restart them. NudgingRestartViewModel asks
 * whether to continue from the current level or start over. Starting over resets the stored level
 * to -1 and reloads the nudging items, and the screen records itself as root so later screens can
 * close back to it. NudgingIntroTipsViewModel asks for a beginner, intermediate or expert level
 * and stores it with a UTC timestamp. It then reports the level to tracking, tells the state
 * handler that tips are on, and closes back to the root. Cancelling either screen tells the state
 * handler that tips are off.
 */
using System;
using System.Globalization;
using System.Linq;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Gandalf.Managers;
using Gandalf.Nudging;
using Gandalf.ROS;
using Gandalf.ROS.Common;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Factories;
using Gandalf.ViewModels.Common.Pages;
using Common;
using Common.Tracking;
using Persistence;
using Resources;

namespace Gandalf.ViewModels.Nudging
{
    /// <summary>
    /// Adds nothing to its base; all behavior comes from AbstractNudgingIntroViewModel.
    /// </summary>
    public class NudgingIntroViewModel : AbstractNudgingIntroViewModel
    {       

        public NudgingIntroViewModel()
        {
        }
    }

    public class NudgingRestartViewModel : ROSPageViewModel<NudgingStateManager, NudgingState>
    {
        /// <summary>
        /// Single-select selection over this page's elements, so only one restart option can be
        /// chosen at a time.
        /// </summary>
        SelectionManager _sel;
        IPersistenceManager persistenceManager = null;

       
        public NudgingRestartViewModel()
        {
            _sel = new SelectionManager(this, true);
            _sel.AllowMultiSelect = false;

            // Get persistence
            var task = global::Common.Singleton.Get<IPersistenceManager>();
            // Blocks the constructor until the persistence singleton is available, because the
            // continue button's target depends on a stored setting read below.
            task.Wait();
            persistenceManager = task.Result;

            SimplePageButtonCommand commandNudgingHelpme = new SimplePageButtonCommand(model =>
            {
                if (!NavigationBlocked)
                    NavigationWillOccur();
            }, model =>
            {
                return !NavigationBlocked;
            });

            //Figure out which screen the continue button leads to
            var showIntro = persistenceManager.GetUserSettingAsBool("settings.nudging.restart.intro.screens");
            // When the setting is false, continue goes straight to the level screen. When it is
            // true, continue goes to the restart intro screens first.
            if (!showIntro)
                Footer.AddButton(CreateContinueButton<NudgingIntroTipsViewModel>(Alignment.Right, true, null));
            else
                Footer.AddButton(CreateContinueButton<NudgingRestartIntroViewModel>(Alignment.Right, true, null));
            Footer.AddButton(CreateCancelButton(Alignment.Right));

            // The strategy reads PageElements through a delegate, so it sees the items created
            // later by CreateItemsAsync.
            NavigationStrategy = new AnySelectedItemStrategy(() => PageElements);
            Title = CreateTitle(Strings.NudgingReActivationHeader);
        }

        protected override void CancelFlow()
        {
            NudgingStateManager nudgingStateManager = Mvx.GetSingleton<NudgingStateManager>();
            // Reports that tips stay off before leaving. The handler may be unset, in which case
            // nothing is reported.
            if (nudgingStateManager.StateChangedHandler != null)
                nudgingStateManager.StateChangedHandler.StateChanged(false);
            
            // Without state data there is no flow to cancel, so the screen only closes itself.
            if (StateData != null)
            {
                base.CancelFlow();
            }
            else
            {
                Close(this);
            }
            
        }

        protected override System.Threading.Tasks.Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // Blank header messages act as spacers between the caption, the body and the two
            // options.
            var items = new PageElementViewModel[]
            {               
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderWithText(Strings.NudgingReActivationCaptionHeader),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateTitleWithText(Strings.NudgingReActivationBody),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                new MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice>(Strings.NudgingReActivationOption1, NudgingRestartChoice.ContinueFromWhereYouLeft),
                new MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice>(Strings.NudgingReActivationOption2, NudgingRestartChoice.StartFromTheBeginning)
            };

            // The items are built synchronously and returned as an already completed task.
            return System.Threading.Tasks.Task.FromResult(items);
        }

        protected override void NavigationWillOccur()
        {
            // A restart option must be selected, because First throws InvalidOperationException
            // when no element matches.
            MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice> choice = (MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice>)PageElements.First(x => x is MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice> && ((MultipleChoiceHeaderPageElementViewModel<NudgingRestartChoice>)x).IsSelected);

            // Continuing leaves the stored level untouched; only starting over resets it and
            // reloads the items.
            if (choice.SelectedValue == NudgingRestartChoice.StartFromTheBeginning)
            {
                //Reset the level
                persistenceManager.SetUserSetting("settings.nudging.level", -1);
                NudgingManager nudgingManager = Mvx.GetSingleton<NudgingManager>();
                nudgingManager.ReloadItems(true);
            }

            // Recording this screen as root lets the level screen close the whole flow back to
            // here.
            if (StateData != null)
                StateData.RootViewModel = this;
        }
    }

    public class NudgingIntroTipsViewModel : ROSPageViewModel<NudgingStateManager, NudgingState>
    {
        SelectionManager _sel;
        IPersistenceManager persistenceManager = null;

        public NudgingIntroTipsViewModel()
        {
            _sel = new SelectionManager(this, true);
            _sel.AllowMultiSelect = false;

            // Get persistence
            var task = global::Common.Singleton.Get<IPersistenceManager>();
            // Blocks until persistence is available; the Go command and NavigationWillOccur write
            // settings through it.
            task.Wait();
            persistenceManager = task.Result;

            // Go button. It saves the current UTC time in invariant format and flushes settings
            // before applying the choice. It then closes back to the recorded root, or closes only
            // this screen when no root is recorded.
            SimplePageButtonCommand commandNudgingHelpme = new SimplePageButtonCommand(model =>
            {
                persistenceManager.SetUserSetting("settings.nudging.time.stamp", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
                persistenceManager.FlushUserSettings();
                NavigationWillOccur();
                if (StateData != null && StateData.RootViewModel != null)
                    Close(StateData.RootViewModel);
                else
                    Close(this);
            }, model =>
            {
                // The Go button is disabled while navigation is blocked.
                return !NavigationBlocked;
            });

            Footer.AddButton(CreateButton(commandNudgingHelpme, CreateBoldButtonLabel(Strings.NudgingIntroGoButton), null, ToolbarButtonType.Navigation, Alignment.Right, Alignment.Left));
            Footer.AddButton(CreateCancelButton(Alignment.Right));

            NavigationStrategy = new AnySelectedItemStrategy(() => PageElements);
            Title = CreateTitle(Strings.NudgingIntroHeader);
        }

        private void SendToDispenser(NudgingIntroTipsViewModel model)
        {
            Close(model);
        }

        private bool CanSendToDispenser(NudgingIntroTipsViewModel model)
        {
            return true;
        }

        protected override System.Threading.Tasks.Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // Three level choices, each carrying a NudgingChoice, sit between the caption message
            // and the closing sub-header.
            var items = new PageElementViewModel[]
            {               
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderWithText(Strings.NudgingIntroCaptionHeader2),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.NudgingIntroBody2),
                new ChoicePageElementViewModel<NudgingChoice>(Strings.NudgingIntro2Option1, NudgingChoice.Beginner),
                new ChoicePageElementViewModel<NudgingChoice>(Strings.NudgingIntro2Option2, NudgingChoice.Intermediate),
                new ChoicePageElementViewModel<NudgingChoice>(Strings.NudgingIntro2Option3, NudgingChoice.Expert),
                MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty),
                MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.NudgingReActivationSubHeader),
            };

            return System.Threading.Tasks.Task.FromResult(items);
        }

        protected override void NavigationWillOccur()
        {
            // A level must be selected, because First throws InvalidOperationException when no
            // choice is selected.
            ChoicePageElementViewModel<NudgingChoice> choice = (ChoicePageElementViewModel<NudgingChoice>)PageElements.First(x => x is ChoicePageElementViewModel<NudgingChoice> && ((ChoicePageElementViewModel<NudgingChoice>)x).IsSelected);
            // The choice is stored as its integer value and later cast to NudgingLevel for
            // tracking and skipped-status marking, so both enums must use matching numbers.
            persistenceManager.SetUserSetting("settings.nudging.level", (int)choice.SelectedValue);
            TrackHelper.SetCostumerDimension(((NudgingLevel)choice.SelectedValue).NudingLevelString(), UserDimension.NudgingWick);

            GuidingTipsTracker.GuidingTips("Menu", "Enable");

            NudgingStateManager nudgingStateManager = Mvx.GetSingleton<NudgingStateManager>();
            // Tells the handler that tips are now on; nothing is reported when no handler is set.
            if (nudgingStateManager.StateChangedHandler != null)
                nudgingStateManager.StateChangedHandler.StateChanged(true);


            NudgingManager nudgingManager = Mvx.GetSingleton<NudgingManager>();
            nudgingManager.SetSkippedStatusOnMotivationalNudges((NudgingLevel)choice.SelectedValue);
        }

        protected override void CancelFlow()
        {
            NudgingStateManager nudgingStateManager = Mvx.GetSingleton<NudgingStateManager>();
            if (nudgingStateManager.StateChangedHandler != null)
                nudgingStateManager.StateChangedHandler.StateChanged(false);
           
            // Closes back to the root screen if a restart flow recorded one; otherwise closes only
            // this screen.
            if (StateData != null && StateData.RootViewModel != null)
            {
                Close(StateData.RootViewModel);
            }
            else
            {
                Close(this);
            }
        }
    }
}
