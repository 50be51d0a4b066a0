/*
 * Stores DialogViewModelInitArguments keyed by Guid through the inherited NavigationStateManager
 * and adds nothing of its own.
 */
using System;
using Gandalf.Classes;

namespace Gandalf.ViewModels
{
    public class DialogViewModelStateManager : NavigationStateManager<Guid, DialogViewModelInitArguments>
    {
        public DialogViewModelStateManager ()
        {
        }
    }
}
