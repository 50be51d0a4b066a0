/*
 * Builds wizard status headers holding a given number of step view models, all sharing one icon
 * name.
 */
using System;
using System.Collections.Generic;
using MvvmCross.Core.ViewModels;
using Gandalf.ROS.Common;

namespace Gandalf.ViewModels.Common.Factories
{
    public static class WizardStatusViewModelFactory
    {
        public static WizardStatusViewModel Create(int numberOfSteps, string iconName = "progress_1", bool showProgressBar = true)
        {
            return Create<WizardStatusViewModel, WizardStepViewModel>(numberOfSteps, iconName, showProgressBar);
        }

        public static Consent.ConsentHeaderWizardViewModel CreateConsent(int numberOfSteps, string iconName = "icon_dot_outlined_box_xs", bool showProgressBar = true)
        {
            return Create<Consent.ConsentHeaderWizardViewModel, Consent.ConsentWizardStepViewModel>(numberOfSteps, iconName, showProgressBar);
        }

        /// <summary>
        /// Both types are built through reflection, so TStepDefinition needs a constructor taking
        /// the icon string and TWizardType one taking a step list and a bool. For example,
        /// numberOfSteps 3 with "progress_1" yields three steps, each given "progress_1"; zero or
        /// less yields an empty list.
        /// </summary>
        public static TWizardType Create<TWizardType, TStepDefinition>(int numberOfSteps, string iconName, bool showProgressBar = true) 
			where TWizardType : WizardStatusViewModel
			where TStepDefinition : WizardStepViewModel       
        {
            var steps = new List<WizardStepViewModel>();

            for (var i = 0; i < numberOfSteps; i++)
            {
                steps.Add((TStepDefinition)Activator.CreateInstance(typeof(TStepDefinition), iconName));
            }

            return (TWizardType)Activator.CreateInstance(typeof(TWizardType), steps, showProgressBar);
        }
    }
}
