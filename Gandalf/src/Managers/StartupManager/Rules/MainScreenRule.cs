/*
 * Startup rule that shows MainViewModel unless the presenter's current view model type is already
 * one of the four main screen types.
 */
using Gandalf.ViewModels;
using System;

namespace Gandalf.Managers.StartupManager.Rules
{
    using Gandalf.ViewModels.WhatsNew;
    using System.Collections.Generic;
    using System.Linq;
    public class MainScreenRule : ShowViewRule<MainViewModel>
    {
        private readonly IGNPresenter _presenter;

        public MainScreenRule(IGNPresenter presenter)
        {
            _presenter = presenter;
        }

        public override bool IsMatch => !IsMainScreenActive();
        public override bool Continue => true;

        private bool IsMainScreenActive()
        {
            return MainScreenViewModels.Contains(_presenter.CurrentShownViewModel);
        }

        /// <summary>
        /// Rebuilt by yield on each access. Contains uses Type equality, so a subclass of one of
        /// these view models does not count as a main screen.
        /// </summary>
        private static IEnumerable<Type> MainScreenViewModels
        {
            get
            {
                yield return typeof(MainViewModel);
                yield return typeof(ConnectivityViewModel);
                yield return typeof(PersonalViewModel);
                yield return typeof(MoreViewModel);
            }
        }
    }
}
