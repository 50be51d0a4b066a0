/*
 * Runs a fixed, ordered list of startup rules each time it is asked. Each pass skips rules that
 * are hidden in demo mode and IExecuteOnce rules already run. It executes every matching rule in
 * order and stops at the first one whose Continue is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gandalf.Managers.StartupManager.Rules;
using Model;
using MvvmCross.Platform;

namespace Gandalf.Managers.StartupManager
{
    public class StartupManager : IStartupManager
    {
        private readonly IHearingModel _hearingModel;
        /// <summary>
        /// List order is priority order. The rules are built through the IoC container when this
        /// manager is constructed.
        /// </summary>
        private readonly List<IRule> Rules = new List<IRule>
        {
            Mvx.IocConstruct<TermsRule>(),
            Mvx.IocConstruct<WhatsNewScreenRule>(),
            Mvx.IocConstruct<TermsAcceptedEntryFlowRule>(),
            Mvx.IocConstruct<MainScreenRule>(),
            Mvx.IocConstruct<WhatsNewDialogRule>(),
            Mvx.IocConstruct<ConsentRule>(),
            Mvx.IocConstruct<NotificationPermissionRule>(),
            Mvx.IocConstruct<AIAssistantRule>(),
            Mvx.IocConstruct<FinderLocationRule>()
        };

        public StartupManager(IHearingModel hearingModel)
        {
            _hearingModel = hearingModel;
        }

        public void ShowNextViewIfRequired()
        {
            // Fire-and-forget: the task is discarded, so its exceptions are not observed here.
            var _ = ShowNextViewIfRequiredAsync();
        }

        public async Task ShowNextViewIfRequiredAsync()
        {
            foreach (var rule in Rules)
            {
                if (_hearingModel.DemoMode && !rule.ShowInDemoMode)
                {
                    continue;
                }

                var executeOnce = rule as IExecuteOnce;
                // IsExecuted is set only after Execute completes, so such a rule is skipped on
                // later passes of this instance.
                if (executeOnce?.IsExecuted == true)
                {
                    continue;
                }

                if (rule.IsMatch)
                {
                    await rule.Execute();

                    if (executeOnce != null)
                    {
                        executeOnce.IsExecuted = true;
                    }
                    // For example, if TermsRule matches and its Continue is false, the pass ends
                    // there and later rules wait for the next call.
                    if (!rule.Continue)
                    {
                        break;
                    }
                }
            }
        }

        public TRule GetRule<TRule>() where TRule : IRule
        {
            // Returns the first rule of the requested type, or default when none is in the list.
            return this.Rules.OfType<TRule>().FirstOrDefault();
        }
    }
}
