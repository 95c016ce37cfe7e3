namespace CyviNor.Services.Dialogs.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using CyviNor.Enums;
    using MELVINIX.Assets;
    using MELVINIX.Common.Bindings;
    using MELVINIX.Services.Dialogs.Dtos;
    using CyviNor.Utils;
    using CyviNor.ViewModels;
    using Prism.Commands;
    using Prism.Services.Dialogs;

    /// <summary>
    /// Represents a concept of a standard view model in the context of prism dialog control.
    /// </summary>
    public class DialogViewModel : BindableProperty, IDialogAware
    {
        /// <summary>
        /// The action list
        /// </summary>
        private readonly ObservableCollection<DialogAction> _actionList = new ObservableCollection<DialogAction>();

        /// <summary>
        /// The back dispatcher timer.
        /// </summary>
        private DispatcherTimer _backDispatcherTimer;

        /// <summary>
        /// The close token registration.
        /// </summary>
        private CancellationTokenRegistration _closeTokenRegistration;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogViewModel"/> class.
        /// </summary>
        public DialogViewModel()
        {
            this.CloseDialogCommand = new DelegateCommand<string>(this.CloseDialog);
            this.ContentTextAlignment = TextAlignment.Left;
            this.ActionsAlignment = HorizontalAlignment.Right;

            if (UILib.Utils.UIHelper.IsInDesignMode(Application.Current.MainWindow))
            {
                // do nothing
                return;
            }
        }

        /// <summary>
        /// Occurs when [request close].
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Gets the close dialog command.
        /// </summary>
        /// <value>
        /// The close dialog command.
        /// </value>
        public DelegateCommand<string> CloseDialogCommand { get; private set; }

        /// <summary>
        /// Gets or sets the type of the dialog.
        /// </summary>
        /// <value>
        /// The type of the dialog.
        /// </value>
        public DialogType? DialogType
        {
            get { return this.Get<DialogType?>(nameof(this.DialogType)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title
        {
            get { return this.Get<string>(nameof(this.Title)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the narrator title. If no provided, it fallback to <see cref="Title"/>.
        /// </summary>
        /// <value>
        /// The narrator title.
        /// </value>
        public string NarratorTitle
        {
            get
            {
                string result = this.Get<string>(nameof(this.NarratorTitle));

                return string.IsNullOrWhiteSpace(result) ? this.Title : result;
            }

            set
            {
                this.Set(value);
            }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message
        {
            get { return this.Get<string>(nameof(this.Message)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the narrator message. If not provided, it falls back to <see cref="Message"/>.
        /// </summary>
        /// <value>
        /// The narrator message.
        /// </value>
        public string NarratorMessage
        {
            get
            {
                string result = this.Get<string>(nameof(this.NarratorMessage));

                return string.IsNullOrWhiteSpace(result) ? this.Message : result;
            }

            set
            {
                this.Set(value);
            }
        }

        /// <summary>
        /// Gets or sets the message template with seconds.
        /// </summary>
        /// <value>
        /// The message template with seconds.
        /// </value>
        public string MessageTemplateWithSeconds
        {
            get { return this.Get<string>(nameof(this.MessageTemplateWithSeconds)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can be ignored.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can be ignored; otherwise, <c>false</c>.
        /// </value>
        public bool CanBeIgnored
        {
            get { return this.Get<bool>(nameof(this.CanBeIgnored)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is ignored.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is ignored; otherwise, <c>false</c>.
        /// </value>
        public bool IsIgnored
        {
            get { return this.Get<bool>(nameof(this.IsIgnored)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is content centered.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is content centered; otherwise, <c>false</c>.
        /// </value>
        public bool IsContentCentered
        {
            get { return this.Get<bool>(nameof(this.IsContentCentered)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the content text alignment.
        /// </summary>
        /// <value>
        /// The content text alignment.
        /// </value>
        public TextAlignment ContentTextAlignment
        {
            get { return this.Get<TextAlignment>(nameof(this.ContentTextAlignment)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the actions alignment.
        /// </summary>
        /// <value>
        /// The actions alignment.
        /// </value>
        public HorizontalAlignment ActionsAlignment
        {
            get { return this.Get<HorizontalAlignment>(nameof(this.ActionsAlignment)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the close after period.
        /// </summary>
        /// <value>
        /// The close after period.
        /// </value>
        public TimeSpan CloseAfterPeriod
        {
            get { return this.Get<TimeSpan>(nameof(this.CloseAfterPeriod)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the data.
        /// Intended for passing custom data to the view.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public object Data
        {
            get { return this.Get<object>(nameof(this.Data)); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the cancellation token used to determine if this view model is closeable.
        /// </summary>
        /// <value>
        /// The cancellation token.
        /// </value>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets the action list.
        /// </summary>
        /// <value>
        /// The action list.
        /// </value>
        public ObservableCollection<DialogAction> ActionList => this._actionList;

        /// <summary>
        /// Implementation of <see cref="IDialogAware.CanCloseDialog"/>.
        /// As standard, always returns true.
        /// </summary>
        /// <returns>
        ///   <c>true</c>.
        /// </returns>
        public virtual bool CanCloseDialog() => true;

        /// <summary>
        /// Implementation of <see cref="IDialogAware.OnDialogClosed"/>.
        /// Stops timers and disposes of anything that was required initially on open.
        /// </summary>
        public virtual void OnDialogClosed()
        {
            this._backDispatcherTimer?.Stop();
            this._closeTokenRegistration.Dispose();
        }

        /// <summary>
        /// Implementation of <see cref="IDialogAware.OnDialogOpened"/>.
        /// Starts timers when required.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        // ReSharper disable once FunctionComplexityOverflow
        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
            ShellViewModel.SetShellBusyState(busyState: true, blurBackground: true);

            this.Title = parameters?.GetValue<string>(nameof(this.Title));
            this.Message = parameters?.GetValue<string>(nameof(this.Message));
            this.NarratorTitle = parameters?.GetValue<string>(nameof(this.NarratorTitle));
            this.NarratorMessage = parameters?.GetValue<string>(nameof(this.NarratorMessage));

            if (Enum.TryParse(parameters?.GetValue<string>(nameof(this.DialogType)), out DialogType result))
            {
                this.DialogType = result;
            }

            this.CanBeIgnored = parameters.GetValue<bool>(nameof(this.CanBeIgnored));
            this.Data = parameters.GetValue<object>(nameof(this.Data));
            this.IsContentCentered = parameters.GetValue<bool>(nameof(this.IsContentCentered));

            if (this.IsContentCentered)
            {
                this.ContentTextAlignment = TextAlignment.Center;
                this.ActionsAlignment = HorizontalAlignment.Center;
            }

            List<DialogAction> actions = parameters?.GetValue<List<DialogAction>>(nameof(this.ActionList));

            this.ActionList.Clear();

            if (actions != null && actions.Any())
            {
                actions.ForEach((DialogAction action) => this.ActionList.Add(action));
            }
            else
            {
                this.ActionList.Add(DialogActionHelper.CreateButton(Strings.OK, ButtonResult.OK));
            }
            if (this.DialogType == Enums.DialogType.SelfClosableOrCloseOnly)
            {
                this.MessageTemplateWithSeconds = parameters?.GetValue<string>(nameof(this.MessageTemplateWithSeconds));
                this.CloseAfterPeriod = parameters?.GetValue<TimeSpan>(nameof(this.CloseAfterPeriod)) ?? default;
                this.CancellationToken = parameters?.GetValue<CancellationToken>(nameof(this.CancellationToken)) ?? default;
                this._closeTokenRegistration = this.CancellationToken.Register(() => UILib.Utils.UIHelper.RunOnDisplayThread(() => this.CloseDialog(string.Empty)));

                double backTimerSecs = this.CloseAfterPeriod.TotalSeconds;
                this.Message = string.Format(this.MessageTemplateWithSeconds, backTimerSecs);
                this._backDispatcherTimer = new DispatcherTimer();
                this._backDispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                this._backDispatcherTimer.Tick += (o, e) => this.Message = string.Format(this.MessageTemplateWithSeconds, --backTimerSecs);
                this._backDispatcherTimer.Start();
            }
            else
            {
                this.CancellationToken = parameters.GetValue<CancellationToken>(nameof(this.CancellationToken));

                if (this.CancellationToken.CanBeCanceled)
                {
                    this._closeTokenRegistration = this.CancellationToken.Register(() => UILib.Utils.UIHelper.RunOnDisplayThread(() => this.CloseDialog(string.Empty)));
                }
            }
        }

        /// <summary>
        /// Method to perform close dialog navigation.
        /// Overriden this method to customize dialog result.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        protected virtual void CloseDialog(string parameter)
        {
            ButtonResult result = ButtonResult.None;

            switch (this.DialogType)
            {
                case Enums.DialogType.CloseOnly:
                    result = ButtonResult.OK;
                    break;
                case Enums.DialogType.SelfClosableOrCloseOnly:
                    switch (parameter?.ToLower(CultureInfo.InvariantCulture))
                    {
                        case "true":
                            result = ButtonResult.OK;
                            break;
                        case "cancel":
                            result = ButtonResult.Cancel;
                            break;
                    }

                    break;
                default:
                    if (!string.IsNullOrEmpty(parameter))
                    {
                        result = (ButtonResult)Enum.Parse(typeof(ButtonResult), parameter);
                    }

                    break;
            }

            DialogParameters dialogParameters = new DialogParameters();

            if (this.CanBeIgnored)
            {
                dialogParameters.Add(nameof(this.IsIgnored), this.IsIgnored);
            }

            ShellViewModel.SetShellBusyState(busyState: false, blurBackground: true);
            this.RaiseRequestClose(new DialogResult(result, dialogParameters));
        }

        /// <summary>
        /// Raises <see cref="E:RequestClose" /> event.
        /// </summary>
        /// <param name="dialogResult">The dialog result.</param>
        protected virtual void RaiseRequestClose(IDialogResult dialogResult)
        {
            this.RequestClose?.Invoke(dialogResult);
        }
    }
}
