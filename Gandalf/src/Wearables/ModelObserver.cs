/*
 * Mirrors the hearing model to a wearable device. The class subscribes to user settings, the
 * hearing model, the current hearing system's two instruments, the program manager and the
 * connection manager. On each relevant change it builds a Message through a ModelMapper and
 * submits it through deviceManager.ConnectionManager as a complete or partial model. The
 * constructor resolves its services synchronously and seeds cached setting values, so only later
 * differences produce messages. It then attaches to the program manager and to the hearing system,
 * which sends a complete model at once. Program-level subscriptions to feature values and smart
 * adjustments are kept for one program index at a time, by detaching before reattaching.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Platform;
using Model;
using Gandalf.Home.SmartAdjust;
using Persistence;

namespace Gandalf.Wearables
{
    public class ModelObserver
    {   
        #region Private member variables
        /// <summary>
        /// Its ConnectionManager is read at every send, so each message goes through whatever
        /// connection manager the device manager holds at that moment.
        /// </summary>
        private IDeviceManager deviceManager;
        /// <summary>
        /// Only used to create empty messages that the mapper then fills with keys.
        /// </summary>
        private IDeviceProtocol deviceProtocol;
        private IHearingModel hearingModel;
        /// <summary>
        /// The system whose left and right instruments are currently subscribed; it is replaced
        /// when the hearing model reports a new current system.
        /// </summary>
        private IHearingSystem hearingSystem;
        private ISmartAdjustmentManager smartManager;
        private IPersistenceManager persistenceManager;
        private ProgramManager programManager;
        private IConnectionManager connectionManager;
        #endregion

        #region Constructor

        public ModelObserver()
        {
            // Each singleton task is waited on in turn, so construction blocks until all four
            // services resolve. A faulted task makes Wait throw an AggregateException, which
            // aborts construction.
            Task<IDeviceManager> deviceManagerTask = Common.Singleton.Get<IDeviceManager>();
            deviceManagerTask.Wait();
            deviceManager = deviceManagerTask.Result;

            Task<IDeviceProtocol> deviceProtocolTask = Common.Singleton.Get<IDeviceProtocol>();
            deviceProtocolTask.Wait();
            deviceProtocol = deviceProtocolTask.Result;

            Task<IPersistenceManager> persistenceManagerTask = Common.Singleton.Get<IPersistenceManager>();
            persistenceManagerTask.Wait();
            persistenceManager = persistenceManagerTask.Result;

            Task<IConnectionManager> connectionManagerTask = Common.Singleton.Get<IConnectionManager>();
            connectionManagerTask.Wait();
            connectionManager = connectionManagerTask.Result;

            // Subscribed first. The handler refreshes program subscriptions whenever the idle
            // status is anything other than OkCompleteSystem.
            connectionManager.DiscoverStateChanged += this.OnConnectionManagerDiscoverStateChanged;

            // The cached values are what OnUserSettingChanged compares against. A missing crown
            // preference is stored as true and cached as true.
            entryFlowCompletedCachedValue = ( persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed") );
            watchSettingsDigitalCrownCachedValue = (persistenceManager.GetUserSettingAsBoolNullable("crown_adjustment_preference"));
            if (!watchSettingsDigitalCrownCachedValue.HasValue)
            {
                watchSettingsDigitalCrownCachedValue = true;
                persistenceManager.SetUserSetting("crown_adjustment_preference", true);
            }
            watchSettingsHapticFeedbackCachedValue = persistenceManager.GetUserSettingAsBoolNullable("haptic_feedback_preference");
            watchSettingsHapticFeedbackCachedValue = false;
            persistenceManager.SetUserSetting("haptic_feedback_preference", false);
            watchSettingsSoundEnhancerCachedValue = persistenceManager.GetUserSettingAsBoolNullable("sound_enhancer_preference");
            // A missing sound enhancer preference is written back as false, so later reads return
            // a value instead of null.
            if (!watchSettingsSoundEnhancerCachedValue.HasValue)
            {
                watchSettingsSoundEnhancerCachedValue = false;
                persistenceManager.SetUserSetting("sound_enhancer_preference", false);
            }

            // Subscribed only after the defaults above are written, so those SetUserSetting calls
            // cannot reach this instance's handler.
            persistenceManager.OnUserSettingChanged += OnUserSettingChanged;

            // The hearing model and smart manager come from MvvmCross singletons, unlike the
            // services above, which come from Common.Singleton tasks.
            hearingModel = Mvx.GetSingleton<IHearingModel>();
            hearingModel.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
            hearingModel.PropertyChanged += OnHearingModelPropertyChanged;

            smartManager = Mvx.GetSingleton<ISmartAdjustmentManager>();

            // programManager is set here, and OnCurrentHearingSystemChanged reads it.
            // AttachToHearingSystem then subscribes the current instruments and submits the first
            // complete model.
            AttachToProgramManager();
            AttachToHearingSystem(hearingModel.CurrentHearingSystem);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// This flag gates only OnHearingInstrumentPropertyChanged. Settings, program and
        /// hearing-model messages are sent regardless of it.
        /// </summary>
        public void EnableUpdateNotifications()
        {
            sendUpdateNotifications = true;
        }
        public void DisableUpdateNotifications()
        {
            sendUpdateNotifications = false;
        }

        #endregion

        #region Private methods

        private bool sendUpdateNotifications = true;

        /// <summary>
        /// These initial values are overwritten in the constructor before any handler can read
        /// them.
        /// </summary>
        private bool entryFlowCompletedCachedValue = false;
        private bool? watchSettingsDigitalCrownCachedValue = true;
        private bool? watchSettingsHapticFeedbackCachedValue = false;
        private bool? watchSettingsSoundEnhancerCachedValue = false;

        /// <summary>
        /// preferenceName is ignored. All four settings are reread, and one partial model message
        /// is sent for each setting that differs from its cache, after the cache is updated. For
        /// example, if only the crown preference flips from true to false, exactly one
        /// SettingsCrownUsed message is submitted.
        /// </summary>
        private void OnUserSettingChanged(string preferenceName) {
            bool entryFlowCompleted = persistenceManager.GetUserSettingAsBool("settings.entry.flow.completed");
            if (entryFlowCompleted != entryFlowCompletedCachedValue)
            {
                entryFlowCompletedCachedValue = entryFlowCompleted;
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.EntryFlowCompleted);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
            // The comparison is between nullable values, so a preference that disappears (null)
            // counts as a change from a stored true or false and is sent.
            bool? watchSettingsDigitalCrown = persistenceManager.GetUserSettingAsBoolNullable("crown_adjustment_preference");
            if (watchSettingsDigitalCrown != watchSettingsDigitalCrownCachedValue)
            {
                watchSettingsDigitalCrownCachedValue = watchSettingsDigitalCrown;
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.SettingsCrownUsed);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
            bool? watchSettingsHapticFeedback = persistenceManager.GetUserSettingAsBoolNullable("haptic_feedback_preference");
            if (watchSettingsHapticFeedback != watchSettingsHapticFeedbackCachedValue)
            {
                watchSettingsHapticFeedbackCachedValue = watchSettingsHapticFeedback;
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.SettingsCrownHapticFeedback);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
            bool? watchSettingsSoundEnhancer = persistenceManager.GetUserSettingAsBoolNullable("sound_enhancer_preference");
            if (watchSettingsSoundEnhancer != watchSettingsSoundEnhancerCachedValue)
            {
                watchSettingsSoundEnhancerCachedValue = watchSettingsSoundEnhancer;
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.SettingsShowSoundEnhancer);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
        }

        /// <summary>
        /// Moves the instrument subscriptions from the old system to the new one.
        /// AttachToHearingSystem submits a complete model for the new system. The selected
        /// program's handlers are then attached, and a further complete model is submitted.
        /// </summary>
        private void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            // Detaching must come first and must be given the system that was attached, or the old
            // instruments keep raising OnHearingInstrumentPropertyChanged.
            DetachFromHearingSystem(oldHearingSystem);
            AttachToHearingSystem(newHearingSystem);
            ProgramIndex? indexOfSelectedProgram = programManager.GetCurrentSelectedProgramIndex();
            if (indexOfSelectedProgram.HasValue)
                AttachToProgramWithIndex((int)indexOfSelectedProgram);

            ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
            Message message = modelMapper.BuildCompleteModelMessage();
            deviceManager.ConnectionManager.SubmitMessage(message, MessageType.CompleteModel);
        }

        private void OnHearingModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only DemoMode changes produce a message; other hearing-model properties are ignored
            // here.
            if (e.PropertyName == "DemoMode") {
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.DemoMode);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
        }

        /// <summary>
        /// Detaches before attaching, so the selected program's handlers are not added twice.
        /// Removing a handler that was never added has no effect for standard events. Nothing
        /// happens when no program is selected.
        /// </summary>
        public void AttachToCurrentProgram()
        {
            ProgramIndex? indexOfSelectedProgram = programManager.GetCurrentSelectedProgramIndex();

            if (indexOfSelectedProgram.HasValue)
            {
                DetachFromProgramWithIndex((int)indexOfSelectedProgram);
                AttachToProgramWithIndex((int)indexOfSelectedProgram);
            }
        }

        #endregion

        #region Hearing system

        /// <summary>
        /// Dereferences HILeft and HIRight, so both must be non-null. The complete model is
        /// submitted right after subscribing.
        /// </summary>
        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            hearingSystem = newHearingSystem;
            hearingSystem.HILeft.PropertyChanged += OnHearingInstrumentPropertyChanged;
            hearingSystem.HIRight.PropertyChanged += OnHearingInstrumentPropertyChanged;

            ModelMapper modelMapper = new ModelMapper(hearingSystem);
            Message message = modelMapper.BuildCompleteModelMessage();
            deviceManager.ConnectionManager.SubmitMessage(message, MessageType.CompleteModel);
        }

        private void DetachFromHearingSystem(IHearingSystem oldHearingSystem)
        {
            oldHearingSystem.HILeft.PropertyChanged -= OnHearingInstrumentPropertyChanged;
            oldHearingSystem.HIRight.PropertyChanged -= OnHearingInstrumentPropertyChanged;
        }

        private void OnConnectionManagerDiscoverStateChanged(ConnectionManagerDiscoverState discoverState,
            ConnectionManagerDiscoverIdleStatus discoverIdleStatus)
        {
            // discoverState is not read; only the idle status decides whether program
            // subscriptions are refreshed.
            if (discoverIdleStatus != ConnectionManagerDiscoverIdleStatus.OkCompleteSystem)
            {
                AttachToCurrentProgram();
            }
        }

        #endregion // Hearing system

        #region Programs

        private void AttachToProgramWithIndex(int programIndex)
        {
            // -1 means no program. The handlers attach to the program at this index on the
            // connected instrument, and to the smart adjustment for that index and the program's
            // environment number.
            if (programIndex != -1)
            {
                IHearingInstrument leftHearingInstrument = hearingSystem.GetConnectedHearingInstrument();
                if (CheckHIAndProgramIndex(leftHearingInstrument, programIndex))
                {
                    IProgram program = leftHearingInstrument.AllPrograms[programIndex];
                    program.CurrentFeatureValuesChanged += OnProgramCurrentFeatureValuesChanged;
                    // The environment id is cast to int for the smart-adjustment lookup.
                    // DetachFromProgramWithIndex repeats the same lookup, so both must yield the
                    // same objects for removal to take effect.
                    int environmentNumber = (int)program.UnifiedEnvironmentId;
                    SmartAdjustments smartOnEnvironment = smartManager.GetAdjustmentFromEnvironment(programIndex,environmentNumber);
                    smartOnEnvironment.PropertyChanged += OnSmartAdjustmentPropertyChanged;
                }
            }
        }

        private void DetachFromProgramWithIndex(int programIndex)
        {
            // Recomputes the program and the smart adjustment from current state rather than
            // remembering what was attached.
            if (programIndex != -1)
            {
                IHearingInstrument leftHearingInstrument = hearingSystem.GetConnectedHearingInstrument();
                if (CheckHIAndProgramIndex(leftHearingInstrument, programIndex))
                    {
                    IProgram program = leftHearingInstrument.AllPrograms[programIndex];
                    program.CurrentFeatureValuesChanged -= OnProgramCurrentFeatureValuesChanged;
                    int environmentNumber = (int)program.UnifiedEnvironmentId;
                    SmartAdjustments smartOnEnvironment = smartManager.GetAdjustmentFromEnvironment(programIndex,environmentNumber);
                    smartOnEnvironment.PropertyChanged -= OnSmartAdjustmentPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Requires a non-empty program list and programIndex below Count; with 4 programs
        /// indexes 0 to 3 pass.
        /// </summary>
        private bool CheckHIAndProgramIndex(IHearingInstrument hearingInstrument, int programIndex) {
            bool returnValue = false; 
            if (hearingInstrument != null && hearingInstrument.AllPrograms != null)
                if (hearingInstrument.AllPrograms.Count > 0 && programIndex < hearingInstrument.AllPrograms.Count)
                    returnValue = true;
            return returnValue;
        }

        private void OnSmartAdjustmentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only SelectedDefinition changes are sent. The message holds the paired instrument's
            // selected program under ProgramSmartAdjustmentSelection, plus the six gain and
            // feature values, as one partial model.
            if (e.PropertyName == "SelectedDefinition")
            {
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                IHearingInstrument pairedHearingInstrument = hearingSystem.GetPairedHearingInstrument();
                IProgram program = pairedHearingInstrument.GetSelectedProgram();
                Message message = modelMapper.BuildPartialProgramMessageForKey(ModelKey.ProgramSmartAdjustmentSelection,program);
                CreateGainAndFeatureValuesPackage(modelMapper, message);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
        }


        private void OnProgramCurrentFeatureValuesChanged()
        {
            // Starts from an empty protocol message, so only the six gain and feature values are
            // sent. Nothing is sent when no program is selected.
            IProgram program = programManager.GetCurrentSelectedProgram();
            if (program != null)
            {
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                Message message = deviceProtocol.CreateMessage();
                CreateGainAndFeatureValuesPackage(modelMapper, message);
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
        }

        private void CreateGainAndFeatureValuesPackage(ModelMapper modelMapper,Message modelMessage)
        {
            // Appends six keys to the given message in a fixed order. A null mapper or message
            // leaves it unchanged.
            if (modelMapper == null || modelMessage == null)
                return;
            modelMapper.BuildPartialModelMessageForKey(ModelKey.Treble,modelMessage);
            modelMapper.BuildPartialModelMessageForKey(ModelKey.Bass,modelMessage);
            modelMapper.BuildPartialModelMessageForKey(ModelKey.SpeechFocus,modelMessage);
            modelMapper.BuildPartialModelMessageForKey(ModelKey.NoiseReduction,modelMessage);
            modelMapper.BuildPartialModelMessageForKey(ModelKey.WindFilter,modelMessage);
            modelMapper.BuildPartialModelMessageForKey(ModelKey.StreamerAttenuationMuted,modelMessage);
        }


        #endregion // Programs

        #region Program manager

        private void AttachToProgramManager()
        {
            programManager = Mvx.GetSingleton<ProgramManager>();
            // The collection handler is subscribed on the current AvailableProgramDefinitions
            // object. OnAvailableProgramsCollectionChanged moves it when that collection changes.
            programManager.AvailableProgramCollectionChanged += OnAvailableProgramsCollectionChanged;
            programManager.AvailableProgramDefinitions.CollectionChanged += OnProgramsCollectionChanged;
            programManager.ProgramSelectionChanged += OnProgramChanged;
        }

        /// <summary>
        /// int.MinValue marks that nothing has been sent yet. Program indexes are ushort values and
        /// can never equal it, so the first OnProgramChanged always sends both selection keys.
        /// </summary>
        private int CurrentlySelectedLeftProgramIndex = int.MinValue;
        private int CurrentlySelectedRightProgramIndex = int.MinValue;
        private int CurrentlySelectedFavoriteId = int.MinValue;

        private void OnProgramChanged(object sender, System.EventArgs e)
        {
            bool writeToHearingSystem = true;
            // Writing is on by default. Only WriteToHearingInstrumentEventArgs can turn it off,
            // and any other args type is treated as a write.
            if (e != null && (e as WriteToHearingInstrumentEventArgs) != null    )
                writeToHearingSystem = (e as WriteToHearingInstrumentEventArgs).WriteToHearingInstrument;
            // Skipped when writing is off, the list is null or empty, or either available position
            // is at or beyond the list's Count.
            if (writeToHearingSystem && programManager.AvailableProgramDefinitions != null &&
                programManager.AvailableProgramDefinitions.Count > 0 &&
                programManager.AvailableIndexLeft < programManager.AvailableProgramDefinitions.Count &&
                programManager.AvailableIndexRight < programManager.AvailableProgramDefinitions.Count)             {
                if (programManager.GetCurrentSelectedProgramIndex().HasValue)
                {
                }
                ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                // These are the definitions' own Index values, not their positions in
                // AvailableProgramDefinitions.
                ushort newLeftIndex = programManager.AvailableProgramDefinitions[programManager.AvailableIndexLeft].Index;
                ushort newRightIndex = programManager.AvailableProgramDefinitions[programManager.AvailableIndexRight].Index;
                Message message = deviceProtocol.CreateMessage();
                if (newLeftIndex != CurrentlySelectedLeftProgramIndex ||
                    newRightIndex != CurrentlySelectedRightProgramIndex)
                {
                    // Program-level handlers are kept only while both sides share one non-negative
                    // index. For example, moving from left 2, right 2 to left 3, right 3 detaches
                    // index 2 and attaches index 3. With left 2, right 3 nothing is attached
                    // afterwards.
                    if (CurrentlySelectedLeftProgramIndex == CurrentlySelectedRightProgramIndex &&
                        CurrentlySelectedLeftProgramIndex >= 0)
                    {
                        DetachFromProgramWithIndex(CurrentlySelectedLeftProgramIndex);
                    }
                    // The selection keys and the gain and feature values go into the same message,
                    // so the device receives the new programs and their settings together.
                    modelMapper.BuildPartialModelMessageForKey(ModelKey.SelectedProgramIndex0, message);
                    CurrentlySelectedLeftProgramIndex = newLeftIndex;
                    modelMapper.BuildPartialModelMessageForKey(ModelKey.SelectedProgramIndex1, message);
                    CurrentlySelectedRightProgramIndex = newRightIndex;
                    CreateGainAndFeatureValuesPackage(modelMapper,message);
                    if (CurrentlySelectedLeftProgramIndex == CurrentlySelectedRightProgramIndex && CurrentlySelectedLeftProgramIndex >= 0)
                    {
                        AttachToProgramWithIndex(CurrentlySelectedLeftProgramIndex);
                    }
                }
                // -1 means no favorite. On a change, the previously sent favorite (when it was a
                // real id) and the new one are both added under FavoriteIsSelected.
                int currentFavorite = (programManager.Favorite == null ? -1 : programManager.Favorite.Id);
                if (currentFavorite != CurrentlySelectedFavoriteId)
                {
                    if (CurrentlySelectedFavoriteId != -1 && CurrentlySelectedFavoriteId != int.MinValue)
                        modelMapper.BuildPartialFavoriteMessageForKey(ModelKey.FavoriteIsSelected, CurrentlySelectedFavoriteId, message);
                    if (currentFavorite != -1)
                        modelMapper.BuildPartialFavoriteMessageForKey(ModelKey.FavoriteIsSelected, currentFavorite, message);
                    CurrentlySelectedFavoriteId = currentFavorite;
                }
                // With no favorite, an entry for id 0 is added on every call, not only when the
                // favorite changes.
                if (currentFavorite == -1)
                    modelMapper.BuildPartialFavoriteMessageForKey(ModelKey.FavoriteIsSelected, 0, message);
                // Submitted even when neither indexes nor favorite changed, in which case the
                // message holds only what CreateMessage produced.
                deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);
            }
        }

        private void OnAvailableProgramsCollectionChanged(object sender, System.EventArgs e)
        {
            // AvailableProgramDefinitions is read again here. After the collection object changes,
            // the handler is added to the current object. When the object is unchanged, removing
            // first keeps a single subscription.
            programManager.AvailableProgramDefinitions.CollectionChanged -= OnProgramsCollectionChanged;
            programManager.AvailableProgramDefinitions.CollectionChanged += OnProgramsCollectionChanged;
        }
        private void OnProgramsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any change to the program list resends the complete model rather than a partial one.
            ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
            Message message = modelMapper.BuildCompleteModelMessage();
            deviceManager.ConnectionManager.SubmitMessage(message, MessageType.CompleteModel);
        }
        #endregion

        #region Event handling

        private void OnHearingInstrumentPropertyChanged(object sender,System.ComponentModel.PropertyChangedEventArgs arguments)
        {
            // When update notifications are disabled, every instrument property change is dropped,
            // not queued.
            if (!sendUpdateNotifications)
                return;
            // The sender is cast with as, so a sender that is not a HearingInstrument becomes
            // null. Only the BatteryChargerState and Info cases dereference it. Property names
            // without a case are ignored.
            HearingInstrument hearingInstrument = sender as HearingInstrument;
            switch (arguments.PropertyName)
            {
                case "State":

                    ModelMapper modelMapper = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message message = modelMapper.BuildPartialModelMessageForKey(ModelKey.InError);
                    modelMapper.BuildPartialModelMessageForKey(ModelKey.Connecting, message);
                    deviceManager.ConnectionManager.SubmitMessage(message, MessageType.PartialModel);

                    // Program subscriptions are refreshed once at least one instrument is
                    // connected, after the error and connecting state has been sent.
                    if (hearingSystem.HearingSystemFullyConnected() || hearingSystem.AnyConnectedHearingInstruments() )
                    {
                        AttachToCurrentProgram();
                    }
                   break;

                case "MicrophoneVolume":
                    ModelMapper modelMapperMicAtt = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageMicAtt = modelMapperMicAtt.BuildPartialModelMessageForKey(ModelKey.MicrophoneAttenuation);
                    modelMapperMicAtt.BuildPartialModelMessageForKey(ModelKey.MicrophoneAttenuationMuted, messageMicAtt);
                    deviceManager.ConnectionManager.SubmitMessage(messageMicAtt, MessageType.PartialModel);
                    break;

                case "DeviceVolume":
                    ModelMapper modelMapperStreamerAtt = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageStreamerAtt = modelMapperStreamerAtt.BuildPartialModelMessageForKey(ModelKey.StreamerAttenuation);
                    modelMapperStreamerAtt.BuildPartialModelMessageForKey(ModelKey.StreamerAttenuationMuted, messageStreamerAtt);
                    deviceManager.ConnectionManager.SubmitMessage(messageStreamerAtt, MessageType.PartialModel);
                    break;

                case "BatteryLevel":
                    ModelMapper modelMapperBatLevel = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageBatLevel = modelMapperBatLevel.BuildPartialModelMessageForKey(ModelKey.BatteryLow);
                    modelMapperBatLevel.BuildPartialModelMessageForKey(ModelKey.BatteryLevelLeft, messageBatLevel);
                    modelMapperBatLevel.BuildPartialModelMessageForKey(ModelKey.BatteryLevelRight, messageBatLevel);
                    deviceManager.ConnectionManager.SubmitMessage(messageBatLevel, MessageType.PartialModel);
                    break;

                case "BatteryChargerState":
                    ModelMapper modelMapperBatChargerState = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageBatChargerState;
                    // Only the side that raised the event is reported: left maps to the left key,
                    // and any other side to the right key.
                    if (hearingInstrument.Side == HearingInstrumentSide.Left)
                        messageBatChargerState = modelMapperBatChargerState.BuildPartialModelMessageForKey(ModelKey.BatteryChargerStateLeft);
                    else
                        messageBatChargerState = modelMapperBatChargerState.BuildPartialModelMessageForKey(ModelKey.BatteryChargerStateRight);
                    deviceManager.ConnectionManager.SubmitMessage(messageBatChargerState, MessageType.PartialModel);
                    break;

                case "GainInfo":
                    ModelMapper modelMapperGainInfo = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageGainInfo = modelMapperGainInfo.BuildPartialModelMessageForKey(ModelKey.Bass);
                    modelMapperGainInfo.BuildPartialModelMessageForKey(ModelKey.Treble, messageGainInfo);
                    deviceManager.ConnectionManager.SubmitMessage(messageGainInfo, MessageType.PartialModel);
                    break;

                case "Info":
                    ModelMapper modelMapperInfo = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageInfo;
                    if (hearingInstrument.Side == HearingInstrumentSide.Left)
                        messageInfo = modelMapperInfo.BuildPartialModelMessageForKey(ModelKey.ProductInfoPlatformLeft);
                    else
                        messageInfo = modelMapperInfo.BuildPartialModelMessageForKey(ModelKey.ProductInfoPlatformRight);

                    deviceManager.ConnectionManager.SubmitMessage(messageInfo, MessageType.PartialModel);
                    break;

                case "MixInState":
                    ModelMapper modelMapperMixInState = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageMixInState = modelMapperMixInState.BuildPartialModelMessageForKey(ModelKey.MixInStateIndex0);
                    modelMapperMixInState.BuildPartialModelMessageForKey(ModelKey.MixInStateIndex1, messageMixInState);
                    modelMapperMixInState.BuildPartialModelMessageForKey(ModelKey.InCall, messageMixInState);
                    modelMapperMixInState.BuildPartialModelMessageForKey(ModelKey.DeviceIsVisible, messageMixInState);
                    modelMapperMixInState.BuildPartialModelMessageForKey(ModelKey.Programs, messageMixInState);
                    // Program subscriptions are refreshed before the mix-in message is submitted.
                    AttachToCurrentProgram();
                    deviceManager.ConnectionManager.SubmitMessage(messageMixInState, MessageType.PartialModel);
                    break;

                case "IsStreamingAudio":
                    ModelMapper modelMapperIsStreaming = new ModelMapper(hearingModel.CurrentHearingSystem);
                    Message messageIsStreaming = modelMapperIsStreaming.BuildPartialModelMessageForKey(ModelKey.DeviceIsVisible);
                    deviceManager.ConnectionManager.SubmitMessage(messageIsStreaming, MessageType.PartialModel);
                    break;
            }
        }
        #endregion //Event handling
    }
}
