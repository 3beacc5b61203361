/*
 * Adapts delegates to WPF's ICommand through RelayCommand, and turns PascalCase names into spaced
 * words through Helper.SplitCamelCaseString.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace LORVEVEL
{
    public class RelayCommand : ICommand
    {
        private Action<object> _executeMethod;

        private Func<object, bool> _canexecuteMethod;

        public RelayCommand(Action<object> executeMethod, Func<object, bool> canexecuteMethod)
        {
            _executeMethod = executeMethod;
            _canexecuteMethod = canexecuteMethod;
        }

        #region ICommand Members  

        public bool CanExecute(object parameter)
        {
            // A null predicate leaves the command disabled rather than always enabled.
            return (_canexecuteMethod != null && _canexecuteMethod(parameter));
        }

        public event EventHandler CanExecuteChanged
        {
            // Re-evaluation follows WPF's global requery event, so nothing here raises it
            // directly.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _executeMethod(parameter);
        }

        #endregion
    }

    public class Helper
    {
        public static string SplitCamelCaseString(string input)
        {
            // A space goes before each capital and Trim drops the leading one, so "MaxValue" gives
            // "Max Value" and "ABC" gives "A B C".
            return Regex.Replace(input, "([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }
    }
}
