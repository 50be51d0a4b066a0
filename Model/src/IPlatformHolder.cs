using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLE.HI;

namespace Model
{
    /// <summary>
    /// A node of the cached property tree of one instrument: a group (HIPropertyGroup) or a leaf
    /// wrapping one platform property (HICachedProperty).
    /// </summary>
    internal interface IPlatformHolder
    {
        string Name { get; set; }
        IHIPlatform Platform { get; }
        HICachedPropertyStrategy Strategy { get; set; }
        byte[] CachedValue { get; set; }
        IPlatformHolder[] Children { get; set; }
        Task AttachPlatform(IHIPlatform hiPlatform, HearingInstrument instrument);
        S Lookup<S>() where S : class, IHIProperty;
        IPlatformHolder LookupProperty(Type t);
        List<IHIProperty> Map(MapMethod mapMethod);
        void ValueChanged();
    }
}
