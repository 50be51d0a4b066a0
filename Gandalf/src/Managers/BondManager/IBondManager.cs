using Common;
using Gandalf.ViewModels;
using MvvmCross.Platform;

namespace Gandalf.Managers.BondManager
{
    /// <summary>
    /// Bond manager.
    /// The Bond Manager should always be active.
    /// </summary>
    public interface IBondManager
    {
        /// <summary>
        /// Checks if the bond state is correct.
        /// F.x. if the HI is bound to another cellphone.
        /// </summary>
        /// <returns><c>true</c>, if bond state is correct, <c>false</c> otherwise.</returns>
        bool IsBondStateCorrect();
    }
}
