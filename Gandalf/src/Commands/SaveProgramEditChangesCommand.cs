/*
 * Saves the edits held by an EditProgramViewModel only when the model exists, has changes and is
 * valid. Any exception thrown while saving goes to the log manager as an error instead of
 * propagating to the caller.
 */
using Common.ErrorHandling;
using Gandalf.ViewModels;


namespace Gandalf.Commands
{
    public class SaveProgramEditChangesCommand : AbstractCommand<EditProgramViewModel>
    {
        protected override bool CanExecuteImpl(EditProgramViewModel model)
        {

            return model != null && model.HasChanges() && model.IsValid();
        }

        protected override void ExecuteImpl(EditProgramViewModel model)
        {
            // Rechecking here means a call with a null, unchanged or invalid model does nothing.
            if (!this.CanExecuteImpl(model))
                return;

            try
            {
                model.SaveChanges();

            }
            catch (System.Exception exception)
            {
                LogManager logManager = GetLogManager();
                logManager.PresentException(exception, MessageLevel.Error, LogSource.GandalfApp);
            }
        }
        
        private static LogManager GetLogManager()
        {
            var logManagerTask = Common.Singleton.Get<LogManager>();
            // Blocks the calling thread until the singleton lookup task completes.
            logManagerTask.Wait();
            var logManager = logManagerTask.Result;
            return logManager;
        }
    }

}
