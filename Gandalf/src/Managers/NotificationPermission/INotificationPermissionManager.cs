/*
 * Declares a manager that checks notification settings, shows a dialog to turn notifications on,
 * and requests authentication, each asynchronously returning a bool.
 */
using System.Threading.Tasks;
using Common;
using Gandalf.NotificationPermission;
using MvvmCross.Platform;
using Gandalf.ViewModels;

namespace Gandalf.Managers.NotificationPermission
{
    public interface INotificationPermissionManager : IManager
    {
        Task<bool> CheckNotificationSettingsStatus();
        Task<bool> ShowTurnOnNotificationsDialog();
        Task<bool> RequestAuthentication();
    }
}
