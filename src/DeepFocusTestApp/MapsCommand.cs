/*
 * Wraps a delegate as a named command. Running the command hands its parameter straight to the
 * delegate, and the command reports itself runnable in every state.
 */
using System;

using DeepFocusTestApp;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.ViewModels
{
    public class MapsCommand : NoServiceCommand, IMapsCommand
    {
        #region Constructors

        /// <summary>
        /// Stores the name and asynchronous flag on the inherited properties and keeps the delegate
        /// for execute.
        /// </summary>
        public MapsCommand(Action<object> execute, string name, bool isAsynchronous)
        {
            this.Name = name;
            this.IsAsynchronous = isAsynchronous;
            this.executeAction = execute;
        }

        #endregion

        #region Execution

        protected override void execute(object parameter)
        {
            this.executeAction(parameter);
        }

        protected override bool canExecute()
        {
            return true;
        }

        readonly Action<object> executeAction;
        #endregion
    }
}
