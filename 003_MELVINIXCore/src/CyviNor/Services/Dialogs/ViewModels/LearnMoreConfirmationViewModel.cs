namespace CyviNor.Services.Dialogs.ViewModels
{
    using MELVINIX.Common.Helpers;
    using Prism.Commands;
    using Prism.Services.Dialogs;

    /// <summary>
    /// View model for a confirmation dialog that can display a "learn more" link.
    /// </summary>
    public class LearnMoreConfirmationViewModel : DialogViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LearnMoreConfirmationViewModel"/> class.
        /// </summary>
        public LearnMoreConfirmationViewModel()
        {
            // The URL arrives as the command parameter. The command does not read LearnMoreUrl
            // itself.
            this.OpenLearnMoreCommand = new DelegateCommand<string>(this.OpenLearnMore);
        }

        /// <summary>
        /// Gets the open learn more command.
        /// </summary>
        /// <value>
        /// The open learn more command.
        /// </value>
        public DelegateCommand<string> OpenLearnMoreCommand { get; }

        /// <summary>
        /// Gets or sets the URL where the user can learn more.
        /// </summary>
        /// <value>
        /// The URL where the user can learn more.
        /// </value>
        public string LearnMoreUrl
        {
            get { return this.Get<string>(); }
            set { this.Set(value); }
        }

        /// <summary>
        /// Gets or sets the confirm button text.
        /// </summary>
        /// <value>
        /// The confirm button text.
        /// </value>
        public string ConfirmButtonText
        {
            get { return this.Get<string>(); }
            set { this.Set(value); }
        }

        /// <inheritdoc />
        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // The parameter keys must match the property names. If parameters is null, both
            // properties become null.
            this.LearnMoreUrl = parameters?.GetValue<string>(nameof(this.LearnMoreUrl));
            this.ConfirmButtonText = parameters?.GetValue<string>(nameof(this.ConfirmButtonText));
        }

        /// <summary>
        /// Opens the learn more URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        private void OpenLearnMore(string url)
        {
            // Opens whatever string the command parameter supplied, which need not equal
            // LearnMoreUrl.
            ProcessUtils.LaunchUrl(url);
        }
    }
}
