/*
 * Base for list items that builds the details command from the derived factory on first access and
 * keeps that command out of JSON.
 */
using Gandalf.ViewModels.Common;
using System;
using Gandalf.Classes;
using Gandalf.ROS.Common;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;
using ReSound.XPlatform.CloudCommonData.Models;

namespace Gandalf.ROS.Common
{
    public abstract class ROSUpdateListItemViewModelBase : MvxViewModel
    {
        private Lazy<MvxCommand> showDetailsCommandLazy;

        protected abstract MvxCommand CreateShowDetailsCommand();

        protected ROSUpdateListItemViewModelBase()
        {
            // Passing the method group defers the call, so the override runs only after the
            // derived constructors have finished.
            showDetailsCommandLazy = new Lazy<MvxCommand>(CreateShowDetailsCommand);
        }

        [JsonIgnore]
        public MvxCommand ShowDetailsCommand
        {
            get { return showDetailsCommandLazy.Value; }
        }
    }
}
