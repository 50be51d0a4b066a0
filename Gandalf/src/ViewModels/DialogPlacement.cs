/*
 * NotSet is -1 rather than 0, so default(DialogPlacement) is Top.
 */
namespace Gandalf.ViewModels
{
	public enum DialogPlacement{
		NotSet = -1,
		Top = 0,
		Center = 1,
		Bottom = 2,
	}
}
