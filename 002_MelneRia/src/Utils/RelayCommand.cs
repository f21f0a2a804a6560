/*
 * An ICommand that can always execute and runs the given Action, ignoring the command parameter;
 * because availability never changes, CanExecuteChanged discards its handlers.
 */
using System;
using System.Windows.Input;

namespace MelneRia.Utils
{
    /// <summary>
    /// Action を実行するコマンド
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
