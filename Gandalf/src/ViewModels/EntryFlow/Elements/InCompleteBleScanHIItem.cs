/*
 * Marker subtype of a scanned instrument; its type alone makes the pairing view model flag that
 * side as missing.
 */
namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public class InCompleteBleScanHIItem : BleScanHIItem
    {
        public InCompleteBleScanHIItem(ConnectionSide side) : base(side)
        {
        }
    }
}
