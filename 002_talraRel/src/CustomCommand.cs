/*
 * Wraps a delegate as an ICommand that ignores calls made within one second of its last run:
 * Execute asks CanExecute, runs the delegate, then stores the time.
 */
using System;
using System.Windows.Input;

namespace talraRel
{
    public class CustomCommand : ICommand
	{
        DateTime last_executed;
        Action<object> _execute;
        
        public CustomCommand(Action execute)
        {
            _execute = (obj) =>
            {
                execute();
            };
        }
        
        public CustomCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // The default timestamp lets the first call through; after a run ending at 10:00:00, a
            // call at 10:00:00.5 is refused.
            return last_executed.CompareTo(DateTime.Now.AddSeconds(-1)) < 0;
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute?.Invoke(parameter);
                // Stamped after the delegate returns, so the one-second window counts from
                // completion; a thrown exception leaves it unchanged.
                last_executed = DateTime.Now;
            }
        }
    }
}
