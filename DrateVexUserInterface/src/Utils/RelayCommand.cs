/*
 * Adapts delegates to WPF's ICommand. Execute casts the command parameter to T and passes it to
 * the stored action, while CanExecute asks an optional predicate and returns true when there is
 * none. The non-generic subclass fixes T to object.
 */
using System;
using System.Windows.Input;

namespace DrateVex.UserInterface.Utils
{
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> _execute = null;
        readonly Predicate<T> _canExecute = null;

        public RelayCommand(Action<T> execute) : this(execute,null)
        {
        }

        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            // The action is required, but the predicate may be null.
            if (execute == null) throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke((T)parameter) ?? true;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are forwarded to CommandManager.RequerySuggested only when a predicate
            // exists, because without one CanExecute is constant.
            add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }

    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action<object> execute) : base(execute)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute) : base(execute, canExecute)
        {
        }
    }
}
