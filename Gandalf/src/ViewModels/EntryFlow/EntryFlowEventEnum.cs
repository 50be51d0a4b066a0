namespace Gandalf.ViewModels.EntryFlow
{
    /// <summary>
    /// Typed set of entry-flow events; only the static instances below exist.
    /// </summary>
    public class EntryFlowEventEnum : FlowEventEnum
    {
        // The actual numbers doesn't matter between enumerations, the important thing is than within a FSM 
        // all numbers should be unique

        #region Definition of values

        public static readonly EntryFlowEventEnum Ok = new EntryFlowEventEnum(2, "Ok");
        /// <summary>
        /// Values must stay unique within one state machine, and a new event needs a number not yet
        /// used here.
        /// </summary>
        public static readonly EntryFlowEventEnum Yes = new EntryFlowEventEnum(3, "Yes");
        public static readonly EntryFlowEventEnum No = new EntryFlowEventEnum(4, "No");
        public static readonly EntryFlowEventEnum Cancel = new EntryFlowEventEnum(5, "Cancel");
        public static readonly EntryFlowEventEnum Prev = new EntryFlowEventEnum(6, "Prev");
        public static readonly EntryFlowEventEnum Next = new EntryFlowEventEnum(7, "Next");
        public static readonly EntryFlowEventEnum Fail = new EntryFlowEventEnum(8, "Fail");
        public static readonly EntryFlowEventEnum Retry = new EntryFlowEventEnum(9, "Retry");
        public static readonly EntryFlowEventEnum Error = new EntryFlowEventEnum(10, "Error");
        public static readonly EntryFlowEventEnum Demo = new EntryFlowEventEnum(11, "Demo");
        public static readonly EntryFlowEventEnum Back = new EntryFlowEventEnum(12, "Back");
        public static readonly EntryFlowEventEnum Auto = new EntryFlowEventEnum(13, "Auto");
        public static readonly EntryFlowEventEnum Open = new EntryFlowEventEnum(14, "Open");
        public static readonly EntryFlowEventEnum DirectMe = new EntryFlowEventEnum(15, "DirectMe");
        public static readonly EntryFlowEventEnum Pair = new EntryFlowEventEnum(16, "Pair");
        public static readonly EntryFlowEventEnum Completed = new EntryFlowEventEnum(17, "Completed");
        #endregion

        #region Constructors
        // Constructors must be private for arbitrary instances of this class cannot be created
        // it must be restricted to inside the instances already defined as valid ones
        private EntryFlowEventEnum(int rawValue, string displayValue)
            : base(rawValue, displayValue) { }
        #endregion
    }
}
