/*
 * Startup rule with IsMatch always true and ShowInDemoMode false. When executed, it waits 1.2
 * seconds, asks the notification permission manager for authorization, and returns true without
 * checking the request.
 */
using Gandalf.Managers.NotificationPermission;
using System;
using System.Threading.Tasks;

namespace Gandalf.Managers.StartupManager.Rules
{
    public class NotificationPermissionRule : IRule, IExecuteOnce
    {
        private const string DebugPrefix = "#### NotificationPermissionRule: ";
        private readonly INotificationPermissionManager    _notificationPermissionManager;

        public NotificationPermissionRule(INotificationPermissionManager notificationPermissionManager)
        {
            _notificationPermissionManager = notificationPermissionManager;
        }

        public bool ShowInDemoMode => false;

        public bool IsMatch => true;

        public bool Continue => true;

        public async Task<bool> Execute()
        {
            await Task.Delay(1200);
            // Any exception from the request propagates out of Execute instead of turning into
            // false.
            await _notificationPermissionManager.RequestAuthentication();
            return true;
        }

        public bool IsExecuted { get; set; }
    }
}
