/*
 * Explicit values start at 1, so default(HomeNotificationType) is 0, which matches no member.
 */
namespace Gandalf.ViewModels.Common
{
	public enum HomeNotificationType
	{
		Update = 1,
		Rollback = 2
	}
}
