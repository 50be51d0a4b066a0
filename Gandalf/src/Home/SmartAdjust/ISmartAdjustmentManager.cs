/*
 * Declares a property-change-notifying manager that looks up smart adjustments by index and an
 * optional environment, applies or undoes an adjustment on an instrument, and handles
 * disconnection.
 */
using System.ComponentModel;
using Model;

namespace Gandalf.Home.SmartAdjust
{
    public interface ISmartAdjustmentManager : INotifyPropertyChanged
    {
        SmartAdjustments GetAdjustmentFromEnvironment(int index, int environment = -1);
        void ApplyUndoAdjustmentToInstrument(IHearingInstrument instrument, SmartAdjustments smartAdjustments, SmartAdjustmentDefinition adj);
        void ApplyAdjustmentToInstrument(IHearingInstrument instrument, SmartAdjustments smartAdjustments, SmartAdjustmentDefinition adj);
        void Disconnected();
    }
}
