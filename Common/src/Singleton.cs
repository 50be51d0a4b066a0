using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Locator of the app's managers: each type is registered with a factory and created once,
    /// on its first Get, after the types its factory depends on.
    /// </summary>
    public static class Singleton
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<Type, IManagerFactory> factories = new Dictionary<Type, IManagerFactory>();
        private static readonly Dictionary<Type, Lazy<Task<IManager>>> instances = new Dictionary<Type, Lazy<Task<IManager>>>();
        private static readonly List<Type> installed = new List<Type>();

        /// <summary>
        /// The registered types, in the order of their first registration.
        /// </summary>
        public static IEnumerable<Type> ManagerTypesInstalled
        {
            get { lock (sync) return installed.ToList(); }
        }

        /// <summary>
        /// Registers the factory of T; a later registration replaces the earlier one and its instance.
        /// </summary>
        public static void Set<T>(IManagerFactory factory)
        {
            lock (sync)
            {
                if (!factories.ContainsKey(typeof(T)))
                    installed.Add(typeof(T));
                factories[typeof(T)] = factory;
                instances.Remove(typeof(T));
            }
        }

        public static async Task<T> Get<T>()
        {
            return (T)(object)await Get(typeof(T));
        }

        public static Task<IManager> Get(Type type)
        {
            Lazy<Task<IManager>> instance;
            lock (sync)
            {
                if (!instances.TryGetValue(type, out instance))
                {
                    IManagerFactory factory;
                    if (!factories.TryGetValue(type, out factory))
                        throw new InvalidOperationException("No manager registered for " + type.FullName);
                    instance = new Lazy<Task<IManager>>(() => Create(factory));
                    instances[type] = instance;
                }
            }
            return instance.Value;
        }

        /// <summary>
        /// The instance of T, waiting for its creation; default when T is not registered.
        /// </summary>
        public static T GetSingleton<T>()
        {
            lock (sync)
            {
                if (!factories.ContainsKey(typeof(T)))
                    return default(T);
            }
            return Get<T>().Result;
        }

        /// <summary>
        /// Forgets every registration and instance.
        /// </summary>
        public static void Reset()
        {
            lock (sync)
            {
                factories.Clear();
                instances.Clear();
                installed.Clear();
            }
        }

        private static async Task<IManager> Create(IManagerFactory factory)
        {
            foreach (Type dependency in factory.Dependencies ?? new List<Type>())
                await Get(dependency);
            return await factory.CreateInstance();
        }
    }

    /// <summary>
    /// A factory that builds its manager with the given function when it is first asked for.
    /// </summary>
    public class LazySingletonFactory : IManagerFactory
    {
        private readonly Func<IManager> create;

        public LazySingletonFactory(Func<IManager> create)
        {
            this.create = create;
        }

        public Task<IManager> CreateInstance()
        {
            return Task.FromResult(create());
        }

        public List<Type> Dependencies { get { return null; } }

        public ManagerInitializationMode InitializationMode { get { return ManagerInitializationMode.WhenNeeded; } }
    }
}
