/*
 * Holds a handle number, its UUID, a size and the permitted operations. Only code in the same
 * assembly can construct one or change its values.
 */
using System;

namespace BLE.HI
{

    public class PlatformHandle
    {
        public int Handle { get; internal set; }
        public Guid UUID { get; internal set; }
        public int Size { get; internal set; }
        public PlatformHandleOperation Operations { get; internal set; }


        internal PlatformHandle(int handle, Guid uuid, int size, PlatformHandleOperation operations)
        {
            Handle = handle;
            UUID = uuid;
            Size = size;
            Operations = operations;
        }
    }
}
