/*
 * Asks three yes/no pre-flight questions, each tied to one RSRPreflightResult flag. Continuing
 * requires every item to be selected. The continue button asks GetNextViewModelType for its
 * target: any yes leads to ContactDispenserViewModel, and all no leads to DefineProblemViewModel.
 * Just before navigating, the flags of the yes answers are combined into
 * StateData.PreflightResult, which the contact page reads.
 */
using System;
using System.Threading.Tasks;

namespace Gandalf.ROS.RSR
{
    using Gandalf.NavigationFlow;
    using Gandalf.ROS.Common;
    using Gandalf.ViewModels.Common;
    using Gandalf.ViewModels.Common.Pages;
    using System.Collections.Generic;
    using System.Linq;

    [NavigationFlow]
    public class PreFlightViewModel : RsrPageViewModel
    {
        public PreFlightViewModel()
        {
            Footer.AddButton(CreateCancelButton(Alignment.Right));
            Footer.AddButton(CreateGoToPreviousButton(Alignment.Left));
            Footer.AddButton(CreateDynamicContinueButton(GetNextViewModelType));
            // The strategy gets a delegate, not a list, so it reads PageElements each time it
            // checks. The questions only exist after CreateItemsAsync runs.
            NavigationStrategy = new AllItemsSelectedStrategy(() => PageElements);

            WizardStatusViewModel.ShowView = true;
        }

        /// <summary>
        /// Keeps only the yes/no elements of this flag type whose answer is true. Headers fail the
        /// cast, and null or false answers are skipped. The filter runs again on each enumeration.
        /// </summary>
        IEnumerable<YesNoPageElementViewModel<RSRPreflightResult>> YesAnswers
        {
            get
            {
                foreach (var element in PageElements)
                {
                    var yesNo = element as YesNoPageElementViewModel<RSRPreflightResult>;
                    if (yesNo?.SelectedAnswer == true)
                    {
                        yield return yesNo;
                    }
                }
            }
        }

        Type GetNextViewModelType()
        {
            // A single yes answer is enough to send the user to the contact page.
            if (YesAnswers.Any())
            {
                return typeof(ContactDispenserViewModel);
            }

            return typeof(DefineProblemViewModel);
        }

        protected override void NavigationWillOccur()
        {
            // Resetting to None first drops flags left over from an earlier visit to this page.
            // For example, yes to the second and third questions gives HearingAidsAreFaulty |
            // HearingAidsDoNotFit, and the contact page then shows its device alert once.
            StateData.PreflightResult = RSRPreflightResult.None;
            foreach (var answer in YesAnswers)
            {
                StateData.PreflightResult |= answer.Value;
            }
        }

        protected override string LeaveView()
        {
            return "BeforeWeBegin";
        }

        protected override async Task<PageElementViewModel[]> CreateItemsAsync()
        {
            // The array is built on the thread pool. Every question starts at false, so continuing
            // without changing any answer leads to DefineProblemViewModel. Only the first question
            // sets ShowLabels.
            return await Task.Run(() => new PageElementViewModel[]
            {
                MessagePageElementViewModel.CreateCaptionHeaderWithText(string.Empty),
                MessagePageElementViewModel.CreateCaptionHeaderWithText(Resources.Strings.ROSNewRsrLabelBeforeWeBeginTitle),
                MessagePageElementViewModel.CreateHeaderMessageWithText(Resources.Strings.ROSNewRsrLabelBeforeWeBeginMessage),
                new YesNoPageElementViewModel<RSRPreflightResult>(Resources.Strings.ROSNewRsrLabelHearingNotChanged, RSRPreflightResult.HearingHasChanged)
                {
                    ShowLabels = true,
                    SelectedAnswer = false,
                },
                new YesNoPageElementViewModel<RSRPreflightResult>(Resources.Strings.ROSNewRsrLabelHearingAidsNotBroken, RSRPreflightResult.HearingAidsAreFaulty)
                {
                    SelectedAnswer = false,
                },
                new YesNoPageElementViewModel<RSRPreflightResult>(Resources.Strings.ROSNewRsrLabelHearingAidsFitInEars, RSRPreflightResult.HearingAidsDoNotFit)
                {
                    SelectedAnswer = false,
                },
            });
        }
    }
}
