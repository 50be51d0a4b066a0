/*
 * Links the hearing system and the AI assistant manager in both directions. Program-change and
 * mute requests from the assistant are handed to the command manager. Local changes go back to the
 * assistant after short delays, with one DelayedAction per kind of report: program selection, the
 * list of available programs, and the mute state of all connected instruments. Program and volume
 * reports need the manager to also implement IAIAssistantManagerPrograms or
 * IAIAssistantManagerVolume. The mute flag and the last program identifier are reset whenever a
 * hearing system is registered.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Gandalf.Services;

using Model;

namespace Gandalf.Managers.AIAssistantManager
{
    public class AIAssistantController : IAIAssistantController
    {
        #region Fields

        /// <summary>
        /// All bits set means no program has been seen since the hearing system was registered; the
        /// next selection only records a baseline.
        /// </summary>
        private const ulong _programIdentifierUnassigned = 0xffffffffffffffff;

        private readonly IAIAssistantManager _aiAssistantManager;
        private readonly IHearingModel _hearingModel;
        private readonly IProgramManager _programManager;
        private readonly IAIAssistantCommandManager _aiAssistantCommandManager;

        /// <summary>
        /// Last reported mute state of the whole system; it changes only when all connected
        /// instruments agree, so a half-muted pair keeps the old value.
        /// </summary>
        private bool _isMuted;
        /// <summary>
        /// Identifier of the last selected program, built by GetProgramIdentifier, so only real
        /// changes get reported.
        /// </summary>
        private ulong _programIdentifier;

        /// <summary>
        /// Each report kind has its own DelayedAction, so program and mute reports are scheduled
        /// independently.
        /// </summary>
        private DelayedAction _delayedActionProgramChanged = new DelayedAction();
        private DelayedAction _delayedActionProgramsUpdated = new DelayedAction();
        private DelayedAction _delayedActionMuteToggled = new DelayedAction();

        #endregion Fields

        #region Properties

        /// <summary>
        /// Delays before reports are sent; RegisterProgramsUpdated uses TimeSpan.Zero instead when
        /// asked to report immediately.
        /// </summary>
        internal TimeSpan DeferredProgramChanged { get; set; } = TimeSpan.FromSeconds(5);

        internal TimeSpan DeferredProgramsUpdated { get; set; } = TimeSpan.FromSeconds(5);

        internal TimeSpan DeferredMuteToggled { get; set; } = TimeSpan.FromSeconds(2);

        #endregion Properties

        #region Constructor

        public AIAssistantController(
            IAIAssistantManager aiAssistantManager,
            IHearingModel hearingModel,
            IProgramManager programManager,
            IAIAssistantCommandManager aiAssistantCommandManager)
        {
            _aiAssistantManager = aiAssistantManager ?? throw new ArgumentNullException(nameof(aiAssistantManager));
            _hearingModel = hearingModel ?? throw new ArgumentNullException(nameof(hearingModel));
            _programManager = programManager ?? throw new ArgumentNullException(nameof(programManager));
            _aiAssistantCommandManager = aiAssistantCommandManager ?? throw new ArgumentNullException(nameof(aiAssistantCommandManager));

            // Authorization is watched on every manager, but program and volume events are hooked
            // only when the manager implements the matching interface.
            _aiAssistantManager.AuthorizationChanged += _aiAssistantManager_AuthorizationChanged;
            if (_aiAssistantManager is IAIAssistantManagerPrograms aiAssistantProgramsManager)
            {
                aiAssistantProgramsManager.ChangeProgram += AssistantManager_ChangeProgram;
            }
            if (_aiAssistantManager is IAIAssistantManagerVolume aiAssistantVolumeManager)
            {
                aiAssistantVolumeManager.Muted += AssistantManagerVolume_Muted;
            }

            hearingModel.HearingSystemChanged += HearingModel_HearingSystemChanged;
            // The system present at construction is registered the same way as one arriving later
            // through HearingSystemChanged.
            RegisterHearingsystem(hearingModel.CurrentHearingSystem);

            _programManager.ProgramSelectionChanged += ProgramManager_ProgramSelectionChanged;
            _programManager.AvailableProgramCollectionChanged += ProgramManager_AvailableProgramCollectionChanged;
            // Hooks the current collection directly;
            // ProgramManager_AvailableProgramCollectionChanged hooks whatever collection is
            // current at that later time.
            _programManager.AvailableProgramDefinitions.CollectionChanged += ProgramManager_AvailableProgramDefinitions_CollectionChanged;
        }

        #endregion Constructor

        #region IAIAssistantManager

        private void _aiAssistantManager_AuthorizationChanged(object sender, EventArgs e)
        {
            // A change of authorization resends the full program list without delay.
            bool _ = RegisterProgramsUpdated(_programManager.AvailableProgramDefinitions, true);
        }

        #endregion IAIAssistantManager

        #region IAIAssistantControllerManagerPrograms

        private void AssistantManager_ChangeProgram(object sender, ChangeProgramEventArgs e)
        {
            // Assistant requests are only handed to the command manager here, not applied
            // directly.
            _aiAssistantCommandManager.AddCommandChangeProgram
                (e.ProgramIndex,
                 e.ProgramName,
                 e.FavoriteId);
        }

        #endregion IAIAssistantControllerManagerPrograms

        #region IAIAssistantManagerVolume

        private void AssistantManagerVolume_Muted(object sender, MutedEventArgs e)
        {
            _aiAssistantCommandManager.AddCommandMute(e.Muted);
        }

        #endregion IAIAssistantManagerVolume

        #region HearingSystem

        private void HearingModel_HearingSystemChanged(object sender, HearingSystemChangedEventArgs e)
        {
            // The old system's instruments are unhooked before the new ones are hooked, so the old
            // system no longer updates the mute state.
            UnregisterHearingsystem(e.OldSystem);
            RegisterHearingsystem(e.NewSystem);
        }

        #endregion HearingSystem

        #region HearingInstrument

        private void HearingInstrument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Example with two connected instruments: muting the left leaves one unmuted, so
            // nothing happens; muting the right then makes all muted, sets _isMuted and reports
            // after DeferredMuteToggled. Unmuting mirrors this.
            if (e.PropertyName == nameof(IHearingInstrument.MicrophoneVolume))
            {
                if (sender is IHearingInstrument hearingInstrument)
                {
                    if (hearingInstrument.MicrophoneVolume.Muted)
                    {
                        if (!_isMuted)
                        {
                            if (IsHearingSystemMuted(_hearingModel.CurrentHearingSystem))
                            {
                                _isMuted = true;
                                RegisterHearingSystemMuted(_hearingModel.CurrentHearingSystem, immediately: false);
                            }
                        }
                    }
                    else
                    {
                        if (_isMuted)
                        {
                            if (IsHearingSystemUnmuted(_hearingModel.CurrentHearingSystem))
                            {
                                _isMuted = false;
                                RegisterHearingSystemUnmuted(_hearingModel.CurrentHearingSystem, immediately: false);
                            }
                        }
                    }
                }
            }
        }

        #endregion HearingInstrument

        #region ProgramManager

        private void ProgramManager_ProgramSelectionChanged(object sender, EventArgs e)
        {
            // A split program selection is not reported.
            if (_programManager.IsHiInTwoDifferentPrograms())
            {
                // Do nothing
            }
            else
            {
                // Selections made while an instrument is connecting are skipped and leave the
                // baseline unchanged.
                if (_hearingModel.CurrentHearingSystem.AnyConnectingHearingInstruments())
                {
                    return;
                }

                var programInformation = GetAvailableProgramInformation();

                ulong programIdentifier = GetProgramIdentifier(programInformation);

                // The first selection after a hearing system is registered only records the
                // baseline, so registering a system does not by itself produce a report.
                if (_programIdentifier == _programIdentifierUnassigned)
                {
                    _programIdentifier = programIdentifier;
                }
                else
                {
                    if (_programIdentifier != programIdentifier)
                    {
                        _programIdentifier = programIdentifier;

                        // _programIdentifier is updated even when the manager cannot take program
                        // reports; in that case RegisterProgramChanged returns false.
                        var _ = RegisterProgramChanged(programInformation);
                    }
                }
            }
        }

        private void ProgramManager_AvailableProgramCollectionChanged(object sender, EventArgs e)
        {
            // Hooks whatever collection AvailableProgramDefinitions returns now, then reports the
            // list after DeferredProgramsUpdated.
            _programManager.AvailableProgramDefinitions.CollectionChanged += ProgramManager_AvailableProgramDefinitions_CollectionChanged;

            bool _ = RegisterProgramsUpdated(_programManager.AvailableProgramDefinitions, immediately: false);
        }

        private void ProgramManager_AvailableProgramDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Adds or removes made up only of favorites are reported at once. Any other change
            // waits DeferredProgramsUpdated, including Replace, Move and Reset, or a batch holding
            // a non-favorite or null item.
            bool applyImmediately = false;

            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                applyImmediately = e.NewItems.Cast<ProgramInformation>().All(pi => pi?.Favorite != null);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                applyImmediately = e.OldItems.Cast<ProgramInformation>().All(pi => pi?.Favorite != null);
            }

            bool _ = RegisterProgramsUpdated(_programManager.AvailableProgramDefinitions, applyImmediately);
        }

        #endregion ProgramManager

        #region Register

        private async Task<bool> RegisterProgramChanged(ProgramInformation programInformation)
        {
            if (_aiAssistantManager is IAIAssistantManagerPrograms assistantManager)
            {
                // The assistant receives the program information passed in here once the delay
                // ends.
                _delayedActionProgramChanged.ExecuteDeferred(DeferredProgramChanged,
                    async () =>
                    {
                        await assistantManager.RegisterProgramChanged(programInformation);
                    });

                // The flag only says whether the manager takes program reports; the caller
                // discards the task and never awaits the report itself.
                return await Task.FromResult(true);
            }

            return await Task.FromResult(false);
        }

        private bool RegisterProgramsUpdated(IList<ProgramInformation> programInformations, bool immediately)
        {
            if (_aiAssistantManager is IAIAssistantManagerPrograms assistantManager)
            {
                // Zero delay is used for authorization changes, hearing system registration and
                // favorite-only list edits.
                TimeSpan timeSpan = immediately
                    ? TimeSpan.Zero
                    : DeferredProgramsUpdated;

                _delayedActionProgramsUpdated.ExecuteDeferred(timeSpan,
                    async () =>
                    {
                        await assistantManager.RegisterProgramsUpdated(programInformations);
                    });

                return true;
            }

            return false;
        }

        private bool RegisterHearingSystemMuted(IHearingSystem hearingSystem, bool immediately)
        {
            if (_aiAssistantManager is IAIAssistantManagerVolume assistantManager)
            {
                TimeSpan timeSpan = immediately
                    ? System.TimeSpan.Zero
                    : DeferredMuteToggled;

                // The lambda rechecks _isMuted when it runs, so if the system is unmuted again
                // within the delay, the mute report is dropped; the unmute method does the mirror
                // check.
                _delayedActionMuteToggled.ExecuteDelayed(timeSpan,
                    async () =>
                    {
                        if (_isMuted)
                        {
                            await assistantManager.RegisterHearingSystemMuted(hearingSystem);
                        }
                    });

                return true;
            }

            return false;
        }

        private bool RegisterHearingSystemUnmuted(IHearingSystem hearingSystem, bool immediately)
        {
            if (_aiAssistantManager is IAIAssistantManagerVolume assistantManager)
            {
                TimeSpan timeSpan = immediately
                    ? System.TimeSpan.Zero
                    : DeferredMuteToggled;

                _delayedActionMuteToggled.ExecuteDelayed(timeSpan,
                    async () =>
                    {
                        if (!_isMuted)
                        {
                            await assistantManager.RegisterHearingSystemUnmuted(hearingSystem);
                        }
                    });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the program list at once when it is not empty and hooks every instrument,
        /// connected or not. It then takes the current mute state as the starting point, so no
        /// report is sent for that state.
        /// </summary>
        private void RegisterHearingsystem(IHearingSystem hearingSystem)
        {
            if (_programManager.AvailableProgramDefinitions.Any())
            {
                bool _ = RegisterProgramsUpdated(_programManager.AvailableProgramDefinitions, immediately: true);
            }

            foreach (var hearingInstrument in hearingSystem.HearingInstruments)
            {
                hearingInstrument.PropertyChanged += HearingInstrument_PropertyChanged;
            }

            _isMuted = IsHearingSystemMuted(hearingSystem);
            _programIdentifier = _programIdentifierUnassigned;
        }

        private void UnregisterHearingsystem(IHearingSystem hearingSystem)
        {
            foreach (var hearingInstrument in hearingSystem.HearingInstruments)
            {
                hearingInstrument.PropertyChanged -= HearingInstrument_PropertyChanged;
            }
        }

        /// <summary>
        /// True only when at least one instrument is connected and all connected ones are muted;
        /// with none connected, this and IsHearingSystemUnmuted both return false, so neither
        /// transition happens.
        /// </summary>
        private bool IsHearingSystemMuted(IHearingSystem hearingSystem)
        {
            var hearingInstruments = hearingSystem.GetConnectedHearingInstruments();

            if (!hearingInstruments.Any())
            {
                return false;
            }

            return hearingInstruments.All(hi => hi.MicrophoneVolume.Muted);
        }

        private bool IsHearingSystemUnmuted(IHearingSystem hearingSystem)
        {
            var hearingInstruments = hearingSystem.GetConnectedHearingInstruments();

            if (!hearingInstruments.Any())
            {
                return false;
            }

            return hearingInstruments.All(hi => !hi.MicrophoneVolume.Muted);
        }

        /// <summary>
        /// Only the MonauralRight configuration uses the right side; every other configuration uses
        /// the left.
        /// </summary>
        private ProgramInformation GetAvailableProgramInformation()
        {
            var hearingSystemConfiguration = _hearingModel.CurrentHearingSystem.GetHearingSystemConfiguration();

            return (hearingSystemConfiguration == HearingSystemConfiguration.MonauralRight)
                ? _programManager.AvailableProgramInformationRight
                : _programManager.AvailableProgramInformationLeft;
        }

        /// <summary>
        /// Packs the index above bit 16 and the favorite id plus one into the low bits, so a
        /// favorite with id 0 differs from no favorite; index 3 with favorite id 2 gives (3
        /// &lt;&lt; 16) | 3 = 196611, and without a favorite it gives 196608.
        /// </summary>
        private ulong GetProgramIdentifier(ProgramInformation programInformation)
        {
            ulong programIndex = programInformation.Index;
            ulong favoriteId = 0;

            if (programInformation.Favorite != null)
            {
                favoriteId = (ulong)programInformation.Favorite.Id + 1;
            }

            ulong programIdentifier = (programIndex << 16) | favoriteId;

            return programIdentifier;
        }

        #endregion Register
    }
}
