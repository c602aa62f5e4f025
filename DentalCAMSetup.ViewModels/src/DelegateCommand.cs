/*
 * Wraps a pair of delegates as a WPF command. Execute and CanExecute pass the parameter on to the
 * supplied delegates, and any exception they throw goes to ExceptionHandler instead of reaching
 * the binding. RaiseCanExecuteChanged fires CanExecuteChanged directly when the shared static
 * WPFContext reports it is synchronized; otherwise it re-enters itself through that context. The
 * overload taking an object uses reflection to raise the event on each of its properties whose
 * name ends in "Command".
 */
using System;
using System.Linq;
using System.Windows.Input;
using DentalCAM.Utils;

namespace DentalCAMSetup.ViewModels
{
    public class DelegateCommand : ICommand
    {
        // application context for wpf classes
        private static readonly WPFContext context = new WPFContext();

        private readonly Predicate<object> canExecute;
        private readonly Action<object> execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> _execute, Predicate<object> _canExecute = null)
        {
            this.execute = _execute;
            this.canExecute = _canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate supplied, the command is always enabled.
            if (this.canExecute == null)
                return true;

            try
            {
                return this.canExecute(parameter);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ShowDebugException(ex);
            }
            // A predicate that throws disables the command rather than leaving it enabled.
            return false;
        }

        public void Execute(object parameter)
        {
            try
            {
                this.execute(parameter);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ShowException(ex);
            }
        }

        public void RaiseCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
            {
                if (context.IsSynchronized)
                    this.CanExecuteChanged(this, EventArgs.Empty);
                else
                {
                    // Re-enters this method through the context; once IsSynchronized holds there,
                    // the event is raised directly.
                    context.Invoke(new Action(delegate {
                        this.RaiseCanExecuteChanged();
                    }));
                }
            }
        }

        public void RaiseCanExecuteChanged(Object obj)
        {
            var properties = obj.GetType().GetProperties();
            var commandProperties = properties.Where(prop => prop.Name.EndsWith("Command"));

            foreach (var item in commandProperties)
            {
                // Each property whose name ends in "Command" is expected to hold a non-null
                // DelegateCommand; any other value makes the cast or the call throw.
                var dc = (DelegateCommand) item.GetValue(obj, null);
                dc.RaiseCanExecuteChanged();
            }
        }
    }
}
