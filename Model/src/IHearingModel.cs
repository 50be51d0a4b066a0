using System;
using System.ComponentModel;

namespace Model
{
    /// <summary>
    /// Hearing Model (HM) interface class.
    /// </summary>
    public interface IHearingModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the demo or live system, depending on DemoMode.
        /// </summary>
        IHearingSystem CurrentHearingSystem { get; }
        IHearingSystem LiveHearingSystem { get; }

        /// <summary>
        /// The DemoMode flag is normally set at startup time, but can be changed
        /// for debug purposes until the configuration is done.
        /// </summary>
        /// <value><c>true</c> if demo mode; otherwise, <c>false</c>.</value>
        bool DemoMode { get; set; }

        bool RunningInDevice { get; }
        bool RunningOnDroid { get; }
        event CurrentHearingSystemChanged CurrentHearingSystemChanged;
        event EventHandler<HearingSystemChangedEventArgs> HearingSystemChanged;
    }
}
