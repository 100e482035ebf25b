/*
 * Gives view models change notification that is raised on the UI thread, plus two ICommand
 * implementations for XAML bindings. Set stores a new value and notifies only when it differs.
 * RaisePropertyChanged invokes handlers directly on the UI thread and hands the call off to
 * UiDispatch otherwise.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace WelnoVik
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Values are compared with object.Equals, so reference types without value equality notify
        /// on every new instance.
        /// </summary>
        protected void Set<T>(string propertyName, ref T field, T value)
        {
            if (Equals(field, value))
                return;
            field = value;
            RaisePropertyChanged(propertyName);
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copied to a local so an unsubscribe between the null check and the call can't null
            // it.
            var h = PropertyChanged;
            if (h == null) return;
            // When UiDispatch.Queue is unset, HasThreadAccess is false and RunAtUI drops the call,
            // so no notification is raised.
            if (UiDispatch.HasThreadAccess)
            {
                h(this, new PropertyChangedEventArgs(propertyName));
                return;
            }
            UiDispatch.RunAtUI(() => h(this, new PropertyChangedEventArgs(propertyName)));
        }
    }

    public class SimpleCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private readonly Action<object> _action;
        private bool _canExecute = true;

        public bool CanBeExecute
        {
            get => _canExecute;
            // Raises CanExecuteChanged on every set, even when the value is unchanged.
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public SimpleCommand(Action<object> action)
        {
            _action = action;
        }

        public bool CanExecute(object parameter) => _canExecute;
        /// <summary>
        /// Runs the action without consulting CanExecute; callers and bound controls must check it
        /// themselves.
        /// </summary>
        public void Execute(object parameter) => _action(parameter);
    }

    public class XamlCommand<T> : ICommand
    {
        public event EventHandler CanExecuteChanged;
        private readonly Action<T> _action;

        public XamlCommand(Action<T> action)
        {
            _action = action;
        }

        /// <summary>
        /// Always enabled; RaiseCanExecuteChanged only prompts bindings to query this again.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A parameter that isn't a T arrives as default(T); for example, a string passed to
        /// XamlCommand&lt;int&gt; yields 0.
        /// </summary>
        public void Execute(object parameter) => _action(parameter is T t ? t : default);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
