/*
 * Wraps delegates as a WPF ICommand: Execute forwards to the action, CanExecute to the optional
 * predicate, and WPF's CommandManager requery events drive CanExecuteChanged.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace UpdateExec
{
    public class RelayCommand : ICommand
    {
        #region Fields

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        #endregion // Fields

        #region Constructors

        public RelayCommand( Action<object> execute ) : this( execute, null )
        {
        }

        public RelayCommand( Action<object> execute, Predicate<object> canExecute )
        {
            // The action is required, so Execute never has to check for null.
            if( execute == null )
                throw new ArgumentNullException( "execute" );

            _execute = execute;
            _canExecute = canExecute;
        }
        #endregion // Constructors

        #region ICommand Members

        [DebuggerStepThrough]
        public bool CanExecute( object parameter )
        {
            // With no predicate the command can always execute.
            return _canExecute == null || _canExecute( parameter );
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF re-evaluates
            // CanExecute whenever it requeries commands instead of on an explicit raise.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute( object parameter )
        {
            _execute( parameter );
        }

        #endregion // ICommand Members
    }
}
