/*
 * Stores a value of type T as JSON in one file. Save serializes Data and writes it under Filename
 * through the file system adapter inherited from AbstractFileSystemWriter, and Load reads that
 * file back into Data. Both paths call ValidateState first, so a blank file name throws before any
 * file access.
 */
using System;
using Common;
using Persistence;
using Newtonsoft.Json;
using MvvmCross.Platform;

namespace Gandalf.Classes
{
    public abstract class AbstractCachedState<T> : AbstractFileSystemWriter
    {
        protected AbstractCachedState(string filename)
        {
            Filename = filename;
        }

        protected T Data { get; set; }

        protected string Filename { get; private set; }

        public void Save()
        {
            ValidateState();
            FileSystemAdapter.WriteText(Filename, JsonConvert.SerializeObject(Data));
        }

        public void Load()
        { 
            Data = LoadCachedState();
        }

        protected T LoadCachedState()
        {
            ValidateState();
            var stringValue = FileSystemAdapter.ReadText(Filename);

            T result = default(T);

            // Empty text leaves the result at default(T), which is null for reference types,
            // instead of being passed to the deserializer.
            if (!string.IsNullOrEmpty(stringValue))
            {
                result = JsonConvert.DeserializeObject<T>(stringValue);
            }
            
            return result;
        }

        protected virtual void ValidateState()
        {
            if (string.IsNullOrWhiteSpace(Filename))
            {
                throw new InvalidOperationException("Invalid configuration of the cache: The file name cannot be null, empty, or white-space");
            }
        }
    }
}
