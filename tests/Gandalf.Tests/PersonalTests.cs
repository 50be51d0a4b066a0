/*
 * User-level scenarios for the Personal tab: the instrument finder, help, service requests, the
 * inbox, remote fittings and firmware updates, ratings, consent and the legal pages. Small helpers
 * do the common work: Live leaves demo mode, Menu opens an item of the third Personal group, Until
 * polls for a screen type, and Text reads a page element's message. Until is needed because many
 * flows move on asynchronously. Tests that depend on the ROS caches clear or restore those caches,
 * which are reached through the static ROSCacheHelper.
 */
using System;
using System.Linq;
using System.Threading;
using Common;
using Gandalf.Consent.ViewModels;
using Gandalf.ROS.Common;
using Gandalf.ROS.InstallRfx;
using Gandalf.ROS.RFU;
using Gandalf.ROS.RSR;
using Gandalf.ROS.UpdatesAndRequests;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels.FittingRating;
using Gandalf.ViewModels.Help;
using Gandalf.ViewModels.More;
using Gandalf.ViewModels.Terms;
using Model.Consent;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Persistence;
using ReSound.XPlatform.CloudCommonData;
using Resources;
using Xunit;
using static Gandalf.Tests.AppHost;

namespace Gandalf.Tests
{
    /// <summary>The Personal tab and the cloud services, typed as a user would (demo mode unless said).</summary>
    public class PersonalTests
    {
        /// <summary>Demo mode off: the terms are agreed to and the pairing screen left, the main screen stays.</summary>
        static AppHost Live()
        {
            // Starts from a demo host because switching demo mode off from there leads to the
            // terms screen.
            var app = Demo();
            app.Execute("set More.DemoModeSwitch.SwitchViewModel.SelectedValue false");
            // Marks the terms as scrolled to the end before their second footer button is clicked.
            app.Execute("set IsScrollAtBottom true");
            app.Execute("Footer.ButtonList[1].Click");
            app.Execute("back");
            return app;
        }

        /// <summary>
        /// Index 0 opens the rating, 1 a new request, 2 the inbox and 3 the firmware update, as the
        /// tests below use them.
        /// </summary>
        static void Menu(AppHost app, int item) => app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[2].Items[" + item + "]");

        /// <summary>
        /// Polls for up to the given seconds (10 by default) until the current screen is a T, then
        /// returns it through Assert.IsType.
        /// </summary>
        static T Until<T>(AppHost app, int seconds = 10) where T : class
        {
            Wait(() => app.Current is T, seconds);
            return Assert.IsType<T>(app.Current);
        }

        /// <summary>
        /// Dynamic binding lets any element with a Message.Text be read. An element without one
        /// throws at run time.
        /// </summary>
        static string Text(object element) => ((dynamic)element).Message.Text;

        [Fact]
        public void FinderMarksBothInstrumentsAtThePhonesPlaceAndSimulatesTheirSignal()
        {
            using (var app = Demo())
            {
                // Sets the phone's position; the finder must mark the instruments there.
                app.Execute("place 55.6761 12.5683");
                app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[0].Items[0]");
                app.Execute("Buttons[0].Click");
                var finder = Until<FinderViewModel>(app);
                var mark = Assert.Single(finder.HiMapAnnotationList);
                // A tuple compare reports the label and both coordinates together when any one
                // differs.
                Assert.Equal((Strings.FinderAnnotationLabelBoth, 55.6761, 12.5683), (mark.Title, mark.Location.Latitude, mark.Location.Longitude));
                var bars = finder.RViewModel;
                // A signal level of 1 is taken as the starting value, so the wait ends once the
                // simulation has moved either side.
                Wait(() => bars.LeftRSSILevelValue != 1 || bars.RightRSSILevelValue != 1);
                Assert.False(bars.LeftRSSILevelValue == 1 && bars.RightRSSILevelValue == 1);
                // A moving simulated signal must not flag the left instrument as faulty.
                Assert.False(bars.SomethingSeemsWrongWithHI(finder.HiLeft));
            }
        }

        [Fact]
        public void HelpListsWhatTheInstrumentsOfferAndAGroupOpensItsPages()
        {
            using (var app = Demo())
            {
                app.Execute("Personal.Menu.MenuItemClick Personal.Menu.Groups[1].Items[0]");
                var help = Assert.IsType<HelpViewModel>(app.Current);
                var sound = help.HelpGroups.Single(g => g.Header.Text == Strings.HelpChapterTitleSoundEnhancer);
                // The sound enhancer group must hold these four pages in this order.
                Assert.Equal(new[] { Strings.HelpSoundEnhancerIntroTitle, Strings.HelpSoundEnhancerTonesTitle, Strings.HelpSoundEnhancerNoiseTitle, Strings.HelpSoundEnhancerResetTitle }, sound.HelpItems.Select(i => i.Title.Text));
                Assert.Contains(help.HelpGroups, g => g.Header.Text == Strings.HelpChapterTitleROS);
                // HelpGroups[6] is the sound enhancer group, as the Assert.Same below confirms.
                app.Execute("ItemClickedCommand HelpGroups[6]");
                var pager = Assert.IsType<HelpViewPagerViewModel>(app.Current);
                Assert.Same(sound, pager.Group);
                app.Execute("FooterVM.ButtonList[1].Click");
                // One click of the second footer button gives page 1 of 4; the four pages match
                // the items above.
                Assert.Equal((1, 4), (pager.Group.CurrentPage, pager.FooterVM.PaginatorViewModel.TotalPages));
            }
        }

        [Fact]
        public void ARequestNeedsAProblemAndIsSentInDemoAndAFailedOneIsKeptAsADraft()
        {
            using (var app = Demo())
            {
                // Cleared so that the Assert.Single checks below count only this test's request.
                ROSCacheHelper.RsrRequestCache.Items.Clear();
                Menu(app, 1);
                app.Execute("Buttons[0].Click");
                app.Execute("Footer.ButtonList[1].Click");
                app.Execute("Footer.ButtonList[2].Click");
                // Without a chosen problem the button reports itself disabled in the command's
                // reply.
                Assert.Contains("disabled", app.Execute("Footer.ButtonList[2].Click"));
                // Chooses a problem, then the sub-choices for side and programs, moving on with
                // the third footer button.
                foreach (var line in new[] { "set PageElements[3].IsSelected true", "Footer.ButtonList[2].Click", "set PageElements[5].IsSelected true", "Footer.ButtonList[2].Click",
                    "set PageElements[3].SecondChoice.IsSelected true", "set PageElements[8].BothChoice.IsSelected true", "set PageElements[13].AllPrograms.IsSelected true", "Footer.ButtonList[2].Click" })
                    app.Execute(line);
                var summary = Assert.IsType<SummaryPageViewModel>(app.Current);
                // The summary lists the chosen problem as a bullet line; StartsWith allows more
                // text after it.
                Assert.StartsWith(" • " + Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooLoud, Text(summary.PageElements[4]));
                app.Execute("Footer.ButtonList[2].Click");
                Until<ResultsPageViewModel>(app);
                app.Execute("Footer.ButtonList[0].Click");
                // The first results button closes the whole flow, leaving only the main screen.
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                Menu(app, 1);
                // The same answers a second time, except that the network is off for the final
                // send.
                foreach (var line in new[] { "Footer.ButtonList[1].Click", "Footer.ButtonList[2].Click", "set PageElements[3].IsSelected true", "Footer.ButtonList[2].Click", "set PageElements[5].IsSelected true", "Footer.ButtonList[2].Click",
                    "set PageElements[3].SecondChoice.IsSelected true", "set PageElements[8].BothChoice.IsSelected true", "set PageElements[13].AllPrograms.IsSelected true", "Footer.ButtonList[2].Click", "network off", "Footer.ButtonList[2].Click" })
                    app.Execute(line);
                app.Execute("network on");
                // The network is back on after the failed send, and the dialog names the lost
                // network.
                Assert.Equal(Strings.ROSExceptionAlertTitleNoNetwork, Until<DialogViewModel>(app).TitleViewModel.Text);
                // The failed request stays in the cache as a draft.
                Assert.Equal(RsrFlowState.Failed, Assert.Single(ROSCacheHelper.RsrRequestCache.Items).FlowState);
                app.Execute("Buttons[0].Click");
                // A retry from the dialog with the network off again still fails. The cache then
                // holds one failed item, not a second copy.
                foreach (var line in new[] { "network off", "Footer.ButtonList[2].Click", "network on" })
                    app.Execute(line);
                Until<DialogViewModel>(app);
                Assert.Equal(RsrFlowState.Failed, Assert.Single(ROSCacheHelper.RsrRequestCache.Items).FlowState);
            }
        }

        [Fact]
        public void TheInboxListsWhatIsHeldOpensARequestAndDeletesADraft()
        {
            using (var app = Demo())
            {
                ROSCacheHelper.RsrRequestCache.Items.Clear();
                // The cache holds exactly one failed flow, titled Draft, which the inbox lists
                // beside the demo items.
                ROSCacheHelper.RsrRequestCache.Items.Add(new RsrFlow { Id = Guid.NewGuid(), Title = "Draft", FlowState = RsrFlowState.Failed, CreatedDate = DateTimeOffset.Now });
                Menu(app, 2);
                var inbox = Assert.IsType<UpdatesAndRequestsViewModel>(app.Current);
                var cards = inbox.PageElements.OfType<UpdateAndRequestPageElementViewModel>().ToList();
                // Three cards appear in this order: the demo fitting, the demo request and the
                // draft.
                Assert.Equal(new[] { Strings.ROSNewRSRDetailsPageLabelDemoRFTTitle, Strings.ROSNewRSRDefineProblemStepOneChoiceLabelTooSoft, "Draft" }, cards.Select(c => c.Title.Text));
                app.Execute("PageElements[9].DeleteButton.Click");
                // Clicked twice on the draft's element; afterwards both the card and the cached
                // flow are gone.
                app.Execute("PageElements[9].DeleteButton.Click");
                Assert.DoesNotContain(inbox.PageElements, e => e == cards[2]);
                Assert.Empty(ROSCacheHelper.RsrRequestCache.Items);
                // PageElements[8] is the demo request's card, whose details hold an answer.
                app.Execute("PageElements[8].Action.Click");
                var details = Until<ROS.RSRDetailsViewModel>(app);
                Assert.Contains(details.PageElements, e => e is MessagePageElementViewModel m && m.Message.Text == Strings.ROSNewRSRHeaderAnswerToYourRequest);
                // A request kept without its data is a blank card among the closed ones.
                app.Execute("back");
                // A request view model with no data set.
                var blank = new ROS.RsrViewModel();
                ROSCacheHelper.RsrCache.Items.Add(blank);
                // Set on the session's thread, so the list is rebuilt there for the closed filter.
                app.Session.Invoke(() => inbox.ActiveItemFilter = UpdatesAndRequestsViewModel.ItemFilter.ClosedFilter);
                Assert.Contains(inbox.PageElements, e => e is UpdateAndRequestPageElementViewModel c && c.Title == null);
                // Removed again so the blank item is not left in the cache.
                ROSCacheHelper.RsrCache.Items.Remove(blank);
            }
        }

        [Fact]
        public void ARemoteFittingInstallsFromItsDetailsToSuccess()
        {
            using (var app = Demo())
            {
                Menu(app, 2);
                // PageElements[3] is the remote fitting's card; the three footer clicks go through
                // its details and install steps.
                app.Execute("PageElements[3].Action.Click");
                foreach (var line in new[] { "Footer.ButtonList[0].Click", "Footer.ButtonList[1].Click", "Footer.ButtonList[1].Click" })
                    app.Execute(line);
                // Given 15 seconds rather than the default 10.
                var success = Until<RftSuccessViewModel>(app, 15);
                Wait(() => success.PageElements.ElementAtOrDefault(5) != null); // the page loads once it is shown
                // Element 5 of the success page carries the install message.
                Assert.Equal(Strings.RemoteOptimizationRFXInstallationMessageInstallSuccessful, Text(success.PageElements[5]));
                app.Execute("Footer.ButtonList[0].Click");
                // Closing the success page leaves only the main screen.
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
            }
        }

        [Fact]
        public void ThePreviousFittingIsRestoredThroughTheInstallFlow()
        {
            using (var app = Demo())
            {
                Menu(app, 2);
                // The inbox's second footer button opens the rollback to the previous fitting.
                app.Execute("Footer.ButtonList[1].Click");
                Assert.IsType<RollbackViewModel>(app.Current);
                foreach (var line in new[] { "PageElements[4].Action.Click", "Footer.ButtonList[1].Click", "Footer.ButtonList[1].Click" })
                    app.Execute(line);
                var success = Until<RftSuccessViewModel>(app, 15);
                Wait(() => success.PageElements.ElementAtOrDefault(5) != null); // the page loads once it is shown
                // The same success page shows the restore message instead of the install message.
                Assert.Equal(Strings.RemoteOptimizationRFTRestoreMessageInstallSuccessful, Text(success.PageElements[5]));
            }
        }
    
        [Fact]
        public void AFirmwareUpdateInstallsBothSidesAndOneLeftStartedIsResumedAtTheNextStart()
        {
            using (var app = Demo())
            {
                Menu(app, 3);
                var launch = Until<RfuLaunchViewModel>(app);
                // Waits for the details header at position 1, since its install button is clicked
                // next.
                Wait(() => launch.PageElements.ElementAtOrDefault(1) is RfuDetailsHeaderViewModel);
                foreach (var line in new[] { "PageElements[1].InstallButton.Click", "Footer.ButtonList[0].Click", "Footer.ButtonList[1].Click" })
                    app.Execute(line);
                var install = Until<RfuInstallViewModel>(app);
                // Runs once per side. Each pass waits for the install button, clicks it, then
                // waits until the buttons clear or the screen changes.
                foreach (var side in new[] { "left", "right" })
                {
                    Wait(() => install.Footer.ButtonList.Count > 0);
                    app.Execute("Footer.ButtonList[0].Click");
                    Wait(() => install.Footer.ButtonList.Count == 0 || !(app.Current is RfuInstallViewModel));
                }
                // Both sides done, the flow ends on the success screen.
                Until<RfuSuccessViewModel>(app, 10);
                // The last cached flow is marked as started and saved, so the restart finds an
                // unfinished install.
                var flow = ROSCacheHelper.RfuCache.Items.Last();
                flow.InstallationStarted = true; // what an install leaves when the app ends during it
                ROSCacheHelper.RfuCache.Save();
                app.Restart();
                Until<RfuResumeViewModel>(app);
                // Cleared and saved so that a later start does not resume this flow.
                ROSCacheHelper.RfuCache.Items.Clear();
                ROSCacheHelper.RfuCache.Save();
            }
        }
    
        [Fact]
        public void ASatisfiedRatingIsStoredWithThanksAndAWorseOneLeadsToDefiningTheProblem()
        {
            using (var app = Demo())
            {
                // Resolved once and read across both ratings.
                var ratings = Mvx.Resolve<IFittingRatingNavigationManager>();
                Menu(app, 0);
                // Waits for the rating to be loaded before a choice is made.
                Wait(() => ratings.CurrentRating != null);
                app.Execute("HappyChoice.ClickCommand");
                Until<FittingRatingThankYouViewModel>(app);
                // The happy choice completes the rating as Satisfied.
                Assert.Equal((RFTRatingsStatus.Completed, RFTRatingsValue.Satisfied), (ratings.CurrentRating.Status, ratings.CurrentRating.Value));
                // screens[1] is the rating's parent page; its first footer button closes back to
                // the main screen.
                app.Execute("screens[1].FooterViewModel.ButtonList[0].Click");
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                Menu(app, 0);
                Wait(() => ratings.CurrentRating != null);
                app.Execute("SadChoice.ClickCommand");
                // The sad choice leads on to the worse choice, which ends the rating at the
                // thank-you page.
                app.Execute("WorseChoice.ClickCommand");
                Until<FittingRatingThankYouViewModel>(app);
                // The first rating's page, closed and disposed, no longer follows the choices.
                Assert.Single(app.Session.Screens.OfType<FittingRatingThankYouViewModel>());
                // After a worse rating the parent offers two buttons; the second one leads to
                // defining the problem.
                Assert.Equal(2, ((FittingRatingParentViewModel)app.Session.Screens[1]).FooterViewModel.ButtonList.Count);
                app.Execute("screens[1].FooterViewModel.ButtonList[1].Click");
                app.Execute("Buttons[0].Click"); // the demo notice that requests are not turned on, shown once
                Assert.IsType<DefineProblemViewModel>(app.Current);
            }
        }

        [Fact]
        public void ConsentIsAskedStepByStepAndItsSavingEndsAtTheRefusedLicenceAsADecline()
        {
            using (var app = Demo())
            {
                var consent = Mvx.Resolve<IConsentManager>();
                System.Threading.Tasks.Task<ConsentResult> asked = null;
                // Started on the session's thread; the task is kept to check its result after the
                // dialogs.
                app.Session.Invoke(() => asked = consent.RequestConsentAsync(ConsentState.NotSet));
                Until<ConsentLaunchViewModel>(app);
                // Kept as an array so the second request can walk the same steps.
                var steps = new[] { "Footer.ButtonList[0].Click", "set IsScrollAtBottom true", "Footer.ButtonList[0].Click", "Footer.ButtonList[1].Click", "Footer.ButtonList[1].Click" };
                foreach (var line in steps)
                    app.Execute(line);
                // Saving the consent fails here and brings up an error dialog with two buttons.
                Wait(() => app.Current is ConsentDialogViewModel d && d.Buttons.Count == 2);
                Assert.Equal(Strings.ConsentPopupErrorTitle, ((ConsentDialogViewModel)app.Current).TitleViewModel.Text);
                // The first button gives up; the request then ends as NotSet with only the main
                // screen left.
                app.Execute("Buttons[0].Click");
                Assert.True(asked.Wait(5000));
                Assert.Equal(ConsentResult.NotSet, asked.Result);
                Assert.IsType<MainViewModel>(Assert.Single(app.Session.Screens));
                // Asked again, a retried save that fails too ends at the last error, with OK alone.
                app.Session.Invoke(() => asked = consent.RequestConsentAsync(ConsentState.NotSet));
                Until<ConsentLaunchViewModel>(app);
                foreach (var line in steps)
                    app.Execute(line);
                Wait(() => app.Current is ConsentDialogViewModel d && d.Buttons.Count == 2);
                // The second button retries the save; the retry fails too and leaves a dialog with
                // one button.
                app.Execute("Buttons[1].Click");
                Wait(() => app.Current is ConsentDialogViewModel d && d.Buttons.Count == 1);
                Assert.Equal(Strings.ConsentPopupErrorTitleGeneral2Body, Assert.IsType<ConsentDialogViewModel>(app.Current).MessageViewModel.Text);
                // A consent given without a registration is sent as a new one, which the refused licence stops.
                var given = consent.GiveConsentAsync(new Model.ConsentResponse(null) { ConsentResult = ConsentResult.WithoutRegistrationApproveServices });
                // Wait wraps the failure, so the CloudException is read from the
                // AggregateException's inner exception.
                Assert.IsType<Cloud.CloudException>(Assert.Throws<AggregateException>(() => given.Wait()).InnerException);
            }
        }

        [Fact]
        public void OutsideDemoTheCloudScreensEndWhereTheRefusedLicenceIsHandled()
        {
            using (var app = Live())
            {
                // Outside demo the cloud menu item shows that availability is still being checked.
                Assert.Equal(Strings.MyResoundAssistMenuTitleCheckingAvailability, ((MainViewModel)app.Current).Personal.Menu.Groups[2].Items[0].Text);
                // Goes through the More menu to the consent overview, which shows the same pending
                // state.
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[2].Items[1]");
                app.Execute("Menu.MenuItemClick Menu.Groups[0].Items[2]");
                var overview = Assert.IsType<ConsentOverviewViewModel>(app.Current);
                Assert.Equal(Strings.MyCyvezoAssistMenuTitleCheckingAvailability, overview.Menu.Groups[0].Items[0].Text);
                // The firmware update opened directly ends in a general error dialog.
                app.Session.Invoke(() => NavigationHelper.ShowViewModel<RfuLaunchViewModel>());
                Assert.Equal(Strings.RFUInstallationBodyGeneralError, Until<DialogViewModel>(app).MessageViewModel.Text);
                // A rating opened as if from a push ends at the upload error.
                app.Session.Invoke(() => NavigationHelper.ShowViewModel<FittingRatingParentViewModel>(new FittingRatingParentViewModel.Source { Caller = "Push" }));
                Until<FittingRatingErrorUploadViewModel>(app);
                System.Threading.Tasks.Task<ConsentResult> asked = null;
                app.Session.Invoke(() => asked = Mvx.Resolve<IConsentManager>().RequestConsentAsync(ConsentState.NotSet));
                Assert.Equal(Strings.ConsentPopupErrorTitle, Until<DialogViewModel>(app).TitleViewModel.Text);
                // The first button closes the consent error; the request's task must then end
                // within five seconds.
                app.Execute("Buttons[0].Click");
                Assert.True(asked.Wait(5000));
            }
        }

        [Fact]
        public void LegalPagesShowTheirTextWithTheVersionAndDeviceIdentifierFilledIn()
        {
            using (var app = Demo())
            {
                // Opens the legal menu, whose first item is the manufacturer page.
                app.Execute("More.Menu.MenuItemClick More.Menu.Groups[1].Items[1]");
                app.Execute("Menu.MenuItemClick Menu.Groups[0].Items[0]");
                var version = Mvx.Resolve<Classes.IAppInfo>().AppVersion + ", ©" + BuildInfo.TimeStampUtc.Year;
                var manufacturer = Text(Assert.IsType<ManufacturerViewModel>(app.Current).PageElements[1]);
                Assert.Contains("00000000000000", manufacturer);
                Assert.Contains(version, manufacturer);
                app.Execute("back");
                app.Execute("Menu.MenuItemClick Menu.Groups[0].Items[1]");
                // The terms page carries the same version text.
                Assert.Contains(version, Text(Assert.IsType<TermsReadViewModel>(app.Current).PageElements[1]));
            }
        }
    }
}
