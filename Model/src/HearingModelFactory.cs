/*
 * Captures the HearingModel constructor arguments so the manager framework can build the model
 * through CreateInstance, declaring eager initialisation and no dependency list.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Model
{
    public class HearingModelFactory : IManagerFactory
    {
        /// <summary>
        /// The initial true is always overwritten by the constructor.
        /// </summary>
        private bool runningInDevice = true;
        private bool runningOnDroid;
        private string demoModeConfigurationJSON;

        private GetDemoModeProgramName getDemoModeProgramName;
        private ICreator<HearingInstrumentCheckerBase> hearingInstrumentCheckerFactory;
        public HearingModelFactory(bool runningInDevice, bool runningOnDroid, string demoModeConfigurationJSON, GetDemoModeProgramName getDemoModeProgramName, ICreator<HearingInstrumentCheckerBase> hearingInstrumentCheckerFactory) {
            this.runningInDevice = runningInDevice;
            this.runningOnDroid = runningOnDroid;
            this.demoModeConfigurationJSON = demoModeConfigurationJSON;
            this.getDemoModeProgramName = getDemoModeProgramName;
            this.hearingInstrumentCheckerFactory = hearingInstrumentCheckerFactory;
        }

        public Task<IManager> CreateInstance()
        {
            // Builds a new HearingModel synchronously on each call and wraps it in an already
            // completed task; the HearingModel constructor itself blocks on the log manager.
            return Task.FromResult<IManager>(new HearingModel(this.runningInDevice, this.runningOnDroid, demoModeConfigurationJSON, getDemoModeProgramName, hearingInstrumentCheckerFactory));
        }

        public List<System.Type> Dependencies { get { return null; } }
        public ManagerInitializationMode InitializationMode { get { return ManagerInitializationMode.Eager; } }
    }
}
