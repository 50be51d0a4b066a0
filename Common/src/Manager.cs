using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// A long-lived service of the app, created through Singleton from its factory.
    /// </summary>
    public interface IManager
    {
        void OnManagerSystemReady();
        void OnManagerSystemShutdown();
    }

    public enum ManagerInitializationMode
    {
        AUTO,
        AtStartup,
        Customer,
        Eager,
        MainThread,
        OnBoot,
        ParallelOrSerial,
        Preload,
        SYNCHRONOUS,
        WhenNeeded
    }

    /// <summary>
    /// Creates one manager. The managers named in Dependencies are created before it.
    /// </summary>
    public interface IManagerFactory
    {
        Task<IManager> CreateInstance();
        List<Type> Dependencies { get; }
        ManagerInitializationMode InitializationMode { get; }
    }

    public interface ICreator<T>
    {
        Task<T> CreateInstance();
    }
}
