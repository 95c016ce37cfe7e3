// Stand-in for Prism's DelegateCommandBase: ICommand plumbing, RaiseCanExecuteChanged on the creator's thread, property observation.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext;

        protected DelegateCommandBase()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Tells command sources to query CanExecute again; raised on the thread that created the command.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            OnCanExecuteChanged();
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute(parameter);
        }

        protected virtual void OnCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler == null)
            {
                return;
            }

            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
            {
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            }
            else
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected abstract void Execute(object parameter);

        protected abstract bool CanExecute(object parameter);

        /// <summary>
        /// Raises CanExecuteChanged whenever the property named by the expression (e.g. () => IsBusy) changes on its owner.
        /// </summary>
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression.Body is not MemberExpression member)
            {
                throw new ArgumentException("The expression must name a property, e.g. () => IsBusy.", nameof(propertyExpression));
            }

            object owner = member.Expression is ConstantExpression constant
                ? constant.Value
                : Expression.Lambda<Func<object>>(Expression.Convert(member.Expression, typeof(object))).Compile()();

            if (owner is not INotifyPropertyChanged notifier)
            {
                throw new ArgumentException("The property's owner must implement INotifyPropertyChanged.", nameof(propertyExpression));
            }

            string propertyName = member.Member.Name;
            notifier.PropertyChanged += (sender, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                {
                    RaiseCanExecuteChanged();
                }
            };
        }
    }
}
