/*
 * Lists the fixed states of the entry-flow state machine as static instances, each with a raw
 * number and a display text.
 */
namespace Gandalf.ViewModels.EntryFlow
{
    public class EntryFlowStateEnum : FlowStateEnum
    {
        #region Definition of values

        /// <summary>
        /// The raw values run 1 to 12 with no repeats, which keeps them unique within this state
        /// machine.
        /// </summary>
        public static readonly EntryFlowStateEnum PermissionRequest = new EntryFlowStateEnum(1, "Permission request");
        public static readonly EntryFlowStateEnum PairPrepare = new EntryFlowStateEnum(2, "Pairing prepare");
        public static readonly EntryFlowStateEnum PairScanning = new EntryFlowStateEnum(3, "Pairing scanning");
        public static readonly EntryFlowStateEnum GetUserTrackingDetails = new EntryFlowStateEnum(4, "Getting user tracking details");
        public static readonly EntryFlowStateEnum Welcome = new EntryFlowStateEnum(5, "Welcome");
        public static readonly EntryFlowStateEnum Prepare = new EntryFlowStateEnum(6, "Prepare");
        public static readonly EntryFlowStateEnum RebootInstructions = new EntryFlowStateEnum(7, "Reboot Instructions");
        public static readonly EntryFlowStateEnum Reboot = new EntryFlowStateEnum(8, "Reboot");
        public static readonly EntryFlowStateEnum Connecting = new EntryFlowStateEnum(9, "Connecting");
        public static readonly EntryFlowStateEnum Done = new EntryFlowStateEnum(10, "Done");
        public static readonly EntryFlowStateEnum Compatibility = new EntryFlowStateEnum(11, "Compatability");
        public static readonly EntryFlowStateEnum ShowPair = new EntryFlowStateEnum(12, "ShowPair");
        #endregion
        /// <summary>
        /// Unlike the event enumeration, whose constructor is private, this constructor is
        /// protected, so a derived class can define more states.
        /// </summary>
        protected EntryFlowStateEnum(int rawValue, string displayValue) : base(rawValue, displayValue)            
        {            
        }
       
    }
}
