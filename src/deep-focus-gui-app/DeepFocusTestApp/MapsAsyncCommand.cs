using System;
using System.Threading;
using System.Threading.Tasks;

using DeepFocusTestApp;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.ViewModels
{
    public class MapsAsyncCommand : NoServiceCommand, IMapsAsyncCommand
    {
        #region Constructors

        public MapsAsyncCommand(Func<CancellationToken, Task> execute, string name, bool isAsynchronous)
        {
            this.Name = name;
            this.IsAsynchronous = isAsynchronous;
            this.executeFunction = execute;
        }

        #endregion

        #region Execution

        // starts the task without waiting for it: it calls back to the UI thread's dispatcher
        protected override void execute(object parameter)
        {
            Task task = this.executeFunction(CancellationToken.None);
            if (task.Status == TaskStatus.Created)
                task.Start();
        }

        protected override bool canExecute()
        {
            return true;
        }

        readonly Func<CancellationToken, Task> executeFunction;
        #endregion
    }
}
