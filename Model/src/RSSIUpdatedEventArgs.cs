/*
 * Event payload holding one RSSIInfo, assigned only by the constructor.
 */
using System;

namespace Model
{
    public class RSSIUpdatedEventArgs : EventArgs
    {
        public RSSIInfo RSSIInfo { get; private set; }

        public RSSIUpdatedEventArgs(RSSIInfo rssiInfo) => RSSIInfo = rssiInfo;
    }
}
