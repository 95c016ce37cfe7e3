namespace CyviNor.Services.Dialogs.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using MELVINIX.Assets;
    using MELVINIX.Services.Dialogs.Dtos;
    using CyviNor.Utils;
    using CyviNor.ViewModels;
    using Prism.Commands;
    using Prism.Services.Dialogs;
    using UILib.Utils;

    /// <summary>
    /// Represents an extended show dialog view with additional information and control.
    /// </summary>
    internal class ExtendedDialogViewModel : DialogViewModel, IDialogAware
    {
        /// <summary>
        /// The action list
        /// </summary>
        private readonly ObservableCollection<DialogActionEx> _actionList = new ObservableCollection<DialogActionEx>();

        /// <summary>
        /// The close token registration.
        /// </summary>
        private CancellationTokenRegistration _closeTokenRegistration;

        /// <summary>
        /// Indicates whether a close request has already been made.
        /// </summary>
        private bool _closeRequested;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedDialogViewModel" /> class.
        /// </summary>
        public ExtendedDialogViewModel()
        {
            this.CloseDialogCommand = new DelegateCommand<DialogActionEx>(this.CloseDialog);

            if (UIHelper.IsInDesignMode(System.Windows.Application.Current.MainWindow))
            {
                // do nothing
                return;
            }
        }

        /// <summary>
        /// Gets or sets the contextual message.
        /// </summary>
        /// <value>
        /// The contextual message.
        /// </value>
        public string ContextualMessage
        {
            get { return this.Get<string>(nameof(this.ContextualMessage)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public ToolTipIcon MessageType
        {
            get { return this.Get<ToolTipIcon>(nameof(this.MessageType)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// This indicates that actions on the view are in progress and block closure.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get { return this.Get<bool>(nameof(this.IsBusy)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets the action list.
        /// </summary>
        /// <value>
        /// The action list.
        /// </value>
        public new ObservableCollection<DialogActionEx> ActionList => this._actionList;

        /// <summary>
        /// Gets the close dialog command.
        /// </summary>
        /// <value>
        /// The close dialog command.
        /// </value>
        public new DelegateCommand<DialogActionEx> CloseDialogCommand { get; private set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            get { return this.Get<string>(nameof(this.Description)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Called when the dialog is closed.
        /// Disposes of the close token registration.
        /// </summary>
        void IDialogAware.OnDialogClosed()
        {
            this._closeTokenRegistration.Dispose();
        }

        /// <summary>
        /// Called when the dialog is opened.
        /// Registers closing on cancellation when required.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        void IDialogAware.OnDialogOpened(IDialogParameters parameters)
        {
            ShellViewModel.SetShellBusyState(busyState: true, blurBackground: true);

            this._closeRequested = false;
            this.Title = parameters?.GetValue<string>(nameof(this.Title));
            this.Message = parameters?.GetValue<string>(nameof(this.Message));
            this.Description = parameters?.GetValue<string>(nameof(this.Description));
            this.NarratorTitle = parameters?.GetValue<string>(nameof(this.NarratorTitle));
            this.NarratorMessage = parameters?.GetValue<string>(nameof(this.NarratorMessage));
            this.ContextualMessage = parameters?.GetValue<string>(nameof(this.ContextualMessage));
            this.MessageType = parameters?.GetValue<ToolTipIcon>(nameof(this.MessageType)) ?? ToolTipIcon.None;

            List<DialogActionEx> actions = parameters?.GetValue<List<DialogActionEx>>(nameof(this.ActionList));

            this.ActionList.Clear();

            if (actions != null && actions.Any())
            {
                actions.ForEach((DialogActionEx action) => this.ActionList.Add(action));
            }
            else
            {
                this.ActionList.Add(DialogActionHelper.CreateActionButton(Strings.OK, ButtonResult.OK));
            }

            this.CancellationToken = parameters.GetValue<CancellationToken>(nameof(this.CancellationToken));

            if (this.CancellationToken.CanBeCanceled)
            {
                this._closeTokenRegistration = this.CancellationToken.Register(() => UIHelper.RunOnDisplayThread(this.CloseFromToken));
            }
        }

        /// <summary>
        /// Method to perform close dialog navigation.
        /// Overriden this method to customize dialog result.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        protected virtual async void CloseDialog(DialogActionEx parameter)
        {
            var result = parameter.Value;
            var parameters = new DialogParameters();

            bool success = true;

            // A specified Func indicates that there is a task associated with the button.
            if (parameter.Action != null)
            {
                // Display progress/busy indicator.
                this.IsBusy = true;

                try
                {
                    // Invoke the action, waiting for it to complete.
                    success = await parameter.Action();
                }
                catch (Exception)
                {
                    success = false;
                }
                finally
                {
                    // Hide progress/busy indicator.
                    this.IsBusy = false;
                }

                if (!success)
                {
                    this.ContextualMessage = Strings.GeneralActionError;
                    this.MessageType = ToolTipIcon.Error;
                }
            }

            // Only close the dialog if successful.
            if (success)
            {
                // Safe-guard to prevent a close request being made multiple times.
                this.RequestCloseOnce(new Prism.Services.Dialogs.DialogResult(result, parameters));
            }
        }

        /// <summary>
        /// Reports whether the dialog can be closed from the cancellation token.
        /// Only close the dialog if a task is not executing on the main thread.
        /// </summary>
        private void CloseFromToken()
        {
            if (this.IsBusy)
            {
                return;
            }

            this.RequestCloseOnce(new Prism.Services.Dialogs.DialogResult(ButtonResult.None));
        }

        /// <summary>
        /// Requests for the dialog to be closed if it hasn't already been requested.
        /// </summary>
        /// <param name="result">The result.</param>
        private void RequestCloseOnce(IDialogResult result)
        {
            if (this._closeRequested)
            {
                return;
            }

            this._closeRequested = true;

            ShellViewModel.SetShellBusyState(busyState: false, blurBackground: true);
            this.RaiseRequestClose(result);
        }
    }
}
