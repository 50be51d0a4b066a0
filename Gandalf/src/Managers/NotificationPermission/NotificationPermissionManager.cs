/*
 * Default notification permission manager. Its virtual methods report notifications as enabled,
 * show no dialog and grant no authentication, and its lifecycle hooks do nothing; subclasses may
 * override any of them.
 */
using System.Threading.Tasks;
using Common;

namespace Gandalf.Managers.NotificationPermission
{
	public class NotificationPermissionManager : INotificationPermissionManager, IManager
	{
		public virtual Task<bool> CheckNotificationSettingsStatus()
		{
			return Task.FromResult(true);
		}

		public virtual Task<bool> ShowTurnOnNotificationsDialog()
		{
			return Task.FromResult(false);
		}

		public virtual Task<bool> RequestAuthentication()
		{
			return Task.FromResult(false);
		}

		public virtual void OnManagerSystemReady()
		{}

		public virtual void OnManagerSystemShutdown()
		{}
	}
}
