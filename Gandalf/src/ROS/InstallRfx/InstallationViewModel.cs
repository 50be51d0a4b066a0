/*
 * Runs a page in a wizard flow that applies a remote fine-tuning package to the user's hearing
 * instruments, or rolls one back, and then reports the outcome. When the page items are created,
 * demo mode runs a simulated progress loop; otherwise InstallRft checks that the paired
 * instruments match the registration, builds one package per instrument, applies them together
 * under a shared cancellation token, runs the deferred cache post-actions, waits for the
 * instruments to reconnect, and records the new status. Every failure goes through ShowException,
 * which rebuilds the page, counts failures and offers a retry or a close button. A retry passes
 * through a ready check and a reboot state machine whose success re-enters InstallRft. The
 * constructor's BeginApplyRft is paired with EndApplyRft in NavigationWillOccur.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Tracking;
using Gandalf.Classes;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Platform;
using Model;
using Resources;
using MvvmCross.Core.ViewModels;
using Cloud;
using HearingInstrumentInfo = Cloud.HearingInstrumentInfo;
using System.Diagnostics;
using System.Collections.Generic;
using Newtonsoft.Json;
using MvvmCross.Platform.Platform;
using ConnectionStatusViewModel = Gandalf.ViewModels.EntryFlow.Elements.ConnectionProgressViewModel;

namespace Gandalf.ROS.InstallRfx
{
    [NavigationFlow(true)]
    public class InstallationViewModel : RfxPageViewModel
    {
        #region Helper Classes

        /// <summary>
        ///     Reboot state machine and view-model instance to be used when
        ///     the vm needs to reboot to complete the task.
        /// </summary>
        public class RftRebootNeededInstance : RebootNeededInstance
        {
            /// <summary>
            /// Kept so that the cancel and failure handlers can pass the RFT id and both
            /// instruments to ShowException.
            /// </summary>
            private readonly string rftId;
            private readonly HearingInstrumentInfo hiLeft;
            private readonly HearingInstrumentInfo hiRight;

            public RftRebootNeededInstance(RebootNeededStateMachine sm, string rftId, HearingInstrumentInfo hiLeft, HearingInstrumentInfo hiRight) : base(sm)
            {
                this.hiRight = hiRight;
                this.hiLeft = hiLeft;
                this.rftId = rftId;
            }

            /// <summary>
            /// Set by RebootAndContinueAsync; ReportSucceeded calls back into this page with the
            /// stored data.
            /// </summary>
            public InstallationViewModel InstallVM { get; set; }
            public RftInstallationData InstallData { get; set; }

            protected override string CancelDialogMessage
            {
                get { return Strings.RFTInstallationErrorAbortNotificationBody; }
            }

            /// <summary>
            /// After the reboot flow succeeds, runs the whole installation again from the start
            /// with the same data. Because the method is async void, a failure in that run is not
            /// surfaced to the caller.
            /// </summary>
            public override async void ReportSucceeded()
            {
                base.ReportSucceeded();

                await InstallVM.InstallRft(InstallData);
            }


            /// <summary>
            /// A cancelled reboot ends the attempt with the final error page: no retry and no
            /// cancel button, only the close button that ShowException adds.
            /// </summary>
            public override void ReportCancelled()
            {
                base.ReportCancelled();

                InstallVM.ShowException(
                    Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong,
                    Strings.RemoteOptimizationRFXInstallationLabelThereWasAProblemInstalling,
                    Strings.ROSRftInstallationFailedTitleLabel,
                    InstallVM.conDisplayHelper.InstallationFailedPleaseRestart,
                    null, rftId, hiLeft, hiRight,
                    allowRetry: false, allowCancel: false, showErrors: false, debugMessageAppendix: "User cancelled reboot");
            }

            /// <summary>
            /// A failed reboot takes the same final error path as a cancel and differs only in the
            /// debug text.
            /// </summary>
            public override void ReportFailed()
            {
                base.ReportFailed();

                InstallVM.ShowException(
                    Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong,
                    Strings.RemoteOptimizationRFXInstallationLabelThereWasAProblemInstalling,
                    Strings.ROSRftInstallationFailedTitleLabel,
                    InstallVM.conDisplayHelper.InstallationFailedPleaseRestart,
                    null, rftId, hiLeft, hiRight,
                    allowRetry: false, allowCancel: false, showErrors: false, debugMessageAppendix: "RFT reboot failed");
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Each of the two phases fills half of the bar. Applying maps 0..1 onto 0..50, and
        /// reconnecting adds up to 50 on top of BootProgressOffset.
        /// </summary>
        private const double BootProgressFactor = 0.5;
        private const int BootProgressOffset = 50;
        /// <summary>
        /// ShowException offers a retry until the failure count passes this value, so the fourth
        /// failure shows the final error.
        /// </summary>
        private const int MaxFailureCount = 3;
        private const string DebugPrefix = "#### InstallationViewModel: ";
        /// <summary>
        /// Counts every ShowException call over the page's life. It is never reset, so failures
        /// from retries add up.
        /// </summary>
        private int currentFailureCount = 0;

        #endregion

        #region Fields

        private ToolbarButtonViewModel retryBtn = null;
        private ToolbarButtonViewModel closeBtn = null;
        /// <summary>
        /// A single progress view is reused across attempts. ShowException and ResetElements move
        /// it in and out of the page elements instead of creating a new one.
        /// </summary>
        private ConnectionProgressViewModel rfxConnectionProgressViewModel = new ConnectionProgressViewModel(true, false) { HideErrors = true };
        /// <summary>
        /// Also read by the nested reboot instance for its failure messages.
        /// </summary>
        private ErrorDisplayHelper conDisplayHelper = new ErrorDisplayHelper();
        /// <summary>
        /// Armed by ShowException on the first reported failure and run in NavigationWillOccur. It
        /// is cleared on success, or when an error must not be reported.
        /// </summary>
        private Action reportFailureAction;

        /// <summary>
        /// Created fresh for each InstallRft run and disposed in its finally block.
        /// ProgressReporter_ProgressChanged receives its events only while an apply is running.
        /// </summary>
        private CompositeProgressReporter<double> progressReporter;

        /// <summary>
        /// Set when the instrument check fails, so the next InstallRft run first waits
        /// retryDelayInSeconds.
        /// </summary>
        private volatile bool delayRetry;
        private const int retryDelayInSeconds = 5;
        private ReadyCheckListViewModel readyCheck;
        private RebootNeededStateMachine rebootStateMachine;
        private RebootNeededInstance rebootNeededInstance;
        #endregion

        /// <summary>
        ///     Initializes a new instance of the <see cref="InstallationViewModel" /> class.
        /// </summary>
        public InstallationViewModel()
        {
            // Starts with an empty footer and no back navigation, so leaving the page depends on
            // the retry, cancel or close buttons added later.
            Footer.ButtonList.Clear();
            HidesBackNavigation = true;

            rfxConnectionProgressViewModel.ConnectionStatus.EnableCheckMark = false;
            conDisplayHelper.UpdateProgressDisplay(rfxConnectionProgressViewModel, HearingInstrumentState.Connecting);

            //Tell cache helper to begin rft modifications
            ROSCacheHelper.BeginApplyRft();
        }

        /// <summary>
        /// Replacing the ready check with a different instance, or with null, disposes the previous
        /// one. Assigning the same instance again keeps it.
        /// </summary>
        private ReadyCheckListViewModel ReadyCheck
        {
            get { return readyCheck; }
            set
            {
                if (readyCheck != null
                    && readyCheck != value)
                {
                    readyCheck.Dispose();
                }

                readyCheck = value;
            }
        }

        /// <summary>
        ///     Handles the ItemsCreated event of the RfxPageViewModel.
        /// </summary>
        protected override void OnItemsCreated()
        {
            base.OnItemsCreated();

            // The installation task is started but not awaited. Its errors are handled inside
            // InstallRft through ShowException.
            if (IsInDemoMode)
            {
                RunSimulation();
            }
            else
            {
                RunInstallation(StateData.InstallData);
            }
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // The blank first and last headers act as vertical spacing around the two status
            // lines.
            PageElementViewModel[] elements = new PageElementViewModel[]
            {
                MessagePageElementViewModel.CreateHeaderMessageWithText(""),
                MessagePageElementViewModel.CreateHeaderWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdatePleaseWait),
                MessagePageElementViewModel.CreateHeaderMessageWithText(Strings.RemoteOptimizationRFXInstallationLabelInstallUpdateNextStep),
                MessagePageElementViewModel.CreateHeaderMessageWithText("")
            };

            return elements;
        }

        #region Simulation

        /// <summary>
        /// Demo-only flow: the bar advances by random steps of 5 to 14 every 200 ms, then shows
        /// success without touching the instruments or the server.
        /// </summary>
        private async void RunSimulation()
        {
            await ResetElements();
            Footer.ButtonList.Clear();
            AddElements(new PageElementViewModel[] { rfxConnectionProgressViewModel });
            ConnectionStatusViewModel status = rfxConnectionProgressViewModel.ConnectionStatus;
            status.Progress = 0;
            RosStylingHelper.UpdateStatusText(status);
            status.DisplayProgress = true;
            Random rand = new Random();

            while (status.Progress < 100)
            {
                await Task.Delay(200);
                // The step is clamped to the remaining distance, so the loop stops at exactly 100.
                // For example, at 95 with a draw of 7 the step is min(12, 5) = 5.
                status.Progress += Math.Min(5 + rand.Next(10), 100 - status.Progress);
                DisplayProgress(status);
            }

            AddCloseButton();
            ShowSuccess();
        }

        /// <summary>
        /// Navigates to the success page with the same flow id and action, and tracks the
        /// installation as complete.
        /// </summary>
        private void ShowSuccess()
        {
            ShowViewModel<RftSuccessViewModel>(new PageViewModelInitArguments
            {
                FlowId = StateData.Id,
                InstallAction = StateData.Action
            });

            RSRTracker.FineTuningInstalled(GetStateDataAction(), "Installation Complete", "Success", "N/A");
        }

        #endregion

        #region Installation

        private async Task RunInstallation(RftInstallationData data)
        {
            await InstallRft(data);
        }

        /// <summary>
        /// One attempt from start to finish. Every failure exit calls ShowException and returns,
        /// and the finally block then tears down the progress reporter. A retry re-enters this
        /// method through the ready check and the reboot instance.
        /// </summary>
        async Task InstallRft(RftInstallationData data)
        {
            // Its token goes to every apply task. WhenAllOrError cancels it as soon as one
            // instrument's apply fails or is cancelled.
            CancellationTokenSource cts = new CancellationTokenSource();

            await ResetElements();

            // Each call subscribes a new composite reporter, and the finally block unsubscribes
            // it, so events from an earlier attempt do not reach this page.
            progressReporter = new CompositeProgressReporter<double>();
            progressReporter.ProgressChanged += ProgressReporter_ProgressChanged;

            try
            {
                string rftId = data.RFXInfo.RFTID;
                HearingInstrumentInfo hiLeft;
                HearingInstrumentInfo hiRight;

                Footer.ButtonList.Clear();

                string installText = StateData.Action == PageViewModelAction.Apply
                    ? Strings.ROSRFTApplyingRftLabel
                    : Strings.ROSRollbackInProgressLabel;

                MessagePageElementViewModel titleMessage;
                MessagePageElementViewModel statsMessage;

                titleMessage = MessagePageElementViewModel.CreateDefaultCenteredWithText("");
                titleMessage.Message.FontStyle = titleMessage.Message.FontStyle.Bolded();

                statsMessage = MessagePageElementViewModel.CreateDefaultCenteredWithText("");
                conDisplayHelper.UpdateProgressDisplay(rfxConnectionProgressViewModel, null, useAutoColor: false);

                AddElements(new PageElementViewModel[] { rfxConnectionProgressViewModel, titleMessage, statsMessage });

                // The bar is reset to 0 here. The apply phase then fills it up to 50 through
                // ProgressReporter_ProgressChanged.
                ConnectionStatusViewModel status = rfxConnectionProgressViewModel.ConnectionStatus;
                status.Progress = 0;
                RosStylingHelper.UpdateStatusText(status);
                status.DisplayProgress = true;

                List<Task> applyRftTasks = new List<Task>();
                List<Task> postActionTasks = new List<Task>(); // like caching data that should only be set/updated on success

                // Either side may be null for a one-sided fitting. Later steps skip null entries.
                hiLeft = CloudManager.CurrentRegistrationInfo.HILeftInfo;
                hiRight = CloudManager.CurrentRegistrationInfo.HIRightInfo;
                var hiArray = new[] { hiLeft, hiRight };

                // Note this is an action and not a task so it can be passed around and only called once.
                Action continueAction = async () => await RebootAndContinueAsync(data, rftId, hiLeft, hiRight);
                // Builds a fresh ready check each time it is invoked; the setter disposes the
                // previous one. Passing the check runs continueAction, which starts the reboot
                // flow.
                Action retryAction = async () =>
                {
                    ReadyCheck = new ReadyCheckListViewModel(Footer, continueAction, Elements, null)
                    {
                        CancelButtonCommand = CreateCancelReadyCheckCommand(rftId, hiLeft, hiRight)
                    };
                    await ReadyCheck.Refresh();
                };

                if (delayRetry)
                {
                    delayRetry = false;
                    //Gives the hearing instruments a chance to come up after a failed installation.
                    await Task.Delay(retryDelayInSeconds * 1000);
                }

                var hiManager = Mvx.GetSingleton<IHearingModel>();

                // A count mismatch between paired and registered instruments stops the attempt
                // before any package is built. reportError: false also disarms any pending failure
                // report.
                VerifyConnectedHIsResult? shouldBreak = VerifyConnectedHIs(hiManager, hiArray);
                if (shouldBreak != null)
                {
                    delayRetry = true;
                    ShowException(
                        shouldBreak?.Header,
                        shouldBreak?.Message,
                        shouldBreak?.FinalErrorHeader,
                        shouldBreak?.FinalErrorMessage,
                        retryAction, rftId, hiLeft, hiRight,
                        allowRetry: false, allowCancel: true, showErrors: true, reportError: false);

                    return;
                }

                if (IsInDemoMode)
                {
                    applyRftTasks.Add(Task.Run(async () => await Task.Delay(1500)));
                }
                else
                {
                    var packages = new List<KeyValuePair<HearingInstrumentInfo, RFXPackageInfo>>();
                    // Builds every package before applying any. If one side cannot get a package,
                    // the method returns and neither side is changed.
                    foreach (HearingInstrumentInfo hiInfo in hiArray.Where(x => x != null))
                    {
                        string hiInfoJSon = JsonConvert.SerializeObject(hiInfo);
                        RFXPackageInfo pkg = null;

                        try
                        {
                            // Exceptions from package creation are treated as a missing package
                            // and lead to the error branch below. Post-actions this call already
                            // queued are then never run.
                            pkg = await CreatePackage(data, hiInfo, postActionTasks);
                        }
                        catch (Exception)
                        {
                        }

                        if (pkg != null)
                        {
                            packages.Add(new KeyValuePair<HearingInstrumentInfo, RFXPackageInfo>(hiInfo, pkg));
                        }
                        else
                        {
                            ShowException(
                                null,
                                null,
                                Strings.ROSRftInstallationFailedTitleLabel,
                                conDisplayHelper.InstallationFailedPleaseRestart,
                                retryAction, rftId, hiLeft, hiRight,
                                allowRetry: false,
                                allowCancel: true,
                                showErrors: false);

                            AddCloseButton();

                            return;
                        }
                    }
                    // Each package gets its own progress reporter and its own task. All of them
                    // start before anything is awaited, so both sides install at the same time.
                    foreach (var package in packages)
                    {
                        AddApplyPackageTask(package.Key, package.Value, applyRftTasks, cts.Token);
                    }
                }

                // Completes when all apply tasks succeed. Otherwise it ends at the first fault or
                // cancellation, without waiting for the others.
                Task applyAllTask = WhenAllOrError<Task[]>(cts, applyRftTasks.ToArray());

                try
                {
                    await applyAllTask;
                }
                catch (Exception) { }
                // The catch above swallows the exception, so the result is read from the task's
                // Exception property instead.
                if (applyAllTask.Exception != null)
                {
                    bool allowRetry = true;
                    bool allowCancel = true;

                    if (allowRetry)
                    {
                        // Re-checks against all registered instruments after the failure, so the
                        // cancel decision reflects the current connection state.
                        HearingInstrumentInfo[] registeredHis = CloudManager.CurrentRegistrationInfo.HearingInstrumentInfos.ToArray();
                        VerifyConnectedHIsResult? verifyResult = VerifyConnectedHIs(hiManager, registeredHis);
                        try
                        {
                            // Lets the remaining apply tasks finish before their faulted or
                            // cancelled states are counted.
                            await Task.WhenAll(applyRftTasks.ToArray());
                        }
                        catch (Exception) { }
                        // Cancel is offered only when the instruments still match and every
                        // registered instrument's apply failed. With two registered instruments
                        // where only one failed, the count is 1 against 2, so cancel is hidden.
                        allowCancel = verifyResult == null && applyRftTasks.Count(t => t.IsFaulted || t.IsCanceled) == registeredHis.Length;
                    }

                    ShowException(
                        Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong,
                        Strings.RemoteOptimizationRFXInstallationLabelThereWasAProblemInstalling,
                        Strings.ROSRftInstallationFailedTitleLabel,
                        conDisplayHelper.InstallationFailedPleaseRestartHiAndTryLaterMessage,
                        retryAction, rftId, hiLeft, hiRight,
                        allowRetry: allowRetry, allowCancel: allowCancel, showErrors: false,
                        debugMessageAppendix: applyAllTask.Exception.InnerException.Message);

                    return;
                }

                // Once the packages are on the instruments, the retry button is removed so the
                // user cannot restart during the remaining steps.
                if (retryBtn != null)
                {
                    Footer.ButtonList.Remove(retryBtn);
                }

                // The post-actions were created as unstarted tasks in CreatePackage. RunIt starts
                // each one only here, after every apply has succeeded.
                Task[] applyTasks = new Task[postActionTasks.Count];
                for (int i = 0; i < applyTasks.Length; i++)
                {
                    applyTasks[i] = RunIt(postActionTasks[i]);
                }

                var allTask = Task.WhenAll(applyTasks);

                try
                {
                    await allTask;
                }
                catch (Exception) { }
                if (allTask.Exception != null)
                {
                    // A failing post-action shows the default flags, which allow both retry and
                    // cancel.
                    ShowException(
                            null,
                        Strings.ROSRftInstallationFailedAndRestoredMessageLabel,
                        null,
                        null,
                        retryAction, rftId, hiLeft, hiRight
                    );

                    return;
                }

                try
                {
                    // Fills the second half of the bar. It throws TimeoutException if the
                    // instruments are not fully connected within one minute.
                    await WaitForReconnect(TimeSpan.FromMinutes(1));
                }
                catch (Exception)
                {
                    // A reconnect timeout ends with the final error page and a close button, and
                    // offers no retry.
                    ShowException(
                            null,
                        null,
                        Strings.ROSRftInstallationFailedTitleLabel,
                        conDisplayHelper.InstallationFailedAndRestoredMessage,
                        null, rftId, hiLeft, hiRight,
                        allowRetry: false, allowCancel: true, showErrors: false);

                    AddCloseButton();

                    return;
                }

                // Cleared before the status update, so leaving the page after a success does not
                // report a failure.
                reportFailureAction = null;

                // The status and cache update comes after the reconnect wait, because it reads
                // each instrument's current LastFittedId from the paired instruments.
                await UpdateRftStatus(data, hiLeft, hiRight);

                // show close button
                AddCloseButton();
                ShowSuccess();
            }
            finally
            {
                // Runs on every exit, including the early failure returns, so no reporter stays
                // subscribed or undisposed. Favorites monitoring is restarted whatever the
                // outcome.
                progressReporter.ProgressChanged -= ProgressReporter_ProgressChanged;
                progressReporter.Dispose();
                progressReporter = null;
                FavoriteManager favoriteManager = Mvx.GetSingleton<FavoriteManager>();
                favoriteManager.StartupFavoritesMonitoring();
            }
        }

        /// <summary>
        /// Only starts the reboot flow and returns a finished task. The installation resumes later,
        /// when RftRebootNeededInstance.ReportSucceeded runs.
        /// </summary>
        Task RebootAndContinueAsync(RftInstallationData data, string rftId, HearingInstrumentInfo hiLeft, HearingInstrumentInfo hiRight)
        {
            if (rebootNeededInstance != null)
                rebootNeededInstance.Dispose();

            rebootStateMachine = new RebootNeededStateMachine();
            rebootNeededInstance = new RftRebootNeededInstance(rebootStateMachine, rftId, hiLeft, hiRight)
            {
                Page = this,
                InstallVM = this,
                InstallData = data
            };
            // The reboot instance carries this page and the installation data, so its success,
            // cancel and failure callbacks lead back into this page.
            rebootStateMachine.Initialise(rebootNeededInstance, true);

            return Task.FromResult(0);
        }
        #endregion

        #region internals

        /// <summary>
        /// The command is always enabled. It only opens the confirmation dialog, and the error page
        /// appears only if the user confirms.
        /// </summary>
        IMvxCommand CreateCancelReadyCheckCommand(string rftId, HearingInstrumentInfo hiLeft, HearingInstrumentInfo hiRight)
        {
            return new SimplePageButtonCommand(
                obj =>
                {
                    DisplayCancelConfirmation(rftId, hiLeft, hiRight);
                },
                arg => true);
        }

        /// <summary>
        /// Each task gets a continuation that, on cancellation or fault, completes killWork and
        /// cancels cts, which stops the other apply tasks through their shared token. The outer
        /// await takes whichever finishes first, killWork or the full WhenAll, and the inner await
        /// rethrows that task's error.
        /// </summary>
        private async Task WhenAllOrError<TResult>(CancellationTokenSource cts, params Task[] tasks)
        {
            var killWork = new TaskCompletionSource<TResult[]>();

            foreach (var task in tasks)
            {
                task.ContinueWith(ant =>
                {
                    if (ant.IsCanceled)
                    {
                        killWork.TrySetCanceled();
                        cts.Cancel();
                    }
                    else if (ant.IsFaulted)
                    {
                        killWork.TrySetException(ant.Exception.InnerException);
                        cts.Cancel();
                    }
                });
            }

            await await Task.WhenAny(killWork.Task, Task.WhenAll(tasks));
        }

        /// <summary>
        /// Task.Yield makes the caller receive an incomplete task at once. The unstarted task then
        /// runs synchronously on the continuation, and any exception it throws faults the returned
        /// task.
        /// </summary>
        private async Task RunIt(Task task)
        {
            await Task.Yield();
            task.RunSynchronously();
        }

        private void ShowMessage(string msg, string subMsg = null)
        {
            Elements.Reload(
                new PageElementViewModel[]
            {
                MessagePageElementViewModel.CreateCaptionHeaderWithText(""),
                MessagePageElementViewModel.CreateCaptionHeaderWithText(msg),
                MessagePageElementViewModel.CreateHeaderMessageWithText(subMsg),
                rfxConnectionProgressViewModel
            });
        }

        /// <summary>
        /// Rollback actions mark the RFT as RejectedByApp and show a rollback notification. Every
        /// other action marks it AcceptedAndAppliedByApp and shows an update notification.
        /// </summary>
        private async Task UpdateRftStatus(RftInstallationData data, HearingInstrumentInfo leftHi, HearingInstrumentInfo rightHi)
        {
            RFTStatus newRftStatus = RFTStatus.AcceptedAndAppliedByApp;

            HomeNotificationData hn = Mvx.GetSingleton<HomeNotificationData>();
            switch (StateData.Action)
            {
                case PageViewModelAction.RollBack:
                case PageViewModelAction.RollBackDispenser:
                    hn.NotificationType = HomeNotificationType.Rollback;
                    newRftStatus = RFTStatus.RejectedByApp;
                    break;
                default:
                    hn.NotificationType = HomeNotificationType.Update;
                    newRftStatus = RFTStatus.AcceptedAndAppliedByApp;
                    break;
            }

            // Demo mode skips the server call. Otherwise a failed status call is ignored and does
            // not affect the success shown afterwards.
            if(!IsInDemoMode) {
                // update the server that the package has been updated
                try
                {
                    await CloudManager.SetRFTStatusAsync(data.RFXInfo.RFTID, newRftStatus, rightHi, leftHi);
                }
                catch (Exception)
                { }
            }

            try
            {
                // Any exception from the lookup or the save is ignored, so a cache problem does
                // not block success.
                HIUpdateItemViewModel storedPackage = RftCache.GetByRftId(StateData.RfxId);
                storedPackage.RFTStatus = newRftStatus;
                RftCache.Save();
            }
            catch (Exception)
            { }

            // all updates and rollbacks are run in background, not supposed
            // to be waited upon. We'll just ask the app to post a local
            // notification and hope the user acts, instead of waiting for
            // the verification
            hn.ShowNotification = true;

            // Stamps each instrument's rollback record with its current LastFittedId.
            // CreatePackage later uses that id to decide whether the rollback packages still match
            // the instrument.
            foreach (var hiInfo in new[] { leftHi, rightHi })
            {
                if (hiInfo == null) continue;

                RftRollBackInfo storedPackage = RftCache[hiInfo.HIIDAsString];

                if (storedPackage == null) continue;

                storedPackage.LastFittedId = GetLastFittedId(hiInfo);
                RftCache.Save();
            }
        }


        /// <summary>
        /// Removes previous elements and resets them.
        /// </summary>
        private async Task ResetElements()
        {
            // The default items are built before the current ones are removed, so the page is
            // never briefly empty.
            PageElementViewModel[] elements = await CreateItemsAsync();

            RemoveElements(Elements.ToArray());
            AddElements(elements);

            // Dropping the ready check disposes it through the setter, and the current reboot
            // instance is disposed as well.
            ReadyCheck = null;
            rebootNeededInstance?.Dispose();
        }


        void AddApplyPackageTask(HearingInstrumentInfo hiInfo, RFXPackageInfo pkg, List<Task> applyRftTasks, CancellationToken token)
        {
            // First throws if no registered instrument has this HIID. CreateAsync callers catch
            // nothing here, so such an exception would reach InstallRft's finally.
            IHearingInstrument hi = CloudManager.CurrentRegistrationInfo.HearingInstruments.First(x => x.Info.HIID.CompareTo(hiInfo.HIID) == 0);
            ProgressReporter<double> reporter = new ProgressReporter<double>();
            // Adding a child reporter lets the composite use this instrument's progress in its
            // minimum.
            progressReporter.ProgressReporters.Add(reporter);

            applyRftTasks.Add(
                        hi.ApplyRemoteFineTuningPackageAsync(
                             pkg.AuthenticationData,
                             pkg.PayloadData,
                             reporter,
                             token));
        }

        /// <summary>
        /// Returns null when the action needs rollback data that is not available. Otherwise it
        /// also queues, but does not start, the post-action that updates the cache for this
        /// instrument.
        /// </summary>
        async Task<RFXPackageInfo> CreatePackage(RftInstallationData data, HearingInstrumentInfo hiInfo, List<Task> postActionTasks)
        {
            RftRollBackInfo rollbackInfo;
            if (!data.RollBackData.TryGetValue(hiInfo.HIIDAsString, out rollbackInfo))
                rollbackInfo = null;

            // A stored rollback record counts only when its LastFittedId matches the instrument's
            // current one. A record without an id, or made against another fitting, is discarded
            // and the rollback cannot go ahead.
            if (rollbackInfo != null && (!rollbackInfo.LastFittedId.HasValue || rollbackInfo.LastFittedId.Value != hiInfo.LastFittedId))
                rollbackInfo = null;

            RFXPackageInfo pkg;
            switch (StateData.Action)
            {
                case PageViewModelAction.RollBack:
                    {
                        if (rollbackInfo == null)
                        {
                            return null;
                        }
                        pkg = rollbackInfo.RollbackPackage;
                        postActionTasks.Add(new Task(() => { rollbackInfo.AppliedPackage = RftRollBackAppliedPackage.Rollback; }));
                        break;
                    }
                case PageViewModelAction.RollBackDispenser:
                    {
                        if (rollbackInfo == null)
                        {
                            return null;
                        }

                        pkg = rollbackInfo.DispenserPackage;
                        postActionTasks.Add(new Task(() => { rollbackInfo.AppliedPackage = RftRollBackAppliedPackage.Dispenser; }));
                        break;
                    }
                default:
                    {
                        // A normal apply takes the newest package for this instrument. Its
                        // post-action records the matching rollback and dispenser packages for
                        // later rollbacks.
                        pkg = data.DetailsInfo.GetLatestPackageForHi(hiInfo.HIID);
                        postActionTasks.Add(new Task(() => ApplyRftUpdatePostAction(data, hiInfo)));
                        break;
                    }
            }

            return pkg;
        }



        private async Task WaitForReconnect(TimeSpan timeout)
        {
            Stopwatch watch = new Stopwatch();
            var hm = Mvx.GetSingleton<IHearingModel>();
            watch.Start();

            ConnectionStatusViewModel status = rfxConnectionProgressViewModel.ConnectionStatus;
            // Starts the second phase at 50. The loop below only moves the bar forward.
            status.Progress = BootProgressOffset;

            while (!hm.CurrentHearingSystem.HearingSystemFullyConnected() && watch.Elapsed < timeout)
            {
                // The slowest instrument sets the pace. For example, a minimum ConnectingProgress
                // of 0.4 gives 50 + 40 * 0.5 = 70.
                int newProgress = BootProgressOffset + Convert.ToInt32(hm.CurrentHearingSystem.GetPairedHearingInstruments().Min(x => x.ConnectingProgress * 100) * BootProgressFactor);

                if (newProgress > status.Progress)
                {
                    status.Progress = newProgress;
                }

                RosStylingHelper.UpdateStatusText(status);

                await Task.Delay(100);
            }

            // Checked once more after the loop, because the loop can also end by timing out.
            if (!hm.CurrentHearingSystem.HearingSystemFullyConnected())
                throw new TimeoutException(Strings.RemoteOptimizationRFXInstallationLabelFailedToReconnect);

            foreach (IHearingInstrument connectedHI in hm.CurrentHearingSystem.GetConnectedHearingInstruments())
            {
                // Each connected instrument's BTB program name is read and assigned back
                // unchanged.
                IProgram btbProgram = connectedHI.GetProgramForIndex(ProgramIndex.BTB);
                string btbProgramName = btbProgram.Name;

                btbProgram.Name = btbProgramName;
            }

            // Completion sets the bar to 100 and shows the check mark that the constructor
            // disabled.
            status.Progress = 100;
            RosStylingHelper.UpdateStatusText(status);
            status.EnableCheckMark = true;
        }

        private void DisplayCancelConfirmation(string rftId, HearingInstrumentInfo hiLeft, HearingInstrumentInfo hiRight)
        {
            bool cancel = false;

            // Runs when the dialog closes and reads the flag set by whichever button was pressed.
            // Only the confirm button leads to the final error page with no retry.
            Action<DialogViewModel> onClose = dlg =>
            {
                if (cancel)
                {
                    ShowException(
                        Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong,
                        Strings.RemoteOptimizationRFXInstallationLabelThereWasAProblemInstalling,
                        Strings.ROSRftInstallationFailedTitleLabel,
                        conDisplayHelper.InstallationFailedPleaseRestart,
                        null, rftId, hiLeft, hiRight,
                        allowRetry: false, allowCancel: false, showErrors: false, debugMessageAppendix: $"User cancelled ready check");
                }
            };

            MvxCommand cancelCommand = new MvxCommand(() => { cancel = true; });
            MvxCommand noCancelCommand = new MvxCommand(() => { cancel = false; });

            List<DialogButtonViewModel> buttons = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(Strings.RFXInstallationErrorAbortNotificationConfirmButtonText, cancelCommand, true),
                DialogViewModelInitArguments.CreateBoldButton(Strings.RFXInstallationErrorAbortNotificationDeclineButtonText, noCancelCommand, true)
            };

            DialogViewModel.ShowDialog(Strings.RFXInstallationErrorAbortNotificationTitle, Strings.RFTInstallationErrorAbortNotificationBody, buttons, completionHandler: onClose);
        }

        /// <summary>
        /// Any armed failure report runs once the user leaves the page. EndApplyRft closes the
        /// cache session that the constructor opened.
        /// </summary>
        protected override void NavigationWillOccur()
        {
            base.NavigationWillOccur();

            if (reportFailureAction != null) reportFailureAction();

            //Tell cache helper to end rft modifications
            ROSCacheHelper.EndApplyRft();
        }

        /// <summary>
        /// Shared failure display. It rebuilds the elements and footer, increments the failure
        /// count, arms or disarms the failure report, and picks between a retry and a final error
        /// with a close button. A null header falls back to an apply or rollback title followed by
        /// ": ".
        /// </summary>
        private async void ShowException(string header, string message, string finalErrorHeader, string finalErrorMessage,
            Action retryAction, string rftId, HearingInstrumentInfo hiLeft, HearingInstrumentInfo hiRight, bool allowRetry = true, bool allowCancel = true, bool showErrors = false,
            string debugMessageAppendix = null, bool reportError = true)
        {
            rfxConnectionProgressViewModel.HideErrors = !showErrors;
            conDisplayHelper.UpdateProgressDisplay(rfxConnectionProgressViewModel, null, useAutoColor: false);

            string msgHeader = header ?? (StateData.Action == PageViewModelAction.Apply
                ? Strings.ROSRftInstallationFailedTitleLabel + ": "
                : Strings.ROSRollbackFailedTitleLabel + ": ");

            RemoveElements(Elements.ToArray());

            Footer.ButtonList.Clear();

            currentFailureCount++;

            // The first failure that is not in demo mode and involves at least one instrument arms
            // the report. Later failures keep that same report rather than replacing it.
            if (reportError
                && !IsInDemoMode
                && currentFailureCount == 1 // Only report once in the entire installation, there could potentially be multiple fail conditions in the same process
                && (hiLeft != null
                    || hiRight != null))
            {
                reportFailureAction = async () =>
                {
                    RSRTracker.FineTuningInstalled(GetStateDataAction(), "N/A", "Fail",
                        ReadyCheck == null ? "Unknown" : ReadyCheck.GetReadyCheckReason());

                    try
                    {
                        // report the server that the package has been updated
                        await CloudManager.SetRFTStatusAsync(rftId, RFTStatus.Failed, hiRight, hiLeft);
                    }
                    catch (Exception)
                    { }
                };
            }
            else if (!reportError)
            {
                reportFailureAction = null;
            }

            // Switches to the final error once retry is disallowed or the count passes
            // MaxFailureCount. With allowRetry true, the third failure still offers a retry and
            // the fourth does not.
            if (!allowRetry || currentFailureCount > MaxFailureCount)
            {
                msgHeader = finalErrorHeader ?? Strings.ROSRftInstallationFailedTitleLabel;
                message = finalErrorMessage ?? Strings.ROSRftInstallationFailedAndRestoredMessageLabel;

                if (retryBtn != null)
                {
                    Footer.ButtonList.Remove(retryBtn);
                }

                rfxConnectionProgressViewModel.ConnectionStatus.DisplayProgress = false;
                // Replaces the check mark with an alert-colored failure icon and hides the
                // progress value, so the bar shows a finished failed state.
                rfxConnectionProgressViewModel.ConnectionStatus.CheckMark = new IconViewModel() {IconName = "con_middle_fail", NormalColor = SharedThemeManager.LightTheme.Alert};
                rfxConnectionProgressViewModel.ConnectionStatus.Success = true;
                rfxConnectionProgressViewModel.ConnectionStatus.EnableCheckMark = true;

                AddCloseButton();
            }
            else
            {                
                // On this branch retryAction is bound to the button. Callers that allow retries
                // pass a non-null action.
                AddRetryButton(retryAction);
            }

            if (allowCancel)
                Footer.AddButton(CreateCancelButton(Alignment.Right));

            // The shared progress view is added last so it sits below the error text.
            AddElements(new PageElementViewModel[] {
                MessagePageElementViewModel.CreateHeaderMessageWithText(""),
                MessagePageElementViewModel.CreateHeaderWithText(msgHeader),
                MessagePageElementViewModel.CreateHeaderMessageWithText(message),
                MessagePageElementViewModel.CreateHeaderMessageWithText(""),
                rfxConnectionProgressViewModel });
        }

        /// <summary>
        /// Removes the previous retry button first, so the footer never holds more than one.
        /// </summary>
        private void AddRetryButton(Action retryAction)
        {
            if (retryBtn != null)
                Footer.ButtonList.Remove(retryBtn);

            SimplePageButtonCommand retryCmd = new SimplePageButtonCommand(vm => retryAction(), vm => true);
            LabelViewModel retryLabel = CreateBoldButtonLabel(Strings.RemoteOptimizationRFXInstallationRetryButtonText);

            retryBtn = CreateButton(retryCmd, retryLabel, null, ToolbarButtonType.Standard, Alignment.Center, Alignment.Left);

            Footer.AddButton(retryBtn);
        }

        private void AddCloseButton()
        {
            // Moves the wizard to its last step when the close button is shown.
            if (StateData?.Wizard != null)
                StateData.Wizard.CurrentStep = StateData.Wizard.Steps.Count - 1;

            if (closeBtn != null)
                Footer.ButtonList.Remove(closeBtn);

            SimplePageButtonCommand closeCmd = new SimplePageButtonCommand(vm =>
             {
                 // The launcher is read before CancelFlow runs, and is closed afterwards if one
                 // was set.
                 var launcher = StateData.LauncherParent;
                 
                 RSRTracker.FineTuningInstalled(GetStateDataAction(), "Installation Complete", "Success", "N/A");
                 CancelFlow();

                 if (launcher != null) {
                     Close(launcher);
                 }
             },
             vm => true);
            LabelViewModel cmdLabel = CreateBoldButtonLabel(Strings.RemoteOptimizationRFXInstallationLabelCloseAfterInstall);

            closeBtn = CreateButton(closeCmd, cmdLabel, null, ToolbarButtonType.Standard, Alignment.Center, Alignment.Left);

            Footer.AddButton(closeBtn);
        }

        /// <summary>
        /// Builds a new rollback record for this instrument from the latest dispenser and rollback
        /// packages. It overwrites any earlier record with the same HIID; UpdateRftStatus fills in
        /// LastFittedId later.
        /// </summary>
        private void ApplyRftUpdatePostAction(RftInstallationData data, HearingInstrumentInfo hiInfo)
        {
            RftRollBackInfo storedPackage = new RftRollBackInfo();
            storedPackage.DispenserPackage = data.DetailsInfo.GetLatestDispenserPackageForHi(hiInfo.HIID);
            storedPackage.RollbackPackage = data.DetailsInfo.GetLatestRollBackPackageForHi(hiInfo.HIID);
            storedPackage.RftId = StateData.RfxId;
            storedPackage.HIID = hiInfo.HIIDAsString;

            RftCache[hiInfo.HIIDAsString] = storedPackage;
        }



        /// <summary>
        /// Looks the instrument up among the currently paired ones by HIID string. It returns null
        /// when that instrument is not paired.
        /// </summary>
        private ulong? GetLastFittedId(HearingInstrumentInfo hiInfo)
        {
            var hm = Mvx.GetSingleton<IHearingModel>();

            foreach (var currentHiInfo in hm.CurrentHearingSystem.GetPairedHearingInstruments().Select(x => x.ToInfo()))
            {
                if (currentHiInfo.HIIDAsString == hiInfo.HIIDAsString)
                {
                    return currentHiInfo.LastFittedId;
                }
            }

            return null;
        }

        struct VerifyConnectedHIsResult
        {
            public string Header;
            public string Message;
            public string FinalErrorHeader;
            public string FinalErrorMessage;
        }

        /// <summary>
        /// A null result means the check passed. For example, a registration with both sides but
        /// only one paired instrument gives 1 against 2 and returns the error texts.
        /// </summary>
        private VerifyConnectedHIsResult? VerifyConnectedHIs(IHearingModel hm, HearingInstrumentInfo[] hiArray)
        {
            int numHIsPaired = hm.CurrentHearingSystem.GetPairedHearingInstruments().Count;
            int numHIsCloudRes = hiArray.Count(x => x != null);

            if (numHIsPaired != numHIsCloudRes)
            {
                return new VerifyConnectedHIsResult
                {
                    Header = Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong,
                    Message = conDisplayHelper.InstallationFailedPleaseRestart,
                    FinalErrorHeader = Strings.ROSRftInstallationFailedTitleLabel,
                    FinalErrorMessage = conDisplayHelper.InstallationFailedPleaseRestartHiAndTryLaterMessage
                };
            }

            return null;
        }

        private void DisplayProgress(ConnectionStatusViewModel status)
        {
            RosStylingHelper.UpdateStatusText(status);
        }

        /// <summary>
        /// Disposes the reboot instance only on explicit disposal, and after the base class has
        /// cleaned up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if(disposing) {
                rebootNeededInstance?.Dispose();
                rebootNeededInstance = null;
            }
        }

        /// <summary>
        /// The slowest instrument drives the bar. Child values of 0.8 and 0.4 give 0.4 * 0.5 * 100
        /// = 20. Within this handler the value never goes below the current progress and is capped
        /// at 100.
        /// </summary>
        private void ProgressReporter_ProgressChanged(object sender, EventArgs e)
        {
            var composite = sender as CompositeProgressReporter<double>;

            double newVal = composite.MinValue();

            ConnectionStatusViewModel status = rfxConnectionProgressViewModel.ConnectionStatus;

            newVal *= BootProgressFactor;

            int newProgress = Math.Max(status.Progress, Convert.ToInt32(newVal * 100));
            if (newProgress != status.Progress)
            {
                status.Progress = Math.Min(newProgress, 100);
                DisplayProgress(status);
            }
        }



        #endregion
    }
}
