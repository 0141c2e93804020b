/*
 * Wraps delegates as a WPF ICommand whose action can run on the application's UI dispatcher or on
 * a thread-pool task, with the caller either waiting for it or not. The factory methods build an
 * instance with either a parameterless or a parameter-taking predicate, and put in one that
 * returns true when none is given. CanExecute prefers the parameter-taking predicate and falls
 * back to the parameterless one. Execute routes through DoExcecute to the overridable execute,
 * which calls the stored action. RaiseCanExecuteChanged posts its event to the dispatcher when an
 * Application exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;




namespace DeepFocusTestApp
{
    public class NoServiceCommand : ICommand
    {
        #region Properties

        public string Name { get; protected set; }
       
        #endregion
        #region Constructors

        private NoServiceCommand(string name, Action<object> executeAction, Func<bool> canExecuteAction)
        {
            this.Name = name;
            this.executeAction = executeAction;
            this.canExecuteAction = canExecuteAction;
        }

        private NoServiceCommand(string name, Action<object> executeAction, Func<object, bool> canExecuteWithParamAction)
        {
            this.Name = name;
            this.executeAction = executeAction;
            this.canExecuteWithParamAction = canExecuteWithParamAction;
        }

        protected NoServiceCommand()
        {

        }

        #endregion

        #region Create Command

        /// <summary>
        /// A call with only a name and an action resolves to this overload, and the missing
        /// predicate becomes one that always returns true.
        /// </summary>
        public static NoServiceCommand CreateCommand(string name, Action<object> execute, Func<bool> canExecute=null)
        {
            if (canExecute == null) canExecute = () => true;
            return new NoServiceCommand(name, execute, canExecute);
        }

        /// <summary>
        /// A null predicate here is replaced by one that ignores its argument and returns true.
        /// </summary>
        public static NoServiceCommand CreateCommand(string name, Action<object> execute, Func<object, bool> canExecuteWithParam)
        {
            if (canExecuteWithParam == null) canExecuteWithParam = (param) => true;
            return new NoServiceCommand(name, execute, canExecuteWithParam);
        }

        #endregion

        #region Execution

        protected virtual void execute(object parameter)
        {
            this.executeAction(parameter);
        }

        protected virtual bool canExecute()
        {
            return this.canExecuteAction();
        }

        /// <summary>
        /// Each private constructor sets only one predicate, so a null parameter-taking predicate
        /// means the instance was built with the parameterless form.
        /// </summary>
        protected virtual bool canExecute(object param)
        {
            if (this.canExecuteWithParamAction != null)
                return this.canExecuteWithParamAction(param);
            return this.canExecute();
        }

        public bool CanExecute(object parameter)
        {
            return canExecute(parameter); 
        }

        #endregion

        #region ICommand Members 

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            // Without an Application, handlers run synchronously on the caller's thread. Otherwise
            // the event is queued on the UI dispatcher, and this method returns before any handler
            // runs.
            if (Application.Current == null)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }));
            }

        }

        public bool IsExecutedOnUiThread { get; set; } = true;


        public bool IsAsynchronous { get; set; } = true;

        /// <summary>
        /// With both flags left true, the call is queued on the dispatcher and returns at once.
        /// Setting IsAsynchronous to false makes the caller block, through Invoke or through Wait,
        /// which wraps a failure in AggregateException.
        /// </summary>
        public virtual void Execute(object parameter)
        {
            if (IsExecutedOnUiThread)
            {
                // Unlike RaiseCanExecuteChanged, this path needs Application.Current to be
                // non-null.
                Dispatcher disp = Application.Current.Dispatcher;
                if (!IsAsynchronous)
                    disp.Invoke(new Action<object>(DoExcecute), parameter);
                else
                    disp.BeginInvoke(new Action<object>(DoExcecute), parameter);
            }
            else
            {
                // TaskScheduler.Default sends the work to the thread pool, whatever scheduler the
                // caller is running under.
                Task task = Task.Factory.StartNew(() => DoExcecute(parameter),
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    TaskScheduler.Default);
                if (!IsAsynchronous)
                    task.Wait();
            }
        }
       
        private void DoExcecute(object parameter)
        {
            execute(parameter);
        }

        readonly Action<object> executeAction;
        readonly Func<bool> canExecuteAction;
        readonly Func<object, bool> canExecuteWithParamAction;
        #endregion
    }

}
