using System;

namespace BLE.HI
{
    public delegate void PropertyChanged(IHIProperty property);
    public delegate void DataChanged(Guid uuid, byte[] data);
    public delegate void HIProgressReading(IHIPlatform platform, int completed, int total);
    public delegate void ConnectionStateChanged(IHIPlatform platform, HIPlatformConnectionState state);
    public delegate void TustedConnectionLost(IHIPlatform platform);

    public enum HIPlatformConnectionState
    {
        Unknown,
        Disconnected,
        Connecting,
        Connected,
        NotTrustedConnected,
        StartingTrustedBond,
        WaitingForBoot,
        WaitingForPasscode,
        WaitingForDFUBond,
        TrustedConnected,
        TrustedBond,
        BondWaitEstablishTrust,
        Connected_NoGHSApp,
        GettingProperties,
        Attaching,
        Attached,
        // Other names some callers use for the states above.
        NotConnected = Disconnected,
        ConnectingPart1 = Connecting,
        ConnectingPart2 = Connecting,
        WaitingForBootToComplete = WaitingForBoot,
        TrustedBondEstablished = TrustedConnected,
        ConnectedFullyInitialized = TrustedConnected
    }

    public enum HIPlatformTrustedBondMethod
    {
        None,
        Unsupported,
        Legacy,
        Boot,
        ExplicitBoot,
        Passcode,
        DFU,
        // Another name for DFU: the bond made for a firmware update.
        TrustedBond = DFU
    }

    public enum HIPlatformBatteryLevel
    {
        None,
        Unknown,
        Critical,
        Low,
        Normal,
        Full
    }

    /// <summary>
    /// Instrument generations, oldest first: callers compare them with &lt; and &gt;=, and values
    /// below 5 are the generations that use the older program layout.
    /// </summary>
    public enum HIInterfaceType
    {
        None = 0,
        Palpatine3 = 1,
        Palpatine4 = 2,
        Palpatine5 = 3,
        GNJerseyCic = 4,
        Bto = 5,
        GNBoardi3100 = 6,
        Denmark1HH = 7,
        DFU = 8,
        a2dp = 9,
        IAP2 = 10,
        ThirdParty = 11,
        // Stack names for the generations above.
        ReSound2 = Palpatine4,
        ReSound3 = Palpatine5,
        GN = GNJerseyCic
    }

    public enum PlatformOS
    {
        Android,
        iOS,
        Remote
    }

    [Flags]
    public enum PlatformHandleOperation
    {
        Read = 1,
        Write = 2,
        Notify = 4
    }

    /// <summary>
    /// The source the instrument streams from, as its first data byte.
    /// </summary>
    public enum StreamType
    {
        Stream1,
        Stream2,
        Iphone,
        BTB
    }

    /// <summary>
    /// The instrument's streaming balance byte; the code names none of its values.
    /// </summary>
    public enum StreamingBalanceStatus
    {
    }
}
