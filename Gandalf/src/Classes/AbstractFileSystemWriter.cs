/*
 * Gives derived writers one shared file-system adapter, resolved lazily from the MvvmCross
 * singleton registry on first access, so it must be registered before then.
 */
using System;
using MvvmCross.Platform;
using Cloud;

namespace Gandalf.Classes
{
    public abstract class AbstractFileSystemWriter
    {
        private static readonly Lazy<IFileSystemAdapter> fileAdapterLazy = new Lazy<IFileSystemAdapter>(() => Mvx.GetSingleton<IFileSystemAdapter>());
        protected static IFileSystemAdapter FileSystemAdapter { get { return fileAdapterLazy.Value; } }
    }
}
