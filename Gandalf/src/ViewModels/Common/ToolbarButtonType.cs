/*
 * Three toolbar button kinds with implicit values 0 to 2; Standard is the default.
 */
namespace Gandalf.ViewModels.Common
{
	public enum ToolbarButtonType
	{
		Standard,
		Navigation,
		Cancel
	}
}
