namespace Gandalf.Managers.BondManager
{
    public interface IShowBondAlertUseCase
    {
        /// <summary>
        /// Determines whether this presenter should do the alert.
        /// </summary>
        /// <returns><c>true</c> if this instance should do alert; otherwise, <c>false</c>.</returns>
        bool DoShowAlert();
    }
}
