/*
 * Decides whether a nudge tip should be offered by checking its key against the feature settings
 * of the current hearing system. The helper keeps a reference to the model's current hearing
 * system and replaces it each time the model reports a change, so IsItemFeatured consults the
 * system most recently reported.
 */
using Gandalf.Nudging;
using Model;
using Gandalf.Classes;

namespace Gandalf.Helpers
{
    public class FeatureFilterHelper : IFeatureFilterHelper
    {
        private readonly IHearingModel _model;

        /// <summary>
        /// Set once in the constructor and replaced on each CurrentHearingSystemChanged event.
        /// </summary>
        private IHearingSystem HearingSystem;

        public FeatureFilterHelper(IHearingModel model)
        {
            _model = model;
            AttachToHearingSystem(_model.CurrentHearingSystem);

            // The initial system is attached before subscribing, so the field is already set when
            // the first change arrives.
            _model.CurrentHearingSystemChanged += OnCurrentHearingSystemChanged;
        }

        ~FeatureFilterHelper()
        {
            _model.CurrentHearingSystemChanged -= OnCurrentHearingSystemChanged;
        }
        private void OnCurrentHearingSystemChanged(IHearingSystem oldHearingSystem, IHearingSystem newHearingSystem)
        {
            AttachToHearingSystem(newHearingSystem);
        }

        private void AttachToHearingSystem(IHearingSystem newHearingSystem)
        {
            HearingSystem = newHearingSystem;
        }
       
        /// <summary>
        /// Returns false only for the five listed keys whose feature is off, and true for any other
        /// key. For example, "NudgingFunctionalTip1Week5" gives false when Pnr.Mode is not enabled
        /// in any standard-features program.
        /// </summary>
        public bool IsItemFeatured(NudgeInformation item)
        {
            // This key depends on a static checker flag rather than on the hearing system.
            if(item.NudgeKey == "NudgingFunctionalTip1Week10" && Model.HearingInstrumentCheckerJSON.HearingInstrumentCheckerData.RSRDisabled)
            {
                return false;
            }
            else if (item.NudgeKey == "NudgingFunctionalTip1Week8" && !HearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Speech.Focus"))
            {
                return false;
            }
            else if (item.NudgeKey == "NudgingFunctionalTip2Week8" && !HearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Pnr.Mode"))
            {
                return false;
            }
            else if (item.NudgeKey == "NudgingFunctionalTip1Week5" && !HearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("Pnr.Mode"))
            {
                return false;
            }
            else if (item.NudgeKey == "NudgingFunctionalTip1Week6" && !HearingSystem.IsFeatureEnabledForAnyStdFeaturesPrograms("WindNoiseReduction"))
            {
                return false;
            }
            
            return true;
        }
    }
}
