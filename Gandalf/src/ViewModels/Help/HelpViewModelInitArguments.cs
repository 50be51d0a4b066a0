using System;
using MvvmCross.Platform;
using Gandalf.Classes;

namespace Gandalf.ViewModels.Help
{
    /// <summary>
    /// HelpViewModel init arguments
    /// </summary>
    public class HelpViewModelInitArguments : INavigationStateManagerItem<Guid>
    {
        /// <summary>
        /// Gets or sets the Id of the current instance
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The group of help pages, with its footer, that the pager screen shows.
        /// </summary>
        public HelpGroupsViewModel HelpGroup { get; set; }
    }
}
