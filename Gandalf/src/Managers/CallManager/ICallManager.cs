using System.ComponentModel;

namespace Gandalf.Managers.CallManager
{
	/// <summary>
	/// Call manager. Used to determine and observe if the device is in a call
	/// </summary>
	public interface ICallManager : INotifyPropertyChanged
	{
		/// <summary>
		/// Gets a value indicating the state of a call, i.e GSM or VoIP.
		/// </summary>
		/// <value><c>true</c> if is in call; otherwise, <c>false</c>.</value>
		bool IsInCall { get; }
	}
}
