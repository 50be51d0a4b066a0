using System;
using Gandalf.Classes;

namespace Gandalf.ViewModels.Help
{
    /// <summary>
    /// ViewModel state manager responsible for keeping track of navigation between temp screens and
    /// exchanging data
    /// </summary>
    public class HelpViewModelStateManager : NavigationStateManager<Guid, HelpViewModelInitArguments>
    {
    }
}
