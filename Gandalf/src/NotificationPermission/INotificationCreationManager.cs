/*
 * Declares a manager that creates a notification from a title, a body and an identifier.
 */
using Common;

namespace Gandalf.NotificationPermission
{
    public interface INotificationCreationManager : IManager
    {
        void CreateSimpleNotification(string title, string body, string notificationId);
    }
}
