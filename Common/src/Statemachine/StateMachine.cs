/*
 * Models a hierarchical state machine and runs instances of it. The model is built once by
 * chaining CreateState, CreatePseudoState, To, When, Effect, Entry and Exit. Each
 * StateMachineInstance carries only its current state, a step counter and a terminated flag.
 * Evaluate searches the current state and then each enclosing state for the one transition whose
 * guard accepts the message, and passes it to Traverse. Traverse exits states up to the deepest
 * state that holds both ends, runs the effects, enters states down to the target, then follows
 * completion or initial transitions, recursing as needed. Actions may call back into Evaluate or
 * Initialise; the step counter lets an outer Traverse notice this and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Statemachine.Model
{
    /// <summary>
    /// An Initial pseudo state is passed straight through by its guardless transition. Reaching
    /// either other kind ends the run, and Traverse treats the two alike.
    /// </summary>
    public enum PseudoStateKind
    {
        Initial,
        Final,
        Terminate
    }

    /// <summary>
    /// The kind matters only when the target is the source itself. An Internal self-transition runs
    /// just its effects, while an External one exits and re-enters the source.
    /// </summary>
    public enum TransitionKind
    {
        External,
        Internal
    }

    /// <summary>
    /// The state of one run of a state machine: its innermost active state, or that it has ended.
    /// </summary>
    public abstract class StateMachineInstance<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        /// <summary>
        /// Never the machine itself, because leaving a top-level state sets this to null. It is
        /// also null before the first Initialise and after the run has ended.
        /// </summary>
        internal State<TInstance> Current { get; set; }

        /// <summary>
        /// Initialise and each state-changing Traverse increment this; Traverse compares it after
        /// entry actions to detect that one of them moved the instance on.
        /// </summary>
        internal int Steps { get; set; }

        public bool IsTerminated { get; internal set; }
    }

    /// <summary>
    /// A node of the state machine that transitions start from and lead to.
    /// </summary>
    public abstract class Vertex<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        /// <summary>
        /// Kept in the order To created them. The first guardless one is taken on completion, or
        /// when leaving an initial pseudo state.
        /// </summary>
        internal readonly List<Transition<TInstance>> Transitions = new List<Transition<TInstance>>();

        internal Vertex(string name, State<TInstance> parent)
        {
            Name = name;
            Parent = parent;
        }

        public string Name { get; private set; }

        internal State<TInstance> Parent { get; private set; }

        /// <summary>
        /// A null target makes a transition that only runs its effects.
        /// </summary>
        public Transition<TInstance> To(Vertex<TInstance> target = null, TransitionKind kind = TransitionKind.External)
        {
            var transition = new Transition<TInstance>(this, target, kind);
            Transitions.Add(transition);
            return transition;
        }

        /// <summary>
        /// Builds the root-first path ending at this vertex. For example, A1 inside A inside
        /// machine M yields [M, A, A1].
        /// </summary>
        internal IEnumerable<Vertex<TInstance>> Ancestry()
        {
            var path = new List<Vertex<TInstance>>();
            for (Vertex<TInstance> v = this; v != null; v = v.Parent)
                path.Insert(0, v);
            return path;
        }
    }

    public class PseudoState<TInstance> : Vertex<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        internal PseudoState(string name, PseudoStateKind kind, State<TInstance> parent) : base(name, parent)
        {
            Kind = kind;
        }

        public PseudoStateKind Kind { get; private set; }
    }

    /// <summary>
    /// A state with entry and exit actions; states created inside it are its substates.
    /// </summary>
    public class State<TInstance> : Vertex<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        /// <summary>
        /// EnterInitial uses the first Initial pseudo state in this list, so the order of creation
        /// matters.
        /// </summary>
        internal readonly List<Vertex<TInstance>> Children = new List<Vertex<TInstance>>();
        internal readonly List<Action<TInstance>> EntryActions = new List<Action<TInstance>>();
        internal readonly List<Action<TInstance>> ExitActions = new List<Action<TInstance>>();

        internal State(string name, State<TInstance> parent) : base(name, parent)
        {
        }

        public State<TInstance> Entry(Action<TInstance> action)
        {
            EntryActions.Add(action);
            return this;
        }

        public State<TInstance> Exit(Action<TInstance> action)
        {
            ExitActions.Add(action);
            return this;
        }

        public State<TInstance> CreateState(string name)
        {
            var state = new State<TInstance>(name, this);
            Children.Add(state);
            return state;
        }

        public PseudoState<TInstance> CreatePseudoState(string name, PseudoStateKind kind = PseudoStateKind.Initial)
        {
            var state = new PseudoState<TInstance>(name, kind, this);
            Children.Add(state);
            return state;
        }
    }

    /// <summary>
    /// A transition fires for a message its guard accepts; one without a guard fires as soon as
    /// its source is entered.
    /// </summary>
    public class Transition<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        private readonly List<Action<TInstance>> effects = new List<Action<TInstance>>();

        internal Transition(Vertex<TInstance> source, Vertex<TInstance> target, TransitionKind kind)
        {
            Source = source;
            Target = target;
            Kind = kind;
        }

        internal Vertex<TInstance> Source { get; private set; }

        internal Vertex<TInstance> Target { get; private set; }

        internal TransitionKind Kind { get; private set; }

        /// <summary>
        /// A null guard marks a completion transition, which Evaluate never offers a message to.
        /// Each call to When replaces the previous guard.
        /// </summary>
        internal Func<object, TInstance, bool> Guard { get; private set; }

        public Transition<TInstance> When(Func<string, bool> guard)
        {
            return When<string>(guard);
        }

        public Transition<TInstance> When(Func<string, TInstance, bool> guard)
        {
            return When<string>(guard);
        }

        public Transition<TInstance> When<TMessage>(Func<TMessage, bool> guard)
        {
            return When<TMessage>((message, instance) => guard(message));
        }

        public Transition<TInstance> When<TMessage>(Func<TMessage, TInstance, bool> guard)
        {
            // A message of another type, or a null message, fails the type test and is rejected
            // without calling the guard.
            Guard = (message, instance) => message is TMessage && guard((TMessage)message, instance);
            return this;
        }

        public Transition<TInstance> Effect(Action<TInstance> effect)
        {
            effects.Add(effect);
            return this;
        }

        internal void RunEffects(TInstance instance)
        {
            foreach (var effect in effects)
                effect(instance);
        }
    }

    /// <summary>
    /// A hierarchical state machine. Its model is built once; each instance passed to
    /// Initialise and Evaluate keeps its own active state. Messages are offered to the innermost
    /// active state first and then to its enclosing states.
    /// </summary>
    public class StateMachine<TInstance> : State<TInstance> where TInstance : StateMachineInstance<TInstance>
    {
        public StateMachine(string name) : base(name, null)
        {
        }

        /// <summary>
        /// Starts the instance afresh from the machine's initial pseudo state.
        /// </summary>
        public void Initialise(TInstance instance, bool autoInitialise = true)
        {
            // States that were active are dropped without running their exit actions. The Steps
            // increment also halts any Traverse still in progress.
            instance.Current = null;
            instance.IsTerminated = false;
            instance.Steps++;
            EnterInitial(this, instance);
        }

        /// <summary>
        /// Offers the message to the instance; true when a transition fired. An instance that was
        /// never initialised is started first when autoInitialise is set.
        /// </summary>
        public bool Evaluate(TInstance instance, object message, bool autoInitialise = false)
        {
            // Starts only an instance with no current state that has not ended. An ended instance
            // stays ended and returns false for every message.
            if (instance.Current == null && !instance.IsTerminated && autoInitialise)
                Initialise(instance);
            if (instance.IsTerminated)
                return false;
            for (var state = instance.Current; state != null; state = state.Parent)
            {
                // Guardless transitions never compete here. Inner states are searched first, so a
                // substate's transition hides an enclosing state's transition for the same
                // message.
                var enabled = state.Transitions.Where(t => t.Guard != null && t.Guard(message, instance)).ToList();
                if (enabled.Count > 1)
                    throw new InvalidOperationException("More than one transition from " + state.Name + " accepts the message " + message);
                if (enabled.Count == 1)
                {
                    Traverse(enabled[0], instance);
                    return true;
                }
            }
            return false;
        }

        private void EnterInitial(State<TInstance> state, TInstance instance)
        {
            // Without an Initial pseudo state, or a guardless transition from it, the instance
            // simply stays where it is.
            var initial = state.Children.OfType<PseudoState<TInstance>>().FirstOrDefault(p => p.Kind == PseudoStateKind.Initial);
            var transition = initial?.Transitions.FirstOrDefault(t => t.Guard == null);
            if (transition != null)
                Traverse(transition, instance);
        }

        private void Traverse(Transition<TInstance> transition, TInstance instance)
        {
            var target = transition.Target;
            // Effect-only case: no exit or entry actions run, and Steps is left unchanged.
            if (target == null || (transition.Kind == TransitionKind.Internal && target == transition.Source))
            {
                transition.RunEffects(instance);
                return;
            }

            var from = transition.Source.Ancestry().ToList();
            var to = target.Ancestry().ToList();
            int common = 0;
            // The loop stops one short of the shorter path, so an end is never part of the shared
            // prefix. From A1 in [M, A, A1] to B1 in [M, B, B1], common becomes 1. A
            // self-transition on S in [M, A, S] gets common 2, so S is exited and re-entered.
            while (common < from.Count - 1 && common < to.Count - 1 && from[common] == to[common])
                common++;

            int step = ++instance.Steps;
            // Leave the active states up to the one that contains both ends.
            while (instance.Current != null && instance.Current.Ancestry().Count() > common)
            {
                var leaving = instance.Current;
                // Exits start from the innermost active state, not from the source, so a
                // transition on an enclosing state also leaves its substates. From A1 to B1, A1
                // and then A are exited, ending at null.
                instance.Current = leaving.Parent == this ? null : leaving.Parent;
                foreach (var action in leaving.ExitActions)
                    action(instance);
            }
            transition.RunEffects(instance);

            // Enters outermost first, for example B and then B1. At least the target always
            // remains in this list.
            foreach (var vertex in to.Skip(common))
            {
                var state = vertex as State<TInstance>;
                if (state == null)
                {
                    var pseudo = (PseudoState<TInstance>)vertex;
                    // An initial pseudo state continues through its first guardless transition and
                    // throws if it has none.
                    if (pseudo.Kind == PseudoStateKind.Initial)
                        Traverse(pseudo.Transitions.First(t => t.Guard == null), instance);
                    else
                    {
                        instance.Current = null;
                        instance.IsTerminated = true;
                    }
                    return;
                }
                instance.Current = state;
                foreach (var action in state.EntryActions)
                    action(instance);
                // An entry action that fired a transition of its own has moved the instance on.
                if (instance.Steps != step)
                    return;
            }

            // Only a state target reaches this point, since pseudo state targets return above. A
            // guardless transition on the state is taken at once; otherwise its own initial pseudo
            // state picks a substate.
            var entered = (State<TInstance>)target;
            var completion = entered.Transitions.FirstOrDefault(t => t.Guard == null);
            if (completion != null)
                Traverse(completion, instance);
            else
                EnterInitial(entered, instance);
        }
    }
}
