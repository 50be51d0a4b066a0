/*
 * Shows the launch page for remote firmware updates. It collects the pending updates for the
 * registered hearing instruments from the cloud, from a local demo set, or from an embedded
 * simulation file, then lists them with their release notes, or shows that the firmware is up to
 * date. CreateItemsAsync runs the load under a 60-second limit and fills dataDictionary, keyed by
 * instrument id. It then creates one RfuFlow that carries that dictionary and the fetched release
 * notes into the RFU cache, and builds the page elements from them. On failure an error dialog
 * appears whose retry reloads the page, and OnItemsCreated then sets or clears the update badge
 * count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using MvvmCross.Core.ViewModels;
using Resources;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Common.Pages;
using Gandalf.ViewModels;
using Gandalf.ROS.Common;
using Gandalf.ROS.RFU.States;
using Common;
using Cloud;
using HearingInstrumentInfo = Cloud.HearingInstrumentInfo;
using MvvmCross.Platform;
using Model;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData;
using System.Text.RegularExpressions;
using ReSound.XPlatform.CloudCommonData.Models;
using ReSound.XPlatform.CommonDataFormatAPI.Models;
using System.Text;
using Common.Tracking;
using ReSound.XPlatform.CloudAgentMobile;

namespace Gandalf.ROS.RFU
{
	public partial class RfuLaunchViewModel : AbstractRfuPageViewModel
    {
        private const string DebugPrefix = "#### RfuLaunchViewModel: ";
        /// <summary>
        /// \d* matches each run of digits and also yields empty matches at non-digit positions, so
        /// every non-digit character works as a separator; GetFirmwareVersion discards the empty
        /// matches.
        /// </summary>
        private static readonly Regex FirmwareRegEx = new Regex(@"\d*");
        /// <summary>
        /// When false, simulation mode builds a single package for the left instrument, or for the
        /// right one if there is no left; when true, it builds one package per present instrument.
        /// </summary>
        private const Boolean SimulateTwoPackages = false;
        private const string RfuDemoId = "c2d63d3e-83cc-4f3e-ab1d-692f9324c72c";
        private ToolbarButtonViewModel startButton;
        /// <summary>
        /// Created once by CreateItemsAsync when updates exist and reused on later reloads; only
        /// ClearFlows sets it back to null.
        /// </summary>
        private RfuFlow flow;
        /// <summary>
        /// Maps an instrument id (HIIDAsString) to its pending update; rebuilt on every load, so an
        /// empty dictionary means no updates were found.
        /// </summary>
        private Dictionary<string, RemoteFirmwareUpdateInfo> dataDictionary = new Dictionary<string, RemoteFirmwareUpdateInfo>();

        public RfuLaunchViewModel()
        {
            // Only the cancel button is added here; install is offered per update by the buttons
            // inside the header items.
            Footer.ButtonList.Add(CreateCancelButton());

            // Placeholder shown until CreateItemsAsync returns, and shown again when the error
            // dialog's retry reloads the page.
            Elements.Reload(new LoadingViewModel() { Message = Strings.RemoteOptimizationRFXDetailsLoadingMessage });
        }

        protected override string LeaveView()
        {
            // Fixed screen name handed back to the base class when the page is left.
            return "RfuLaunchScreen";
        }

        protected override void OnItemsCreated()
        {
            // A badge count of 1 is kept only when updates were listed and a flow exists to
            // install them; the demo and normal counts use separate keys so demo runs don't touch
            // the real badge.
            if (dataDictionary.Count > 0 && flow != null)
            {
                var bm = Mvx.GetSingleton<Classes.BadgeManager>();
                var key = Classes.DemoModeHelper.IsInDemoMode ? "RfuPushDemoCountKey" : "RfuPushCountKey";
                bm.SetCount(1, key);
                bm.Save();
            }
            else 
            {
                // Without updates the start button, if one was set, is removed so no install can
                // start from an empty list.
                ResetRfuNotificationsCount();
                if (startButton != null)
                {
                    Footer.ButtonList.Remove(startButton);
                    startButton = null;
                }
			}
        }

        /// <summary>
        /// Clears only the normal "RfuPushCountKey" count, never the demo key, and saves the badge
        /// state at once.
        /// </summary>
        private static void ResetRfuNotificationsCount()
        {
            var bm = Mvx.GetSingleton<Classes.BadgeManager>();
            bm.SetCount(0, "RfuPushCountKey");
            bm.Save();
        }
            
        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            PageElementViewModel[] result = null;
            try
            {
                var cts = new CancellationTokenSource();
                // The inner load runs with a 60-second limit, and the token source is passed to
                // the helper as well; the same token is checked inside the inner load between
                // steps.
                result = await Classes.CancellationAndTimeoutHelper.Run(CreateItemsAsync(cts.Token), TimeSpan.FromSeconds(60), cts, true);
            }
			catch (Exception networkEx) when (networkEx is NoNetworkException || networkEx is TaskCanceledException)
			{
                // A timeout arrives here as TaskCanceledException, so it is tracked and reported
                // the same way as a missing network.
                RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", "NoNetwork");
                // The short delay before the dialog appears in both of these branches.
                await Task.Delay(200);
                ShowErrorDialog(Strings.ROSExceptionAlertTitleNoNetwork, Strings.ROSExceptionAlertMessageNoNetwork);
			}
            catch (Exception certificateEx) when (certificateEx is RFUCertificateException)
            {
                // The cached flow is discarded before anything else, so the next load rebuilds it
                // instead of reusing flow data tied to the certificate failure.
                ClearFlows();
				var certEx = certificateEx as RFUCertificateException;
				try 
                { 
                    // Reports CertificateError for every used instrument; any failure of this
                    // report is ignored, so the dialog below still appears.
                    await UpdateRfuStatus(certEx.RfuId, RFUStatus.CertificateError, certEx.RfuType); 
                }
                catch (Exception reportFailureEx) { }
                
                RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", "Certificate");
                await Task.Delay(200);
                // allowRetry is false here, so the dialog offers only Close and dismissing it
                // closes the page.
                ShowErrorDialog(Strings.LogManagerDefaultErrorTitle, Strings.RFUInstallationBodyCertificateError, false);
            }
			catch (Exception ex)
            {
                RFUTracker.FirmwareUpdateInstalled("Fail", "Fail", "Unknown");
            	// Unlike the other branches, this one shows the dialog without a delay.
            	ShowErrorDialog(Strings.LogManagerDefaultErrorTitle, Strings.RFUInstallationBodyGeneralError);
            }

            // Every failure path leaves result null, so the page falls back to the
            // current-firmware items behind the dialog.
            return result ?? CreateNoUpdatesFoundItems();
        }

        private async Task<PageElementViewModel[]> CreateItemsAsync(CancellationToken cancelToken)
        {
            if (IsInDemoMode)
            {
                // Demo mode waits one second in place of network time and then builds packages
                // from the local hearing model, not from the cloud.
                await Task.Delay(1000);
                dataDictionary.Clear();
                BuildDemoDataDictionary();
            }
            else
            {
                //GetData
                await BuildDataDictionary();
                // Checked right after the cloud calls so that a timeout fired during them stops
                // the load before a flow is created.
                cancelToken.ThrowIfCancellationRequested();
            }

            // Nothing to update?
            if (dataDictionary.Count < 1)
            {
                // An empty dictionary shows the current firmware per ear instead of update items;
                // OnItemsCreated then clears the badge.
                return CreateNoUpdatesFoundItems();
            }
            else
            {
                // The flow is built only once, so its release notes are those fetched on the first
                // successful load; CreateRfuItems looks up every dataDictionary key in them.
                if (flow == null) flow = await CreateFlow();
                cancelToken.ThrowIfCancellationRequested();
                return await CreateRfuItems(dataDictionary);
			}
        }

        private void ShowErrorDialog(string title, string message, bool allowRetry = true)
        {
            // When the page is no longer visible, no dialog is shown and the page stays as it is.
            if (!IsOnScreen) return;

            // Both commands only set this flag; the dialog's closing callback reads it afterwards
            // to decide between closing the page and reloading.
            bool cancel = false;
            var action = new MvxCommand(() => { cancel = true; });
            var retryAction = new MvxCommand(() => { cancel = false; });

            var buttons = new List<DialogButtonViewModel>
            {
                DialogViewModelInitArguments.CreateDefaultButton(allowRetry ? Strings.CompatibilityButtonCancel : Strings.ToolbarItemClose, action, true),
            };
            if (allowRetry)
            {
                buttons.Add(DialogViewModelInitArguments.CreateDefaultButton(Strings.RemoteOptimizationRFXInstallationRetryButtonText, retryAction, true));
                // The retry button, added last, gets the Button2 style with bold weight so it
                // stands out from the cancel button.
                var fs = SharedThemeManager.LightTheme.FontStyles.Button2;
                fs.Weight = "Bold";
                buttons[buttons.Count - 1].Label.FontStyle = fs;
            }



            DialogViewModel.ShowDialog(title, message, buttons, float.NaN, DialogPlacement.NotSet, null, false, async dlg => {
                // Cancel closes the page; retry shows the loading placeholder again and reruns the
                // whole load, including the error handling in CreateItemsAsync.
                if (cancel) Close(this);
                else
                {
                    Elements.Reload(new LoadingViewModel() { Message = Strings.RemoteOptimizationRFXDetailsLoadingMessage });
                    await LoadDataAsync();
                }

            }, true, GNOrientation.Horizontal);
        }

        private void StartRfuFlow()
        {
            // The launcher link and the flow Id are what the next page receives; the badge is
            // cleared because the user has acted on the update.
            flow.Launcher = this;
            ResetRfuNotificationsCount();
            ShowViewModel<RfuPleaseStayViewModel>(new PageViewModelInitArguments() { FlowId = flow.Id });
        }

        async Task<RfuFlow> CreateFlow()
        {
            // Creates the flow state under a fresh Guid and attaches the same update dictionary
            // that the page lists.
            var r = StateDataManager.StartNew(Guid.NewGuid());
            r.DataDictionary = dataDictionary;

			var releaseNotesDictionary = new Dictionary<string, RFUReleaseNotesDataModel>();
            foreach (var kv in dataDictionary)
            {
                // Release notes are fetched one entry at a time, each awaited before the next, and
                // stored under the same instrument-id key as the update.
                var releaseNotes = await GetReleaseNotes(kv.Value);
                releaseNotesDictionary[kv.Key] = releaseNotes;
			}
            r.ReleaseNotesDictionary = releaseNotesDictionary;

            // The flow is added to the RFU cache and saved before it is returned; ClearFlows
            // empties that cache again.
            ROSCacheHelper.RfuCache.Items.Add(r);
            ROSCacheHelper.RfuCache.Save();
            return r;
        }
            
        PageElementViewModel[] CreateNoUpdatesFoundItems()
        {
            var r = new List<PageElementViewModel>();
            var hiPair = GetHIsForRFU();
            string firmware = string.Empty;
            // True only when both instruments exist and their firmware versions differ; only then
            // are the left and right side labels added.
            var sameFirmware = hiPair.Item1?.FirmwareVersion != hiPair.Item2?.FirmwareVersion && hiPair.Item1 != null && hiPair.Item2 != null;
            foreach (var earInfo in new [] { hiPair.Item1, hiPair.Item2 })
            {
                if (earInfo == null) continue;

                // Skips an ear whose version matches the one just shown. For example, left "1.2"
                // and right "1.2" give one unlabeled block, while "1.2" and "1.3" give two blocks,
                // each with its side label.
                if (earInfo.FirmwareVersion != firmware) 
                {
                    if (sameFirmware) AddSideTextElements(earInfo.EarSide, r);
                    var noUpdates = new RfuDetailsHeaderViewModel(Strings.RFUcurrentFirmwareUpToDateTitle, string.Format(Strings.RFUcurrentFirmwareVersionTitle, GetFirmwareVersion(earInfo.FirmwareVersion)), "menu_firmupdate_s");
                    noUpdates.InstallButton = null;
                    // Empty colour together with the check icon marks the up-to-date state; the
                    // header has no install button.
                    noUpdates.Icon.NormalColor = PelnoDor.Empty;
                    noUpdates.Icon.IconName = "menu_firmupdate_check_s";
                    r.Add(noUpdates);
                    r.Add(new DividerPageElementViewModel() { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 14, IndentationLevel = -1 });
                    firmware = earInfo.FirmwareVersion;
                }
            }
            return r.ToArray();
        }

        async Task<PageElementViewModel[]> CreateRfuItems(Dictionary<string, RemoteFirmwareUpdateInfo> dic)
        {
            var r = new List<PageElementViewModel>();

            // Starts at a value no release note is expected to use, so the first entry is never
            // skipped.
            var marketingInfoId = Int32.MinValue;
            
            var releaseNotesDictionary = flow != null ? flow.ReleaseNotesDictionary : new Dictionary<string, RFUReleaseNotesDataModel>();
            // Counts distinct marketing ids among all release notes: with one shared text the
            // updates are shown without side labels, with more than one each block gets its ear
            // label.
            var uniqueCount = releaseNotesDictionary.Values.Select(x => x.MarketingInfoId).Distinct().Count();
            foreach (var kv in dic)
            {
                // Every key in dic must also be in the release-notes dictionary, or this indexer
                // throws and the load ends in the general error dialog.
                var releaseNotes = releaseNotesDictionary[kv.Key];

                // Only compares with the previous entry, so two updates with the same marketing id
                // collapse into one block only when they come one after the other in dictionary
                // order.
                if (releaseNotes.MarketingInfoId == marketingInfoId) continue; // Show HIs with same marketing info together
                marketingInfoId = releaseNotes.MarketingInfoId;

                var sideText = string.Empty;
                if (uniqueCount > 1) 
                {
                    AddSideTextElements(kv.Value.HearingInstrument.EarSide, r);
                }
                else 
                {
				    r.Add(new DividerPageElementViewModel() { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 35, IndentationLevel = -1 });
                }
                
                var headerItem = new RfuDetailsHeaderViewModel(
                    string.Format(Strings.RFUNewFirmwareUpdateVersionTitle, GetFirmwareVersion(kv.Value.FirmwareVersion)),
                    string.Format(Strings.RFUcurrentFirmwareVersionTitle, GetFirmwareVersion(kv.Value)),
                    "menu_firmupdate_s");
                // Every install button starts the same flow, which carries all listed updates, not
                // only the one in this block.
                headerItem.InstallButton.Click = new MvxCommand(() => StartRfuFlow());

                r.Add(headerItem);

                var msgElement = MessagePageElementViewModel.CreateDefaultWithText(releaseNotes.MarketingInfo);
                var indent = 40F;
                // Indents the release-notes text by 40 on both sides, with a first-line offset of
                // -20.
                msgElement.Message.FontStyle = msgElement.Message.FontStyle.CreateIndentedStyle(indent, indent, -indent / 2);

                PageElementViewModel[] expandedChildren = new PageElementViewModel[]
                {
                    msgElement,
                    new ReceivedPageElementViewModel(null, RosStylingHelper.CreateFormattedDateString(DateTimeOffset.Now), SharedThemeManager.LightTheme.Background)
                };

                r.Add(new ExpandableInfoViewModel { DetailsElements = expandedChildren });

                r.Add(new DividerPageElementViewModel() { BackgroundColor = SharedThemeManager.LightTheme.Background, Height = 14, IndentationLevel = -1 });
            }

            return r.ToArray();
        }

        private RFUReleaseNotesDataModel GetDemoReleaseNotes(Earside side)
		{
			// Demo mode has no cloud notes, so the right ear gets its own text and every other
			// side gets the default one.
			return new RFUReleaseNotesDataModel { MarketingInfo = side == Earside.Right ? Strings.RFUDemoInfoAboutUpdateRight : Strings.RFUDemoInfoAboutUpdate };
        }

        private static PageElementViewModel CreateTopSpaceElement(PelnoDor? background = null) 
        {
            // A full-width spacer 48 high; when no background is given it uses the message title
            // background colour.
            return new DividerPageElementViewModel()
            { 
                BackgroundColor = background ?? RosStylingHelper.MessageTitleBackgroundColor,
                Height = 48,
                IndentationLevel = -1
            };
        }

        private List<RemoteFirmwareUpdateInfo> CreateDemoPackages()
        {
            // Demo packages mirror the instruments of the current hearing system, one package per
            // side with the shared demo id and a fixed target version.
            var m = Mvx.GetSingleton<IHearingModel>();
            var hearingSystem = m.CurrentHearingSystem;

			var demoInfoLeft = hearingSystem.HILeft.ToInfo();
            var demoInfoRight = hearingSystem.HIRight.ToInfo();

			HearingInstrumentDataModel demoLeft = demoInfoLeft.ToHIDataModel();
            HearingInstrumentDataModel demoRight = demoInfoRight.ToHIDataModel();
            
            var r = new List<RemoteFirmwareUpdateInfo>();
            r.Add(CreateDemoFirmwareUpdateModel(demoLeft));
            r.Add(CreateDemoFirmwareUpdateModel(demoRight));
            return r;
        }

        private RemoteFirmwareUpdateInfo CreateDemoFirmwareUpdateModel(HearingInstrumentDataModel hi)
        {
            // A missing instrument gives a null package instead of an exception.
            if (hi == null) return null;

            return new RemoteFirmwareUpdateInfo()
            { 
                HearingInstrument = hi.ToInfo(),
                RfuId = RfuDemoId,
                FirmwareVersion = "675.675.40"
            };
        }

        private RemoteFirmwareUpdateInfo CreateSimulationPackage(HearingInstrumentInfo hi)
        {
            if (hi == null) return null;

            return new RemoteFirmwareUpdateInfo()
            { 
                HearingInstrument = hi,
                RfuId = RfuDemoId,
                FirmwareVersion = "675.675.40",
                UpdateData = GetSimulatedRfuUpdateData(hi),
                RestoreData = GetSimulatedRfuRestoreData(hi)
            };
        }

        private FirmwareUpdateData GetSimulatedRfuUpdateData(HearingInstrumentInfo hi)
		{
			var stream = typeof(Strings).GetTypeInfo().Assembly.GetManifestResourceStream("Resources.L674P674C40_OK.json");

			using (StreamReader sr = new StreamReader(stream))
			{
				return JsonConvert.DeserializeObject<FirmwareUpdateData>(sr.ReadToEnd());
			}
        }

        private FirmwareUpdateData GetSimulatedRfuRestoreData(HearingInstrumentInfo hi)
        {
            return GetSimulatedRfuUpdateData(hi);
        }

        private void BuildDemoDataDictionary()
		{
            var pkgs = CreateDemoPackages();
            foreach (var p in pkgs)
            {
                // Add throws if both demo packages share an instrument id; the dictionary is
                // cleared right before this in CreateItemsAsync.
                dataDictionary.Add(p.HearingInstrument.HIIDAsString, p);
            }
		}

        /// <summary>
        /// Fills dataDictionary with the firmware updates the cloud holds for the registered
        /// instruments, keyed by instrument id like the demo packages. Each update's data is asked
        /// for with its own instrument only, so it lands on the right ear.
        /// </summary>
        private async Task BuildDataDictionary()
        {
            // Cleared first, so instruments that no longer have a pending update drop out of the
            // list.
            dataDictionary.Clear();
            var hiPair = GetHIsForRFU();
            if (RfuInstallation.SimulateRfuInstallation)
            {
                // The simulation path never calls the cloud; each package is stored under its
                // instrument's id, and a later one with the same id overwrites an earlier one.
                foreach (var hi in SimulateTwoPackages ? new[] { hiPair.Item1, hiPair.Item2 } : new[] { hiPair.Item1 ?? hiPair.Item2 })
                    if (hi != null) dataDictionary[hi.HIIDAsString] = CreateSimulationPackage(hi);
                return;
            }

            // Passes the right instrument before the left, and the same order is used for the data
            // and release-notes calls below.
            var statusItems = await CloudManager.GetRfuStatusAsync(hiPair.Item2, hiPair.Item1, CloudManager.MobileDeviceId);
            foreach (var item in statusItems.Where(x => x.RFUType == RemotePackageDataTypeRFU.FirmwareUpdate))
            {
                // Status items are matched to the registered instruments by id; an item for an
                // unregistered or unused instrument is skipped.
                var hi = GetMatchingHi(item.HearingInstrument?.ToInfo()?.HIIDAsString, hiPair.Item1, hiPair.Item2);
                if (hi == null) continue;
                // The data request passes only the matched instrument, placed in the slot for its
                // ear, with null in the other slot.
                dataDictionary[hi.HIIDAsString] = await CloudManager.GetRfuDataAsync(item.RFUID,
                    hi.EarSide == Earside.Right ? hi : null, hi.EarSide == Earside.Left ? hi : null);
            }
        }

        private void ClearFlows()
        {
            // Drops the in-memory flow and every cached flow, then saves the now empty cache.
            flow = null;
            ROSCacheHelper.RfuCache.Items.Clear();
            ROSCacheHelper.RfuCache.Save();
        }

		private HearingInstrumentInfo GetMatchingHi(string id, HearingInstrumentInfo left, HearingInstrumentInfo right)
        {
            // Left is checked first, and a null instrument never matches, unless the id itself is
            // null.
            if (left?.HIIDAsString == id) return left;
            if (right?.HIIDAsString == id) return right;
            return null;
        }

        private HearingInstrumentInfo GetHI(Earside side)
        {
            // Unlike GetHIsForRFU, this reads CurrentRegistrationInfo without a null check, so it
            // needs an active registration.
            var hearingInstrument = (side == Earside.Left) ? CloudManager.CurrentRegistrationInfo.HILeft : CloudManager.CurrentRegistrationInfo.HIRight;
            // An instrument in the NotUsed state counts as absent, the same as in GetHIsForRFU.
            if (hearingInstrument != null && hearingInstrument.State == HearingInstrumentState.NotUsed) return null;
            return hearingInstrument != null ? hearingInstrument.ToInfo() : null;
        }

        private async Task UpdateRfuStatus(string rfuId, RFUStatus status, RemotePackageDataTypeRFU rfuType)
        {
			var left = GetHI(Earside.Left);
			var right = GetHI(Earside.Right);

            // One status record is sent per used instrument, each with an empty target version;
            // the left record is sent before the right.
            if (left != null)
            {
                var rfuStatus = new RemoteFirmwareUpdateDataModel()
                {
                    HearingInstrument = left.ToHIDataModel(),
                    RFUID = rfuId,
                    RFUType = rfuType,
                    Status = status,
                    TargetedFirmwareVersion = ""
                };
                await CloudManager.UpdateRfuStatusAsync(rfuStatus);
            }

            if (right != null)
                        {
                var rfuStatus = new RemoteFirmwareUpdateDataModel()
                {
                    HearingInstrument = right.ToHIDataModel(),
                    RFUID = rfuId,
                    RFUType = rfuType,
                    Status = status,
                    TargetedFirmwareVersion = ""
                };
                await CloudManager.UpdateRfuStatusAsync(rfuStatus);
            }
        }

        private async Task<RFUReleaseNotesDataModel> GetReleaseNotes(RemoteFirmwareUpdateInfo info)
        {
            RFUReleaseNotesDataModel releaseNotes;
            if (IsInDemoMode)
            {
                // Demo notes carry only text, so all demo updates share the same default marketing
                // id and appear as one block without side labels.
                releaseNotes = GetDemoReleaseNotes(info.HearingInstrument.EarSide);
            }
            else
			{
				// Simulate Release Notes
				if (RfuInstallation.SimulateRfuInstallation) 
                {
                    // Simulated notes always use marketing id 1, so every simulated update also
                    // groups into a single block.
                    return new RFUReleaseNotesDataModel()
                    {
                        MarketingInfoId = 1,
						MarketingInfo = "Simulated release notes: Lorem ipsum dolor sit amet, consectetur adipiscing elit. Aenean mollis nisl in vulputate scelerisque. Nulla facilisi. Praesent sed tortor aliquam, placerat lectus eu, mollis libero. Sed viverra lectus velit, eu imperdiet nunc luctus ornare. Phasellus a pharetra nisi. Ut quis mi euismod, accumsan augue in, convallis massa. Maecenas orci nisi, ullamcorper eu orci non, pellentesque sollicitudin ante. Nullam ac rutrum ipsum. In interdum in ipsum ut malesuada. Phasellus at lacus elit. Etiam consectetur rutrum arcu, quis euismod ex vulputate quis."
                    };
                }
                
                try
				{
				    // Get and match release notes for this HI
				    var all = await CloudManager.GetRFUReleaseNotesAsync(info.FirmwareVersion, GetHI(Earside.Right), GetHI(Earside.Left));
                    var hiIdToMatch = info.HearingInstrument.ToHIDataModel().HIID;
                    releaseNotes = all.FirstOrDefault(x => x.HearingInstrument.HIID == hiIdToMatch);
                    if (releaseNotes == null) 
                    {
                        releaseNotes = new RFUReleaseNotesDataModel();
                        // A missing match or any failure below becomes visible placeholder text
                        // instead of failing the page load.
                        releaseNotes.MarketingInfo = "Error: No release notes found";
                    }
                }
                catch (Exception ex)
                {
                    releaseNotes = new RFUReleaseNotesDataModel();
                    releaseNotes.MarketingInfo = $"Error: {ex.Message}";
                }
            }

            return releaseNotes;
        }

        private string GetFirmwareVersion(RemoteFirmwareUpdateInfo updateInfo, bool stripLeadingZeroes = true)
        {
            // Formats the version that is installed now, taken from the instrument, not the
            // update's target version.
            return GetFirmwareVersion(updateInfo.HearingInstrument.FirmwareVersion, stripLeadingZeroes);
        }

		private string GetFirmwareVersion(string fwVersion, bool stripLeadingZeroes = true)
		{
            if (String.IsNullOrWhiteSpace(fwVersion)) return string.Empty;

            var sb = new StringBuilder();

            var q = FirmwareRegEx.Matches(fwVersion).Cast<Match>().
                     Where(m => !String.IsNullOrWhiteSpace(m.Value)).
                     Select(m =>
            {
                // Each digit run loses its leading zeros; a run made only of zeros becomes "0".
                // For example, "0675.0010.40" gives "675.10.40", and "1.000.2" gives "1.0.2".
                if (!stripLeadingZeroes) return m.Value;

                int max = m.Value.Length;
                for (int i = 0; i < max; ++i)
                {
                    if (m.Value[i] == '0') continue;
                    return m.Value.Substring(i);
                }
                return "0";
            });

            
            // Runs are joined with dots whatever separator the input used, so "1-02_3" also
            // becomes "1.2.3".
            return String.Join(".", q);
		}

		private Tuple<HearingInstrumentInfo, HearingInstrumentInfo> GetHIsForRFU()
		{
			HearingInstrumentInfo left = null;
			HearingInstrumentInfo right = null;

			// Without a registration, both sides stay null and the callers treat that as having no
			// instruments.
			if (CloudManager.CurrentRegistrationInfo != null)
			{
				left = CloudManager.CurrentRegistrationInfo.HILeft?.ToInfo();
				right = CloudManager.CurrentRegistrationInfo.HIRight?.ToInfo();
				// An instrument marked NotUsed is dropped even though registration data for it
				// exists.
				if (CloudManager.CurrentRegistrationInfo.HILeft != null
				   && CloudManager.CurrentRegistrationInfo.HILeft.State == HearingInstrumentState.NotUsed) left = null;
				if (CloudManager.CurrentRegistrationInfo.HIRight != null
                    && CloudManager.CurrentRegistrationInfo.HIRight.State == HearingInstrumentState.NotUsed) right = null;
            }

            return new Tuple<HearingInstrumentInfo, HearingInstrumentInfo>(left, right);
		}

        private void AddSideTextElements(Earside side, List<PageElementViewModel> list)
        {
            // Any side other than Left gets the right-ear text.
            var bodyText = side == Earside.Left ? Strings.RFUFirmwareLeftHIBody : Strings.RFUFirmwareRightHIBody;
            // A 15-high spacer in the title colour sets each side label apart from the block above
            // it.
            list.Add(new DividerPageElementViewModel()
            {
                BackgroundColor = RosStylingHelper.MessageTitleBackgroundColor,
                Height = 15,
                IndentationLevel = -1
            });
            list.Add(MessagePageElementViewModel.CreateHeaderWithText(bodyText));
        }
	}
}
