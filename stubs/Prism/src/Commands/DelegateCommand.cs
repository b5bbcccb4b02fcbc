// Stand-in for Prism 4's commands (not the real library): an ICommand that calls delegates.
using System;
using System.Windows.Input;

namespace Microsoft.Practices.Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Action<object> m_Execute;
        private readonly Func<object, bool> m_CanExecute;

        protected DelegateCommandBase(Action<object> executeMethod, Func<object, bool> canExecuteMethod)
        {
            if (executeMethod == null || canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }
            m_Execute = executeMethod;
            m_CanExecute = canExecuteMethod;
        }

        /// <summary>
        /// This stub holds CanExecuteChanged handlers by strong references, unlike Prism 4, which
        /// keeps them through weak references.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) { return m_CanExecute(parameter); }
        void ICommand.Execute(object parameter) { m_Execute(parameter); }

        protected bool CanExecute(object parameter) { return m_CanExecute(parameter); }
        protected void Execute(object parameter) { m_Execute(parameter); }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod())
        {
            if (executeMethod == null || canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }
        }

        public void Execute() { Execute(null); }
        public bool CanExecute() { return CanExecute(null); }
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, o => true)
        {
        }

        /// <summary>
        /// This stub does not check T, unlike Prism 4, which throws InvalidCastException when T is
        /// a value type that is not Nullable.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(o => executeMethod((T)o), o => canExecuteMethod((T)o))
        {
            if (executeMethod == null || canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }
        }

        public void Execute(T parameter) { base.Execute(parameter); }
        public bool CanExecute(T parameter) { return base.CanExecute(parameter); }
    }
}
