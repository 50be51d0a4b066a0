/*
 * Internal flags enum whose values combine, for example SelectedProgram|ResetCanExecuteChanged
 * equals 5.
 */
using System;

namespace Gandalf.ViewModels
{
	[Flags]
	enum DirtyFlag
	{
		None = 0,
        SelectedProgram = 1,
		Full = 2,
		ResetCanExecuteChanged = 4,
	}
}
