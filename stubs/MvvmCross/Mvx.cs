// Stands in for MvvmCross 5's static Mvx (MvvmCross.Platform) and its simple IoC container:
// types and singletons registered by interface or class (the last registration of a type wins),
// lazy singletons built on first resolve, and IocConstruct, which builds a class through the
// public constructor with the most parameters that it can all fill (registered types, else the
// parameter's default value). Resolving a type that is not registered throws. Reset empties the
// container and the MvxSingleton instances so a host or a test can start afresh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MvvmCross.Platform.Core;
using MvvmCross.Platform.Platform;

namespace MvvmCross.Platform
{
    public class MvxIoCResolveException : Exception
    {
        public MvxIoCResolveException(string message) : base(message) { }
    }

    public static class Mvx
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, Func<object>> Resolvers = new Dictionary<Type, Func<object>>();

        /// <summary>Forgets every registration and every MvxSingleton instance.</summary>
        public static void Reset()
        {
            lock (Sync) Resolvers.Clear();
            MvxSingleton.ClearAllSingletons();
        }

        private static void Register(Type type, Func<object> resolver)
        {
            lock (Sync) Resolvers[type] = resolver;
        }

        /// <summary>Each resolve builds a new TType.</summary>
        public static void RegisterType<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => Register(typeof(TInterface), () => IocConstruct(typeof(TType)));

        public static void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
            => RegisterSingleton(typeof(TInterface), (object)theObject);

        public static void RegisterSingleton(Type type, object theObject) => Register(type, () => theObject);

        /// <summary>The constructor runs once, on the first resolve.</summary>
        public static void RegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class
            => RegisterSingleton(typeof(TInterface), () => (object)constructor());

        public static void RegisterSingleton(Type type, Func<object> constructor) => Register(type, new LazySingleton(type, constructor).Get);

        public static void LazyConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
            => RegisterSingleton<TInterface>(() => IocConstruct<TType>());

        public static void LazyConstructAndRegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class
            => RegisterSingleton(constructor);

        public static TInterface ConstructAndRegisterSingleton<TInterface, TType>() where TInterface : class where TType : class, TInterface
        {
            TInterface instance = IocConstruct<TType>();
            RegisterSingleton(instance);
            return instance;
        }

        public static bool CanResolve<T>() where T : class => CanResolve(typeof(T));

        public static bool CanResolve(Type type)
        {
            lock (Sync) return Resolvers.ContainsKey(type);
        }

        public static T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public static T GetSingleton<T>() where T : class => Resolve<T>();

        public static object Resolve(Type type)
        {
            Func<object> resolver;
            lock (Sync) Resolvers.TryGetValue(type, out resolver);
            if (resolver == null)
                throw new MvxIoCResolveException("Mvx: " + type.FullName + " is not registered");
            return resolver();
        }

        public static bool TryResolve<T>(out T resolved) where T : class
        {
            resolved = CanResolve<T>() ? Resolve<T>() : null;
            return resolved != null;
        }

        public static T IocConstruct<T>() where T : class => (T)IocConstruct(typeof(T));

        public static object IocConstruct(Type type)
        {
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = constructor.GetParameters();
                if (!parameters.All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                    continue;
                var args = parameters.Select(p => CanResolve(p.ParameterType) ? Resolve(p.ParameterType) : p.DefaultValue).ToArray();
                return Invoke(() => constructor.Invoke(args));
            }
            throw new MvxIoCResolveException("Mvx: no public constructor of " + type.FullName + " has parameters that can all be resolved");
        }

        public static void Trace(MvxTraceLevel level, string message, params object[] args) => MvxTrace.Trace(level, message, args);

        /// <summary>Runs a reflection call and rethrows what the called code threw.</summary>
        internal static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private sealed class LazySingleton
        {
            private readonly Type type;
            private Func<object> constructor;
            private object instance;
            private bool building;

            public LazySingleton(Type type, Func<object> constructor)
            {
                this.type = type;
                this.constructor = constructor;
            }

            /// <summary>A constructor that throws is tried again on the next resolve.</summary>
            public object Get()
            {
                lock (this)
                {
                    if (constructor == null)
                        return instance;
                    if (building)
                        throw new MvxIoCResolveException("Mvx: circular dependency while building " + type.FullName);
                    building = true;
                    try
                    {
                        instance = constructor();
                        constructor = null;
                        return instance;
                    }
                    finally
                    {
                        building = false;
                    }
                }
            }
        }
    }
}

namespace MvvmCross.Platform.Core
{
    public interface IMvxMainThreadDispatcher
    {
        bool RequestMainThreadAction(Action action, bool maskExceptions = true);
    }

    /// <summary>Every MvxSingleton built, so that Mvx.Reset can clear their Instance.</summary>
    public abstract class MvxSingleton
    {
        private static readonly List<Action> Clearers = new List<Action>();

        protected static void AddClearer(Action clear)
        {
            lock (Clearers) Clearers.Add(clear);
        }

        public static void ClearAllSingletons()
        {
            Action[] clearers;
            lock (Clearers)
            {
                clearers = Clearers.ToArray();
                Clearers.Clear();
            }
            foreach (var clear in clearers)
                clear();
        }
    }

    /// <summary>A derived class's constructor makes the new object the Instance.</summary>
    public abstract class MvxSingleton<TInterface> : MvxSingleton where TInterface : class
    {
        public static TInterface Instance { get; private set; }

        protected MvxSingleton()
        {
            Instance = this as TInterface;
            AddClearer(() => Instance = null);
        }
    }

    /// <summary>
    /// Base of the host's dispatcher: building one makes it MvxSingleton&lt;IMvxMainThreadDispatcher&gt;.Instance
    /// and registers it in Mvx as IMvxMainThreadDispatcher.
    /// </summary>
    public abstract class MvxMainThreadDispatcher : MvxSingleton<IMvxMainThreadDispatcher>, IMvxMainThreadDispatcher
    {
        protected MvxMainThreadDispatcher()
        {
            Mvx.RegisterSingleton<IMvxMainThreadDispatcher>(this);
        }

        public abstract bool RequestMainThreadAction(Action action, bool maskExceptions = true);
    }
}
