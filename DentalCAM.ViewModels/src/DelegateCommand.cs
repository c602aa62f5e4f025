/*
 * An ICommand that wraps delegates, catches exceptions from them and sends those to the shared
 * exception handler. Change notifications are raised through a shared WPF context, so callers on
 * any thread can request one.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using System.Linq;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
    public class DelegateCommand : ICommand
    {
        private readonly Predicate<object> canExecute;
        private readonly Action<object> execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> _execute, Predicate<object> _canExecute = null)
        {
            this.execute = _execute;
            this.canExecute = _canExecute;
        }

        /// <summary>
        /// With no predicate the command is always executable; if the predicate throws, the error
        /// is shown as a debug exception and false is returned.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            try
            {
                if (this.canExecute == null)
                    return true;

                return this.canExecute(parameter);

            }
            catch (Exception ex)
            {
                ExceptionHandler.ShowDebugException(ex);
            }

            return false;
        }

        /// <summary>
        /// Exceptions from the action are shown to the user and not rethrown, so callers never see
        /// them.
        /// </summary>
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

        /// <summary>
        /// When the shared context is not synchronized, the same call is invoked through the
        /// context, and the event is raised there.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                if (context.IsSynchronized)
                {
                    CanExecuteChanged(this, EventArgs.Empty);
                }
                else
                {
                    context.Invoke(new Action(() =>
                    {
                        RaiseCanExecuteChanged();
                    }));
                }
            }
        }

        /// <summary>
        /// Uses reflection to find every public property of obj whose name ends in "Command"; each
        /// of these must hold a non-null DelegateCommand, or the cast or call fails.
        /// </summary>
        public void RaiseCanExecuteChanged(object obj)
        {
            PropertyInfo[] properties = obj.GetType().GetProperties();
            var commands = properties.Where(prop => prop.Name.EndsWith("Command"));
            foreach (PropertyInfo info in commands)
            {
                ((DelegateCommand)info.GetValue(obj, null)).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// One context is shared by all instances.
        /// </summary>
        private static readonly WPFContext context = new WPFContext();
    }
}
