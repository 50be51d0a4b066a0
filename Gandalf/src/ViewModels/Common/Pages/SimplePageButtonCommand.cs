using System;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// PageButtonCommand that uses a function to determine if the button
    /// can execute, and an action that performs the command.
    /// </summary>
    public class SimplePageButtonCommand: PageButtonCommand
    {
        private readonly Action<PageViewModelBase> execute;
        private Func<PageViewModelBase,bool> canExecute;

        public SimplePageButtonCommand(Action<PageViewModelBase> execute, Func<PageViewModelBase,bool> canExecute)
        {
            // Both delegates are required, so the command never has to check them for null.
            if (execute == null)
                throw new ArgumentNullException("execute");
            if (canExecute == null)
                throw new ArgumentNullException("canExecute");

            this.canExecute = canExecute;
            this.execute = execute;
        }

        protected override bool CanExecuteImpl(PageViewModelBase model)
        {
            // The page model is passed through unchanged from the base command.
            return canExecute(model);
        }

        protected override void ExecuteImpl(PageViewModelBase model)
        {
            execute(model);
        }
    }
}
