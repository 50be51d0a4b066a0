/*
 * Shows the summary page of a remote support request. Here the user edits a title and a message
 * and sends the request, either for the first time or as a retry of a flow that is not New. The
 * constructor wires up the send button and shows a loading element. OnInitComplete chooses between
 * first-send and retry mode, and CreateItemsAsync checks the service on Failed flows before
 * building the form. Sending copies the edited text into StateData and runs the cloud call under a
 * 30-second limit, opening ResultsPageViewModel on success. It then brings RsrRequestCache into
 * line, so failed flows are kept and flows that are no longer failed are removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Gandalf.Classes;
using Gandalf.NavigationFlow;
using Gandalf.ROS.Common;
using Gandalf.ViewModels;
using Gandalf.ViewModels.Common.Pages;
using CyveZo.XPlatform.CloudCommonData.Models;
namespace Gandalf.ROS.RSR
{
    [NavigationFlow(isCloseable: true)]
    public class SummaryPageViewModel : RsrPageViewModel
    {
        /// <summary>
        /// The title entry is capped at 20 characters and the message at 500.
        /// </summary>
        const int MaxTitleLength = 20;
        const int MaxMessageLength = 500;

        SimplePageButtonCommand sendToDispenserCommand;
        Gandalf.ViewModels.Common.ToolbarButtonViewModel sendToDispenserButtonViewModel;
        TextEntryPageElementViewModel customTitle;

        /// <summary>
        /// This placeholder entry exists so the field and its handler are in place before
        /// CreateItemsAsync replaces it with one holding StateData.Message.
        /// </summary>
        LargeTextEntryPageElementViewModel customMessage = new LargeTextEntryPageElementViewModel(null, Resources.Strings.RosNewRsrCustomMessageTemplateText) { MaxLength = MaxMessageLength, BorderWidth = 1 };
        /// <summary>
        /// Set in OnInitComplete when the flow is not New. It stops the inner send from stamping
        /// the hearing-instrument ids and saving the flow again.
        /// </summary>
        bool isRetry;

        public SummaryPageViewModel() : base()
        {
            ShowSpinnerOnLastButton = true;
            // CanSendToDispenser reads IsBusy and the message text, so the command has to be
            // re-queried whenever either of them changes.
            sendToDispenserCommand = new SimplePageButtonCommand( async m => await SendToDispenser(this), m => CanSendToDispenser(this) );
            sendToDispenserButtonViewModel = CreateButton(sendToDispenserCommand,
                CreateAlternateButtonLabel(Resources.Strings.ROSNewRSRButtonSendToDispenser), null, ViewModels.Common.ToolbarButtonType.Standard,
                Alignment.Right, Alignment.Left);

            customMessage.TextViewModel.PropertyChanged += CustomMessage_PropertyChanged;
            // A loading element is shown until CreateItemsAsync supplies the real items.
            Elements.Reload(new PageElementViewModel[] { new LoadingViewModel()
            {
                Message = Resources.Strings.RemoteOptimizationRFXDetailsLoadingMessage
            } });
        }

        /// <summary>
        /// Written by CreateItemsAsync after an awaited service check and read in OnItemsCreated;
        /// it is volatile so the read sees the latest write.
        /// </summary>
        volatile bool isRosDisabled;

        #region BaseClass overloads
        protected override void OnItemsCreated()
        {
            base.OnItemsCreated();

            // When the service was found unavailable, the send button is left out and only the
            // cloud-unavailable elements are shown.
            if (!isRosDisabled) 
                Footer.AddButton(sendToDispenserButtonViewModel);
        }

        protected override void OnInitComplete()
        {
            base.OnInitComplete();
            // A New flow is a first send and gets back and cancel buttons. Any other flow,
            // including a null StateData, is treated as a retry. The title and button text switch
            // to the retry wording, and this page becomes the resend root that
            // ResultsPageViewModel later closes.
            if (StateData != null &&
                StateData.FlowState == RsrFlowState.New)
            {
                Footer.AddButton(CreateGoToPreviousButton());
                Footer.AddButton(CreateRsrCancelButtonWithConfirmation());
            } else
            {
                Title.Text = Resources.Strings.ROSNewRSRTitleFailed;
                sendToDispenserButtonViewModel.Label.Text = Resources.Strings.ROSNewRSRButtonRetrySendToDispenser;
                isRetry = true;

                RsrFlowManager.RsrResendRootViewModel = this;
            }

            // A Failed flow gets a light header with its own back button, reusing
            // WizardStatusViewModel when one exists; that property is cleared afterwards.
            if (StateData != null &&
                StateData.FlowState == RsrFlowState.Failed &&
                WizardStatusViewModel == null)
            {
                Header = new Gandalf.ViewModels.Common.WizardStatusViewModel(null)
                {
                    ColorStyle = ColorStyles.Light
                };
                Header.AddBackButton(this);

                Header.Title = Title;
            }
            else if (StateData != null &&
                StateData.FlowState == RsrFlowState.Failed &&
                WizardStatusViewModel != null)
            {
                Header = WizardStatusViewModel;
                Header.AddBackButton(this);

                Header.Title = Title;
            }

            if (StateData != null &&
                StateData.FlowState == RsrFlowState.Failed)
                WizardStatusViewModel = null;
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // The title entry starts from the saved title and is capped at MaxTitleLength.
            customTitle = new TextEntryPageElementViewModel(StateData.Title)
            {
                MaxLength = MaxTitleLength,
            };

            // Only Failed flows ask the cloud whether the remote optimization service is
            // available.
            if (StateData != null && StateData.FlowState == RsrFlowState.Failed)
            {
                var cm = await Singleton.Get<global::Cloud.CloudManager>();
                try
                {
                    var available = await cm.IsRemoteOptimizationServiceAvailableAsync();
                    isRosDisabled = !available;
                }
                catch (global::Common.NoNetworkException)
                {
                    // Having no network does not count as the service being disabled: a no-network
                    // dialog is shown, but the form is still built and the send button kept. Any
                    // other error counts as disabled.
                    isRosDisabled = false;
                    DialogViewModel.ShowDialog(Resources.Strings.ROSExceptionAlertTitleNoNetwork, Resources.Strings.ROSExceptionAlertMessageNoNetwork);
                }
                catch (Exception)
                {
                    isRosDisabled = true;
                }

                if (isRosDisabled)
                {
                    // The footer buttons are removed and the cloud-unavailable elements replace
                    // the form.
                    Footer.ButtonList.Clear();
                    return RosStylingHelper.CreateCloudUnavailableElements().ToArray();
                }
            }


            // The old message entry is unsubscribed before it is replaced, so only the current
            // entry raises CanExecute re-checks.
            if(customMessage?.TextViewModel!=null)
                customMessage.TextViewModel.PropertyChanged -= CustomMessage_PropertyChanged;
            customMessage = new LargeTextEntryPageElementViewModel(StateData?.Message, Resources.Strings.RosNewRsrCustomMessageTemplateText)
            { MaxLength = MaxMessageLength, BorderWidth = 1 };
            customMessage.TextViewModel.PropertyChanged += CustomMessage_PropertyChanged;

            // Empty caption rows serve as spacing between the summary text, the title entry and
            // the message entry.
            return await Task.FromResult(new PageElementViewModel[] {
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRSummaryTitle.ToUpper()),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(string.Empty),
                    MessagePageElementViewModel.CreateDefaultWithText(StateData.Summary),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRSummaryTitleRequestTitle),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    customTitle,
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRSRSummaryLabelDescriptionTitle),
                    MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                    customMessage,
                });
        }

        protected override string LeaveView() => "Summary";
        #endregion

        #region Commands

        async Task SendToDispenser(RsrPageViewModel model)
        {
            // The page is marked busy and the send button disabled before any await, so a second
            // tap cannot start another send while this one runs.
            IsBusy = true;
            IsUsingNetwork = true;
            sendToDispenserCommand.RaiseCanExecuteChanged();
            // The token source goes to the timeout helper together with the 30-second limit, and
            // the inner send checks the token between its steps.
            var cts = new CancellationTokenSource();

            try
            {
                // The edited text is copied into StateData before sending, so both the request and
                // any cached flow carry it.
                if (StateData != null)
                {
                    StateData.Title = customTitle.TextViewModel.Text;
                    StateData.Message = customMessage.TextViewModel.Text;
                }

                // With no cloud available, nothing is sent and the flow is marked Failed directly.
                if (!CloudManager.IsCloudAvailable) {
                    DialogViewModel.ShowDialog(Resources.Strings.ROSExceptionAlertTitleNoNetwork, Resources.Strings.ROSExceptionAlertMessageNoNetwork);
                    StateData.FlowState = RsrFlowState.Failed;
                } else {
                    await CancellationAndTimeoutHelper.Run(SendToDispenser(model, cts.Token), TimeSpan.FromSeconds(30), cts);
                }
            }
            catch (global::Cloud.NoDevicesConnectedException)
            {
                // Having no connected devices gets its own dialog; any other exception gets the
                // generic request-failed dialog. Both mark the flow Failed.
                DialogViewModel.ShowDialog(Resources.Strings.ROSExceptionAlertTitleRequestFailedCaption2, Resources.Strings.ROSExceptionAlertTitleRequestFailed2);
                StateData.FlowState = RsrFlowState.Failed;
            }catch(Exception)
            {
                DialogViewModel.ShowDialog(Resources.Strings.ROSExceptionAlertTitleRequestFailed, Resources.Strings.ROSExceptionAlertMessageRequestFailed);
                StateData.FlowState = RsrFlowState.Failed;
            }
            finally
            {
                IsBusy = false;
                IsUsingNetwork = false;

                // Brings RsrRequestCache into line with the outcome. A Failed flow that is not yet
                // cached is added, first stamped with the current left and right ids when the
                // hearing system is fully connected and registration info exists. A cached flow
                // that is no longer Failed is removed. For example, a first send that fails adds
                // an entry, and a later retry that succeeds removes it. Each change is saved at
                // once.
                var idx = ROSCacheHelper.RsrRequestCache.Items.IndexOf(StateData);
                if (StateData.FlowState == RsrFlowState.Failed &&
                    idx < 0)
                {

                    var hm = await Singleton.Get<Model.IHearingModel>();
                    if (hm.LiveHearingSystem.HearingSystemFullyConnected() &&
                        ROSCacheHelper.CloudManager.CurrentRegistrationInfo != null)
                    {
                        StateData.LeftHiIdAsString = ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HILeftInfo?.HIIDAsString;
                        StateData.RightHiIdAsString = ROSCacheHelper.CloudManager.CurrentRegistrationInfo.HIRightInfo?.HIIDAsString;
                    }

                    ROSCacheHelper.RsrRequestCache.Items.Add(StateData);
                    ROSCacheHelper.RsrRequestCache.Save();
                }
                else if (idx >= 0 &&
                    StateData.FlowState != RsrFlowState.Failed)
                {
                    ROSCacheHelper.RsrRequestCache.Items.RemoveAt(idx);
                    ROSCacheHelper.RsrRequestCache.Save();
                }

                // Now that IsBusy is false, the command is re-queried so the send button can be
                // enabled again.
                sendToDispenserCommand.RaiseCanExecuteChanged();
            }

        }

        async Task<bool> SendToDispenser(RsrPageViewModel model, CancellationToken cancelToken)
        {
            // Builds the questionnaire, then resets the state to New; ResultsPageViewModel later
            // settles New into Sent or Failed from the response.
            RSRQuestionnaireInfo questionnaire = StateData?.CreateQuestionnaire();
            StateData.FlowState = RsrFlowState.New;
            if (!IsInDemoMode)
            {
                var cm = await Singleton.Get<global::Cloud.CloudManager>();
                cancelToken.ThrowIfCancellationRequested();
                // The token is checked before and after the cloud call, but the call itself is not
                // given the token.
                StateData.Response = await cm.SendRSRAsync(questionnaire, StateData.EarSide.ToCloudEarSide(), StateData.Title, StateData.Message);
                cancelToken.ThrowIfCancellationRequested();
                await ROSCacheHelper.SynchronizeRsrCount();

                // Only a first send stamps the current ids and saves the flow; a retry keeps the
                // ids it already stores.
                if (!isRetry &&
                    StateData != null)
                {
                    StateData.LeftHiIdAsString = cm.CurrentRegistrationInfo.HILeftInfo?.HIIDAsString;
                    StateData.RightHiIdAsString = cm.CurrentRegistrationInfo.HIRightInfo?.HIIDAsString;
                    cancelToken.ThrowIfCancellationRequested();
                    StateDataManager.SaveFlow(StateData);
                }
            }
            else
            {
                // In demo mode nothing is sent and the method waits one second instead.
                await Task.Delay(1000);
            }

            // A state other than Failed records success tracking and opens the results page; a
            // Failed state records failure tracking and stays on this page.
            if (StateData.FlowState != RsrFlowState.Failed)
            {
                cancelToken.ThrowIfCancellationRequested();
                global::Common.Tracking.RSRTracker.FittingRequestFinished("Success", "Success", StateData.TrackingSummary);
                this.ShowViewModel<ResultsPageViewModel>(CreateNextPageArgs());
            }
            else
            {
                cancelToken.ThrowIfCancellationRequested();
                global::Common.Tracking.RSRTracker.FittingRequestFinished("Fail", StateData.FlowState.ToString(), "Leave");
            }
            // Always returns true; failures reach the caller as exceptions.
            return true;
        }

        /// <summary>
        /// Sending is blocked while busy. When the problem definition includes Other, the message
        /// must also contain non-whitespace text; for example, a message of only spaces keeps the
        /// button disabled.
        /// </summary>
        bool CanSendToDispenser(RsrPageViewModel model)
        {
            if (IsBusy == true)
                return false;
            else if (StateData.ProblemDefinition.HasFlag(RsrProblemDefinition.Other))
            {
                return !String.IsNullOrWhiteSpace(customMessage.TextViewModel.Text);
            }

            return true;
        }

        /// <summary>
        /// Every property change on the message text re-queries the send command, so the Other rule
        /// above takes effect while the user types.
        /// </summary>
        void CustomMessage_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            sendToDispenserCommand.RaiseCanExecuteChanged();
        }

        #endregion
    }
}
