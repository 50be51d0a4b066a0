/*
 * Runs the screens of a reboot flow that a state machine drives. Each Display method first checks
 * that the instance is not disposed and has a Page, then rebuilds the page elements and footer
 * buttons. Button clicks, timers, the hearing-aid scan and the ready check report back by passing
 * event names to SM.Evaluate. The retry counter, the current ReadyCheck and the
 * IsDisplayingReadyCheck flag are shared state that carries over from one screen to the next. Page
 * must be set before any display call. Once the instance is disposed, every operation that checks
 * it throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Statemachine.Model;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using MvvmCross.Platform;
using Model;
using Resources;

namespace Gandalf.ViewModels
{
    public abstract class RebootNeededInstance : StateMachineInstance<RebootNeededInstance>, IDisposable
    {
        /// <summary>
        /// Set only by Dispose(bool) and checked by VerifyNotDisposed.
        /// </summary>
        private bool isDisposed;
        protected const float HeaderSpaceHeight = 8.0f;

        protected static readonly PelnoDor HeaderSpaceBackgroundColor = SharedThemeManager.LightTheme.Background;

        protected static readonly FontStyle CenteredCaptionHeader = SharedThemeManager.LightTheme.FontStyles.CaptionHeaderLeft.Bolded().Aligned(Alignment.Center);

        /// <summary>
        /// The instance owns this value, and the ReadyCheck setter disposes it when it is replaced.
        /// </summary>
        private ReadyCheckListViewModel readyCheck;

        private IHearingModel hearingModel;

        /// <summary>
        /// The same message is used by all three cancel-confirmation methods.
        /// </summary>
        protected abstract string CancelDialogMessage { get; }

        /// <summary>
        /// With the default of 3, CanRetry is true while CurrentNumberOfRetries is 0, 1 or 2.
        /// </summary>
        public int MaxNumberOfRetries { get; set; } = 3;

        /// <summary>
        /// constructor referencing the state machine
        /// </summary>
        /// <param name="sm">The state machine</param>
        public RebootNeededInstance(RebootNeededStateMachine sm)
        {
            SM = sm;
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            // The count is taken once, at construction. Every later text choice compares it with
            // 2, so 0 or 1 paired instruments both select the singular strings.
            PairedHiCount = hearingModel.CurrentHearingSystem.GetPairedHearingInstruments().Count;
        }

        public RebootNeededStateMachine SM { get; private set; }

        public PageViewModelBase Page { get; set; }

        public int CurrentNumberOfRetries { get; protected set; }

        /// <summary>
        /// True when the user has not reached the max allowed retries
        /// </summary>
        public bool CanRetry => CurrentNumberOfRetries < MaxNumberOfRetries;

        /// <summary>
        /// Reads through Page, so it can be used only after VerifyHasPage has passed.
        /// </summary>
        protected FooterViewModel Footer => Page.Footer;

        protected int PairedHiCount { get; set; }

        protected ReadyCheckListViewModel ReadyCheck
        {
            get => readyCheck;
            set
            {
                // Only a different instance triggers disposal, so assigning the same object again
                // keeps it alive. Assigning null disposes the current one, which is how Dispose
                // releases it.
                if (readyCheck != null && readyCheck != value)
                {
                    readyCheck.Dispose();
                }
                readyCheck = value;
            }
        }

        /// <summary>
        /// True while a cancel dialog opened over the ready check is showing.
        /// PerformReadyCheckAsync then returns early, so the existing ready check is not rebuilt.
        /// </summary>
        protected bool IsDisplayingReadyCheck { get; set; }

        public string RebootVideo
        {
            get
            {
                // The clip is picked by whether any instrument in the current system supports
                // battery charging.
                return hearingModel.CurrentHearingSystem.HearingInstruments.Any(x => x.BatteryChargingSupported) ? "rhi_reboot_trusted" : "hi_reboot_trusted";
            }
        }

        public virtual void DisplayIntro()
        {
            VerifyCanPerformOperations();
            IsDisplayingReadyCheck = false;

            Page.Reload(CreateIntroElements());
            // Cancel raises RebootCancelled and Continue raises WaitingToStartCompleted.
            var buttons = new[]
            {
                CreateCancelButton("RebootCancelled"),
                CreateToolbarButton(Strings.EntryflowButtonContinue, "WaitingToStartCompleted")
            };
            Footer.ButtonList.Reload(buttons);
        }

        public virtual void DisplayWaitingForHearingAids()
        {
            VerifyCanPerformOperations();
            IsDisplayingReadyCheck = false;

            // The footer is emptied so that no button can raise an event while the scan runs.
            Footer.ButtonList.Clear();
            Page.Reload(CreateWaitingForHearingAidsElements());
            // The continuation runs on the captured synchronization context, so SM.Evaluate
            // happens on the UI thread; this call must be made from that thread. A faulted scan
            // is treated as a failed scan.
            ScanForHIsAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Handling every inner exception marks the fault as observed, so the failure
                    // becomes the ScanningFailed event.
                    t.Exception.Handle(e => true);
                    SM.Evaluate(this, "ScanningFailed");
                }
                else if (t.Result)
                {
                    SM.Evaluate(this, "ScanningSucceeded");
                }
                else
                {
                    SM.Evaluate(this, "ScanningFailed");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public virtual void DisplayHearingAidsFound()
        {
            VerifyCanPerformOperations();
            IsDisplayingReadyCheck = false;

            // No buttons are offered. The flow moves on only through the delayed RebootCompleted
            // event below.
            Footer.ButtonList.Clear();
            Page.Reload(CreateHearingAidsFoundElements());

            // Fixed TimeOut is required to allow animation to give the user a more <aha> experience
            Task.Delay(5000).ContinueWith(t => SM.Evaluate(this, "RebootCompleted"), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Waits 200 ms, then builds or keeps the ready check. It behaves the same as
        /// DisplayFailureReadyCheck.
        /// </summary>
        public virtual async Task DisplaySuccessReadyCheck()
        {
            VerifyCanPerformOperations();
            await Task.Delay(200);
            await PerformReadyCheckAsync();
        }

        public virtual async Task DisplayFailureReadyCheck()
        {
            VerifyCanPerformOperations();
            await Task.Delay(200);
            await PerformReadyCheckAsync();
        }

        /// <summary>
        /// Increments the current number of retries by one.
        /// </summary>
        public virtual void IncrementFailureCount()
        {
            VerifyCanPerformOperations();
            // There is no upper bound here. CanRetry is the check against MaxNumberOfRetries.
            CurrentNumberOfRetries += 1;
        }

        protected void VerifyCanPerformOperations()
        {
            // The disposal check comes first because Dispose sets Page to null. A disposed
            // instance therefore reports ObjectDisposedException rather than the missing-page
            // error.
            VerifyNotDisposed();
            VerifyHasPage();
        }

        /// <summary>
        /// The base versions only validate state, and overrides add the actual reporting.
        /// </summary>
        public virtual void ReportSucceeded()
        {
            VerifyCanPerformOperations();
        }

        public virtual void ReportCancelled()
        {
            VerifyCanPerformOperations();
        }

        public virtual void ReportFailed()
        {
            VerifyCanPerformOperations();
        }

        public virtual void DisplayConfirmCancelReadyCheck()
        {
            VerifyCanPerformOperations();
            // The flag is set before the dialog opens, so a ready check requested while it is
            // showing is skipped.
            IsDisplayingReadyCheck = true;
            DisplayCancelConfirmation(CancelDialogMessage);
        }

        public virtual void DisplayConfirmCancelSuccessReadyCheck()
        {
            VerifyCanPerformOperations();
            IsDisplayingReadyCheck = true;
            DisplayCancelConfirmation(CancelDialogMessage);
        }

        /// <summary>
        /// Unlike the ready-check variants, this leaves IsDisplayingReadyCheck unchanged.
        /// </summary>
        public virtual void DisplayConfirmCancelReboot()
        {
            VerifyCanPerformOperations();
            DisplayCancelConfirmation(CancelDialogMessage);
        }

        protected void VerifyNotDisposed()
        {
            if (isDisposed)
                throw new ObjectDisposedException(GetType().FullName, "The instance has been disposed and cannot be used");
        }

        protected void VerifyHasPage()
        {
            if (Page == null)
                throw new InvalidOperationException("This instance cannot perform operations when Page is set to null");
        }

        /// <summary>
        /// The iterator is lazy and runs when Page.Reload enumerates it. The title block comes
        /// first, then the reboot video, a 16-unit spacer, the centered caption and another spacer.
        /// </summary>
        protected IEnumerable<PageElementViewModel> CreateIntroElements()
        {
            var captionText = PairedHiCount < 2 ? Strings.RFUInstallationResumeLabelRestartHaSingle : Strings.RFUInstallationResumeLabelRestartHA;
            var subtitle = PairedHiCount < 2 ? Strings.RFUInstallationResumeRestartHearingAidSingle : Strings.RFUInstallationResumeRestartHearingAids;

            foreach (var element in CreateTitleElement(Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong, subtitle))
            {
                yield return element;
            }

            yield return new RebootAnimationPageElementViewModel
            {
                CardColor = SharedThemeManager.LightTheme.Background,
                VideoClip = RebootVideo
            };

            yield return CreateSpace(HeaderSpaceBackgroundColor, 16);

            yield return new ParagraphPageElementViewModel(captionText, CenteredCaptionHeader)
            {
                BackgroundColor = SharedThemeManager.LightTheme.Background
            };

            yield return CreateSpace(SharedThemeManager.LightTheme.Background, 16);
        }

        private IEnumerable<PageElementViewModel> CreateWaitingForHearingAidsElements()
        {
            var subtitle = PairedHiCount < 2 ? Strings.RFUInstallationResumeTextWaitingSingle : Strings.RFUInstallationResumeTextWaiting;
            var captionText = PairedHiCount < 2 ? Strings.GCConnecting3BHeaderSingle : Strings.GCConnecting3BHeader;

            foreach (var element in CreateTitleElement(Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong, subtitle))
            {
                yield return element;
            }

            yield return new CardImagePageElementViewModel
            {
                Image = new IconViewModel
                {
                    IconName = "atrusted_animation00",
                    NormalColor = PelnoDor.Empty
                },
                CardColor = SharedThemeManager.LightTheme.Background
            };

            yield return new ParagraphPageElementViewModel(captionText, CenteredCaptionHeader)
            {
                BackgroundColor = SharedThemeManager.LightTheme.Background
            };

            yield return new AnimatedSpinnerPageElementViewModel();
        }

        private IEnumerable<PageElementViewModel> CreateHearingAidsFoundElements()
        {
            var captionText = PairedHiCount < 2 ? Strings.RFUInstallationResumeLabelHAIFoundSingle : Strings.RFUInstallationResumeLabelHAIFound;

            foreach (var element in CreateTitleElement(Strings.RemoteOptimizationRFXInstallationLabelTitleInstallUpdateWentWrong, captionText))
            {
                yield return element;
            }

            yield return new CardImagePageElementViewModel
            {
                Image = new IconViewModel
                {
                    IconName = "pairing_found01",
                    NormalColor = PelnoDor.Empty
                },
                CardColor = SharedThemeManager.LightTheme.Background
            };

            yield return new ParagraphPageElementViewModel(Strings.RFUInstallationFailedRestart, CenteredCaptionHeader)
            {
                BackgroundColor = SharedThemeManager.LightTheme.Background
            };

            yield return new AnimatedSpinnerPageElementViewModel();
        }

        /// <summary>
        /// Yields two empty header messages, the title and another empty header message. When
        /// subTitle is not null or whitespace, it adds an empty centered line and the subtitle,
        /// giving six elements in place of four.
        /// </summary>
        protected IEnumerable<PageElementViewModel> CreateTitleElement(string title, string subTitle = null)
        {
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty);
            yield return MessagePageElementViewModel.CreateHeaderWithText(title);
            yield return MessagePageElementViewModel.CreateHeaderMessageWithText(string.Empty);

            if (!string.IsNullOrWhiteSpace(subTitle))
            {
                yield return MessagePageElementViewModel.CreateDefaultCenteredWithText(string.Empty);
                yield return MessagePageElementViewModel.CreateDefaultCenteredWithText(subTitle);
            }
        }

        private static PageElementViewModel CreateSpace(PelnoDor background, float height)
        {
            return new DividerPageElementViewModel
            {
                BackgroundColor = background,
                Height = height,
                IndentationLevel = -1
            };
        }

        /// <summary>
        /// The icon name is the same one DroidActivityViewModel's close check looks for. That check
        /// searches only header and wizard-status lists, not the footer this button is placed in.
        /// </summary>
        protected ToolbarButtonViewModel CreateCancelButton(string eventName)
        {
            return new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Cancel,
                Click = new SimplePageButtonCommand(new Action<PageViewModelBase>(obj => SM.Evaluate(this, eventName)), obj => true),
                HorizontalAlignment = Alignment.Right,
                Icon = new IconViewModel
                {
                    IconName = "icon_close_m",
                    NormalColor = SharedThemeManager.LightTheme.Element
                },
                IconHorizontalAlignment = Alignment.Center,
            };
        }

        protected ToolbarButtonViewModel CreateToolbarButton(string text, string eventName)
        {
            return new ToolbarButtonViewModel
            {
                ButtonType = ToolbarButtonType.Standard,
                Click = new SimplePageButtonCommand(new Action<PageViewModelBase>(obj => SM.Evaluate(this, eventName)), obj => true),
                HorizontalAlignment = Alignment.Center,
                Label = new LabelViewModel
                {
                    Text = text,
                    FontStyle = SharedThemeManager.LightTheme.FontStyles.ToolbarItemActionActiveCenter
                }
            };
        }

        /// <summary>
        /// Scans for hearing instruments.
        /// </summary>
        /// <returns>True when found</returns>
        protected async Task<bool> ScanForHIsAsync()
        {
            // After an initial 2 s wait, the method polls once per second until the 60 s stopwatch
            // runs out. For example, a system that is fully connected 10 s after polling starts is
            // found on about the eleventh check, and the method returns true.
            await Task.Delay(2000);
            var hm = Mvx.GetSingleton<IHearingModel>();

            var timeout = TimeSpan.FromSeconds(60);
            Stopwatch watch = new Stopwatch();
            watch.Start();

            // The timeout is checked before each poll, so the last poll can happen just under 60
            // s. False is returned after that poll fails.
            while (timeout > watch.Elapsed)
            {
                if (hm.CurrentHearingSystem.HearingSystemFullyConnected())
                    return true;
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            return false;
        }

        protected async Task PerformReadyCheckAsync()
        {
            if (IsDisplayingReadyCheck)
            {
                return;
            }

            // Assigning through the property disposes any earlier ready check. The success
            // handler, the cancellation handler and the cancel button each map to a state-machine
            // event, and the ready check works on the current footer and page elements.
            ReadyCheck = new ReadyCheckListViewModel(Footer, successHandler: new Action(() => SM.Evaluate(this, "ReadyCheckSucceeded")), pageElements: Page.PageElements, cancellationHandler: new Action(() => SM.Evaluate(this, "ReadyCheckCancelled")))
            {
                CancelButtonCommand = new SimplePageButtonCommand(
                    new Action<PageViewModelBase>(obj => SM.Evaluate(this, "ReadyCheckCancelled")),
                    arg => true)
            };

            await ReadyCheck.Refresh();
        }

        protected virtual void DisplayCancelConfirmation(string message)
        {
            // The flag is shared by the two button commands and the completion handler. The
            // confirm command sets it to true. If the dialog completes without that command having
            // run, CancelAborted is evaluated.
            var cancel = false;
            var onCancelConfirmationAction = new Action<DialogViewModel>(
                dlg =>
                {
                    if (cancel)
                    {
                        SM.Evaluate(this, "CancelConfirmed");
                    }
                    else
                    {
                        SM.Evaluate(this, "CancelAborted");
                    }
                });

            var cancelConfirmation = new MvvmCross.Core.ViewModels.MvxCommand(() =>
            {
                cancel = true;
            });

            var cancelAbort = new MvvmCross.Core.ViewModels.MvxCommand(() =>
            {
                cancel = false;
            });

            var buttons = new List<DialogButtonViewModel>()
            {
                DialogViewModelInitArguments.CreateDefaultButton(
                    Strings.RFXInstallationErrorAbortNotificationConfirmButtonText,
                    cancelConfirmation),
                DialogViewModelInitArguments.CreateBoldButton(
                    Strings.RFXInstallationErrorAbortNotificationDeclineButtonText,
                    cancelAbort)
            };

            DialogViewModel.ShowDialog(
                Strings.RFXInstallationErrorAbortNotificationTitle,
                message,
                buttons,
                completionHandler: onCancelConfirmationAction);
        }

        public void Dispose()
        {
            // The finalizer is suppressed first, then managed state is released.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected void Dispose(bool disposing)
        {
            // Repeated calls return at once, so disposal happens only once.
            if (isDisposed) return;
            isDisposed = true;
            if (disposing)
            {
                Page = null;
                // Clearing the property disposes the current ready check through its setter.
                ReadyCheck = null;
            }
        }

        ~RebootNeededInstance()
        {
            // The finalizer path only marks the instance as disposed and does not touch managed
            // members.
            Dispose(false);
        }
    }
}
