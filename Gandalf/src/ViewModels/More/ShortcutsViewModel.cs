/*
 * Builds a menu of program shortcuts grouped as programs, streamers and favourites, and refreshes
 * each shortcut's state from the assistant manager. InitFromBundle calls RebuildMenu, which chains
 * the Add extension three times on a new group collection. Each pass filters the program manager's
 * available definitions with a predicate and appends a group only when something matched.
 * UpdateMenu then walks every item and lets each ShortcutViewModel update itself from the
 * assistant manager, and it can be called again later without rebuilding.
 */
using Common;
using Common.Tracking;
using Gandalf.Managers.AIAssistantManager;
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.Terms;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using Resources;
using System.Collections.ObjectModel;
using System.Linq;

namespace Gandalf.ViewModels.More
{
    public class ShortcutsViewModel : MvxViewModel
    {
        private MenuViewModel menu;        
        ProgramManager programManager;
        IAIAssistantManager shortcutManager;

        public ShortcutsViewModel(ProgramManager programManager, IAIAssistantManager shortcutManager)
        {
            this.programManager = programManager;
            this.shortcutManager = shortcutManager;
        }

        public MenuViewModel Menu
        {
            get => menu;
            set => SetProperty(ref menu, value);
        }

        protected override void InitFromBundle(IMvxBundle parameters)
        {
            base.InitFromBundle(parameters);
            RebuildMenu(); 
        }

        /// <summary>
        /// Replaces Menu entirely. Groups appear in call order (programs, streamers, favourites),
        /// and any group that matches no program is left out, so the menu can hold fewer than three
        /// groups.
        /// </summary>
        public void RebuildMenu()
        {
            Menu = new MenuViewModel
            {                
                Groups = new ObservableCollection<MenuItemGroupViewModel>()
                             .Add(programManager, Strings.ProgOverviewSectionHeaderPrograms, programManager.IsManualProgram)
                             .Add(programManager, Strings.ProgOverviewSectionHeaderStreamers, programManager.IsStreamerProgram)
                             .Add(programManager, Strings.ProgOverviewSectionHeaderFavorites, programManager.IsFavorite)                
            };

            UpdateMenu();
        }

        /// <summary>
        /// Reads the field menu directly, so RebuildMenu must have run first. Items that are not
        /// ShortcutViewModel instances are skipped.
        /// </summary>
        public void UpdateMenu()
        {
            foreach (var group in menu.Groups)
            {
                foreach (var item in group.Items)
                {
                    if (item is ShortcutViewModel s)
                        s.UpdateState(shortcutManager);
                }
            }
        }
    }

    static class ObservableExtensions
    {
        /// <summary>
        /// Returns the same collection it received, which is what lets the three calls in
        /// RebuildMenu chain.
        /// </summary>
        public static ObservableCollection<MenuItemGroupViewModel> Add(this ObservableCollection<MenuItemGroupViewModel> groups, IProgramManager programManager, string title, System.Func<ProgramInformation, bool> query)
        {            
            // The query is lazy. Any and the collection constructor each enumerate it, so a
            // matching group runs the filter twice and builds its shortcut view models twice,
            // keeping only the second set.
            var programs = programManager.AvailableProgramDefinitions.Where(query)
                .Select(e => new ShortcutViewModel(typeof(AboutViewModel))
                {
                    Text = e.NameHi,
                    ProgramInformation = e,
                    Icon = new IconViewModel()
                    {
                        IconName = e.IconExtraSmall,
                        NormalColor = SharedThemeManager.LightTheme.Element
                    },
                    AccessoryType = MenuItemAccessoryType.None
                });
            
            if (programs.Any())
            {
                groups.Add(new MenuItemGroupViewModel
                {
                    HeaderText = title,
                    Items = new ObservableCollection<MenuSimpleItemViewModel>(programs)
                });
            }

            return groups;
        }
    }
}
