/*
 * Tests three shared services from Common: the Singleton registry of manager factories, the nested
 * StateMachine, and LogManager's routing of messages to presenters. Each test builds small local
 * fakes and asserts on what they record: a manager, a factory that logs each creation, a run
 * instance with an action log, and a presenter that keeps each line it shows. The assembly
 * attribute turns off xUnit parallel runs for the whole test assembly, because these tests reset
 * and refill static registries such as Singleton and Mvx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.ErrorHandling;
using Common.Statemachine.Model;
using Common.Tracking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gandalf.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Does nothing, so created instances can only be told apart by reference.
        /// </summary>
        class Made : IManager
        {
            public void OnManagerSystemReady() { }
            public void OnManagerSystemShutdown() { }
        }

        /// <summary>
        /// Eager factory that appends its Name to the shared Log on each CreateInstance, so the log
        /// records the order of creation.
        /// </summary>
        class Factory : IManagerFactory
        {
            public List<string> Log;
            public string Name;
            public List<Type> Dependencies { get; set; }
            public ManagerInitializationMode InitializationMode => ManagerInitializationMode.Eager;
            public Task<IManager> CreateInstance() { Log.Add(Name); return Task.FromResult<IManager>(new Made()); }
        }

        [Fact]
        public async Task SingletonCreatesOnceAfterItsDependencies()
        {
            // Clears registrations left by other tests; the test clears them again when it ends.
            Singleton.Reset();
            var log = new List<string>();
            // Made is registered before the IManager it depends on, yet the expected log has the
            // dependency created first, so creation follows dependencies rather than registration
            // order.
            Singleton.Set<Made>(new Factory { Log = log, Name = "made", Dependencies = new List<Type> { typeof(IManager) } });
            Singleton.Set<IManager>(new Factory { Log = log, Name = "dependency" });
            var first = await Singleton.Get<Made>();
            // The second Get returns the cached instance without calling the factory, which is why
            // the log holds only two names.
            Assert.Same(first, await Singleton.Get<Made>());
            Assert.Equal(new[] { "dependency", "made" }, log);
            // Installed types come back in registration order, not creation order.
            Assert.Equal(new[] { typeof(Made), typeof(IManager) }, Singleton.ManagerTypesInstalled);
            // Setting a factory again for an installed type replaces the instance.
            Singleton.Set<Made>(new LazySingletonFactory(() => new Made()));
            Assert.NotSame(first, Singleton.GetSingleton<Made>());
            // Reading a type that was never set gives null instead of throwing.
            Assert.Null(Singleton.GetSingleton<ITracker>());
            Singleton.Reset();
        }

        /// <summary>
        /// Carries the action log and the guard flag read by the transition into "second".
        /// </summary>
        class Run : StateMachineInstance<Run>
        {
            public List<string> Log = new List<string>();
            public bool Ready;
        }

        [Fact]
        public void StateMachineRunsActionsInOrderAndBubblesMessages()
        {
            var sm = new StateMachine<Run>("test");
            var initial = sm.CreatePseudoState("initial", PseudoStateKind.Initial);
            var end = sm.CreatePseudoState("end", PseudoStateKind.Terminate);
            // busy is a composite state, and first and second are its substates, so entering first
            // also enters busy.
            var busy = sm.CreateState("busy").Entry(r => r.Log.Add("in busy")).Exit(r => r.Log.Add("out busy"));
            var first = busy.CreateState("first").Entry(r => r.Log.Add("in first")).Exit(r => r.Log.Add("out first"));
            var second = busy.CreateState("second").Entry(r => r.Log.Add("in second"));
            var done = sm.CreateState("done").Entry(r => r.Log.Add("in done"));
            initial.To(first);
            // The guard needs both the event "next" and Ready; the effect runs after first's exit
            // and before second's entry.
            first.To(second).When((evt, r) => evt == "next" && r.Ready).Effect(r => r.Log.Add("effect"));
            // This transition is declared on the parent, so "stop" raised while in second is taken
            // from busy; second has no exit action, so the log shows only "out busy".
            busy.To(done, TransitionKind.Internal).When<string>(evt => evt == "stop");
            done.To(end);
            var run = new Run();
            sm.Initialise(run, true);
            // The guard fails, so Evaluate reports false and logs nothing.
            Assert.False(sm.Evaluate(run, "next"));
            run.Ready = true;
            Assert.True(sm.Evaluate(run, "next"));
            Assert.True(sm.Evaluate(run, "stop"));
            // done goes to the Terminate pseudo-state without an event, so "stop" ends the run.
            Assert.True(run.IsTerminated);
            // A terminated run rejects every further event.
            Assert.False(sm.Evaluate(run, "next"));
            Assert.Equal(new[] { "in busy", "in first", "out first", "effect", "in second", "out busy", "in done" }, run.Log);
        }

        class Presenter : IMessagePresenter
        {
            public List<string> Shown = new List<string>();
            public void PresentMessage(MessageLevel level, string title, string message, IEnumerable<IResponseOption> responseOptions)
            {
                // When the options are null the count is null, and it prints as empty text, which
                // is why the special line ends in a space.
                Shown.Add(level + " " + title + " " + message + " " + responseOptions?.Count());
            }
        }

        [Fact]
        public void LogManagerPresentsThroughTheRightPresenter()
        {
            var byDefault = new Presenter();
            var special = new Presenter();
            var lm = new LogManager(byDefault);
            // With no presenter given, the default presenter is used. The expected line shows
            // level Warn, title "Error", the exception text and one option, none of which come
            // from the arguments passed here.
            lm.PresentException(new Exception("boom"), MessageLevel.Information, LogSource.Cloud);
            // A presenter passed to the call replaces the default one for that call only.
            lm.PresentMessage(MessageLevel.Error, LogSource.Cloud, "t", "m", null, special);
            Assert.Equal(new[] { "Warn Error boom 1" }, byDefault.Shown);
            Assert.Equal(new[] { "Error t m " }, special.Shown);
            // Expects no exception when there is no default presenter.
            new LogManager(null).PresentMessage(MessageLevel.Information, LogSource.File, "t", "m");
        }
    }
}
