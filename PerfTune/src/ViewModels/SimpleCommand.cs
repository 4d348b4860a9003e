/*
 * Adapts plain delegates to WPF's ICommand so view models can bind actions to controls.
 * ParameterlessCommand ignores the command parameter, ParameteredCommand passes it through to both
 * delegates, and ChartCommand casts it to T before running its action. The first two types raise
 * CanExecuteChanged only when their owner calls InvokeCanExecuteChanged, so enabled state
 * refreshes only on request.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    class ParameterlessCommand : ICommand
    {
        /// <summary>
        /// One shared empty EventArgs instance is reused for every raise of CanExecuteChanged, so
        /// no new object is made per notification.
        /// </summary>
        private static EventArgs emptyArgs = new EventArgs();
        private Action _commandAction;
        private Func<bool> _canExecute;

        public ParameterlessCommand(Action commandAction, Func<bool> canExecute)
        {
            _commandAction = commandAction;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The parameter is discarded, and the delegate runs each time WPF asks; both delegates
            // must be non-null or these calls throw.
            return _canExecute();
        }

        public void Execute(object parameter)
        {
            _commandAction();
        }

        public void InvokeCanExecuteChanged()
        {
            // Owners call this after anything the canExecute delegate reads has changed, so bound
            // controls query CanExecute again.
            CanExecuteChanged?.Invoke(this, emptyArgs);
        }

        public void InvokeCanExecuteChangedFromNonUIThread()
        {
            // Dispatcher.Invoke is synchronous, so the calling background thread blocks until the
            // handlers have run on the UI thread.
            Application.Current.Dispatcher.Invoke(() => CanExecuteChanged?.Invoke(this, emptyArgs));
        }
    }

    class ParameteredCommand : ICommand
    {
        private static EventArgs emptyArgs = new EventArgs();
        private Action<object> _commandAction;
        private Func<object, bool> _canExecute;

        public ParameteredCommand(Action<object> commandAction, Func<object, bool> canExecute)
        {
            _commandAction = commandAction;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The same parameter that Execute will receive is handed to the predicate, so
            // enablement can depend on the bound value.
            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _commandAction(parameter);
        }

        public void InvokeCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, emptyArgs);
        }
    }

    /// <summary>
    /// The command a chart runs with the point clicked.
    /// </summary>
    public class ChartCommand<T> : ICommand
    {
        public Action<T> ExecuteDelegate { get; set; }

        /// <summary>
        /// Subscriptions are accepted and dropped, so this event never fires and WPF learns
        /// CanExecute only when it asks on its own.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            // The command reports itself runnable only once an ExecuteDelegate has been assigned.
            return ExecuteDelegate != null;
        }

        public void Execute(object parameter)
        {
            // The parameter must be castable to T; with a value-type T, a null parameter throws
            // InvalidCastException or NullReferenceException.
            ExecuteDelegate((T)parameter);
        }
    }
}
