using System;
using System.Threading;
using System.Threading.Tasks;

using Maps.Plugins.Interfaces;

namespace Maps.Plugins.ViewModels
{
    /// <summary>
    /// Adapts a task-returning function into a command that runs synchronously from the caller's
    /// point of view.
    /// </summary>
    public class MapsAsyncCommand : MapsCommand, IMapsAsyncCommand
    {
        #region Constructors

        // there is no cancel button: the function gets CancellationToken.None
        public MapsAsyncCommand(Func<CancellationToken, Task> execute, string name, bool isAsynchronous)
            : base(parameter => Start(execute(CancellationToken.None)), name, isAsynchronous)
        {
        }

        #endregion

        #region Execution

        // starts the task without waiting for it: it calls back to the UI thread's dispatcher
        static void Start(Task task)
        {
            // Only an unstarted task is started. A task handed back already running is left alone.
            if (task.Status == TaskStatus.Created)
                task.Start();
        }

        #endregion
    }
}
