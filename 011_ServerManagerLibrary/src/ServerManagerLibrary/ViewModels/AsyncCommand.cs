using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ServerManagerLibrary
{
    /// <summary>
    /// A command that runs an asynchronous method; a run's error is shown (Commands.DisplayException)
    /// rather than lost.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> execute;

        public AsyncCommand(Func<Task> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute().FireAndForget();
    }

    /// <summary>An asynchronous command with a parameter of type T.</summary>
    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> execute;

        public AsyncCommand(Func<T, Task> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => parameter == null || parameter is T;

        public void Execute(object parameter) => FireAndForget((T)parameter);

        /// <summary>Starts the method with the parameter and returns at once.</summary>
        public void FireAndForget(T parameter) => execute(parameter).FireAndForget();
    }
}
