/*
 * Defines the building blocks of the flow state machines. These are class-based enums that carry a
 * raw value and a display name, a view-model base with Cleanup and TearDown hooks, and
 * RootStateMachine. RootStateMachine routes each event to HandleEvent and then cleans up the
 * source model. A transition records the new state, tears down the old model and opens the view
 * model for that state through the injected invoker, passing a parameter id from ParameterCache.
 */
using System;
using MvvmCross.Core.ViewModels;
using Gandalf.ViewModels.EntryFlow;

namespace Gandalf.ViewModels
{
    /// <summary>
    /// Derived classes add more states through the protected constructor.
    /// </summary>
    public class FlowStateEnum : Enum
    {
        public static readonly FlowStateEnum Start = new FlowStateEnum(0, "Start");
        public static readonly FlowStateEnum End = new FlowStateEnum(1, "End");
        protected FlowStateEnum(int rawValue, string displayValue) : base(rawValue, displayValue)
        {
        }
    }

    public class FlowEventEnum : Enum
    {
        public static readonly FlowEventEnum Initialize = new FlowEventEnum(0, "Initialize");
        public static readonly FlowEventEnum Terminate = new FlowEventEnum(1, "Terminate");

        protected FlowEventEnum(int rawValue, string displayValue) : base(rawValue, displayValue)
        {
        }
    }


    public abstract class StateMachineViewModel : MvxViewModel
    {
        public abstract void Cleanup();
        public abstract void TearDown();

        protected virtual void OnInit()
        {
        }
    }

    /// <summary>
    /// Within this namespace, Enum refers to the class at the end of this file, not System.Enum.
    /// </summary>
    public abstract class RootStateMachine : IStateMachine<FlowStateEnum, FlowEventEnum>
    {
        private Action<Type, object> modelInvoker;
        protected ParameterCache parameterCache;
        protected FlowStateEnum currentState;

        protected Model.IConnectionManager ConnectionManager { get; set; }

        public FlowStateEnum CurrentState => currentState;

        /// <summary>
        /// Initialize and the Initialize event are dispatched from this constructor. Derived
        /// overrides therefore run before the derived constructor body, and must not rely on fields
        /// set there.
        /// </summary>
        public RootStateMachine(Action<Type, object> modelInvoker, StateMachineViewModel model, FlowStateEnum currentState, Model.IConnectionManager connectionManager)
        {
            this.modelInvoker = modelInvoker;
            this.currentState = currentState;
            ConnectionManager = connectionManager;

            Initialize();
            OnEvent(FlowEventEnum.Initialize, model);
        }

        protected abstract void Initialize();

        /// <summary>
        /// Cleanup runs after HandleEvent even when a transition has already torn the model down; a
        /// null source model skips it.
        /// </summary>
        public void OnEvent(FlowEventEnum evnt, StateMachineViewModel sourceModel)
        {
            HandleEvent(evnt, sourceModel);
            sourceModel?.Cleanup();
        }

        public virtual void HandleEvent(FlowEventEnum evnt, StateMachineViewModel sourceModel)
        {
        }

        public virtual Type SupportingModelTypeForState(FlowStateEnum state)
        {
            return null;
        }

        public virtual void ShowViewModelForState(FlowStateEnum state)
        {
            // A null supporting type means the state has no view, and nothing is shown.
            var ModelType = SupportingModelTypeForState(state);
            if (ModelType != null)
            {
                // The parameter cache is fetched synchronously, so it is set before the parameter
                // is stored and errors reach the caller of OnEvent.
                parameterCache = global::Common.Singleton.GetSingleton<ParameterCache>();
                string parameter = parameterCache.storeParameter(this);
                // The anonymous object's parameterId property carries the cache key to the new
                // view model's Init(string parameterId).
                modelInvoker(ModelType, new { parameterId = parameter });
            }
        }

        protected void PerformTransition(FlowStateEnum src, FlowStateEnum dest, FlowEventEnum evnt, StateMachineViewModel model)
        {
            // The state is updated before the old model is torn down and before the next view
            // model is shown.
            currentState = dest;
            model?.TearDown();
            ShowViewModelForState(dest);
        }

        protected void PerformTransition(FlowStateEnum src, FlowStateEnum dest, FlowEventEnum evnt, StateMachineViewModel model, Action action)
        {
            PerformTransition(src, dest, evnt, model);
            // The extra action runs only after the new view model has been requested.
            action();
        }
    }

    /// <summary>
    /// A simple base for class-based enums; ToString returns the display name.
    /// </summary>
    public class Enum
    {
        public int rawValue { get; protected set; }
        public string displayValue { get; protected set; }

        protected Enum(int rawValue, string displayValue)
        {
            this.rawValue = rawValue;
            this.displayValue = displayValue;
        }

        public override string ToString()
        {
            return displayValue;
        }
    }

}
