/*
 * A menu row for one hearing program that shows either its voice-assistant shortcut phrase or an
 * add icon. The owner sets ProgramInformation first and then calls UpdateState with an assistant
 * manager. UpdateState changes the label and icon objects in place rather than replacing them, so
 * no change notification for ShortcutLabel or AddIcon is raised.
 */
using Gandalf.Managers.AIAssistantManager;
using Gandalf.ViewModels.Common;
using MvvmCross.Core.ViewModels;
using System;
using System.Threading.Tasks;

namespace Gandalf.ViewModels.More
{
    public class ShortcutViewModel : MenuItemBadgeViewModel
    {
        private LabelViewModel shortcutLabel;
        private IconViewModel addIcon;
        /// <summary>
        /// Lookup key passed to the manager in UpdateState, so set it before calling that method.
        /// </summary>
        private ProgramInformation programInformation;
        private IMvxCommand selectedCommand;

        public ShortcutViewModel(Type destinationViewModelType, object parameterValues = null) 
            : base(destinationViewModelType, parameterValues)
        {
            // Both start empty, and the icon has no name until UpdateState finds that no shortcut
            // exists.
            shortcutLabel = new LabelViewModel() { FontStyle = SharedThemeManager.LightTheme.FontStyles.Button2, Text = ""};
            addIcon = new IconViewModel() { NormalColor = SharedThemeManager.LightTheme.Brand, IconName = ""};
        }
        
        public LabelViewModel ShortcutLabel
        {
            get => shortcutLabel;
            set => SetProperty(ref shortcutLabel, value);
        }

        public IconViewModel AddIcon
        {
            get => addIcon;
            set => SetProperty(ref addIcon, value);
        }

        public ProgramInformation ProgramInformation
        {
            get => programInformation;
            set => SetProperty(ref programInformation, value);
        }

        public IMvxCommand SelectedCommand
        {
            get => selectedCommand;
            set => SetProperty(ref selectedCommand, value);
        }

        /// <summary>
        /// Resets the row before the lookup so stale state is never shown. With no shortcut, the
        /// row shows the plus icon enabled; with one, it shows the phrase in quotes and no icon.
        /// </summary>
        public async Task UpdateState(IAIAssistantManager manager)
        {
            shortcutLabel.Text = "";
            addIcon.Enabled = false;
            addIcon.IconName = "";

            var info = await manager.GetShortcutForProgramInformation(programInformation);
            if (info == null)
            {                
                addIcon.IconName = "icon_plus_s";
                addIcon.Enabled = true;
            }
            else
            {
                // The quote marks are part of the text; for example, a phrase Louder is shown as
                // "Louder".
                shortcutLabel.Text = $"\"{info.Phrase}\"";               
            }
        }
    }
}
