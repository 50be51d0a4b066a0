/*
 * Queues migration tasks and, on Execute, runs them in the order added, skipping any whose
 * IsApplicable returns false. It then empties the queue, so a second Execute runs nothing until
 * new tasks are added.
 */
using System.Collections.Generic;
namespace Gandalf.Migration
{
    public class MigrationManager: IMigrationManager
    {
        private List<IMigrationTask> Tasks = new List<IMigrationTask>();

        public MigrationManager()
        {
        }

        public void AddTask(IMigrationTask task)
        {
            Tasks.Add(task);
        }

        public void Execute()
        {
            foreach (var task in Tasks)
            {
                if(task.IsApplicable())
                {
                    task.Execute();
                }
            }

            Tasks.Clear();
        }
    }
}
