/*
 * Runs the Link Checker feedback dialog as a state machine over LinkCheckerFeedbackStates.
 * Selecting a feedback type with an analysis id opens the positive or negative feedback view, and
 * the send command submits through the SDK, moving the machine to Sent, Expired or Failed.
 * Cancelling closes the dialog and returns the machine to Unselected, whose transition resets the
 * form. The private fields _selectedFeedbackType and _feedbackMessage are shared by the commands,
 * CanSend and the sending handler, and the code that changes them re-evaluates SendCommand. While
 * the dialog is open the shell is marked busy.
 */
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.Core;
using MELVINIX.Core.Common.Extensions;
using MELVINIX.Core.Enums;
using MELVINIX.Core.Settings;
using CyviNor.Helpers;
using CyviNor.Services;
using CyviNor.ViewModels;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;
using UILib.Utils;
using VpnSDK;
using VpnSDK.Common.Enums;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using Strings = MELVINIX.Assets.Strings;

namespace CyviNor.Modules.SecurityTools.ViewModels
{
    public class LinkCheckerFeedbackViewModel : BindableProperty, IDialogAware
    {
        // Readonly vars
        private readonly ISDKInternal _sdk;
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Replaced in the constructor by the configured URL settings; its LinkCheckerApiUrl is
        /// passed with each submission.
        /// </summary>
        private readonly UrlSettings _urlSettings = new UrlSettings();

        // Local vars
        private string _feedbackMessage;
        /// <summary>
        /// The chosen feedback type. It is None after Initialize, so CanSend stays false until a
        /// type is selected, and it also decides which feedback view opens.
        /// </summary>
        private LinkAnalysisFeedbackType _selectedFeedbackType;

        /// <inheritdoc cref="IDialogAware.RequestClose"/>
        public event Action<IDialogResult> RequestClose;

        #region Properties

        /// <summary>
        /// Gets title for the dialog
        /// </summary>
        public string Title => "Link Checker feedback";

        /// <summary>
        /// Gets feedback dialog state machine
        /// </summary>
        public StateMachine<LinkCheckerFeedbackStates> StateMachine { get; private set; }

        /// <summary>
        /// Gets or sets input feedback message
        /// </summary>
        public string InputMessage
        {
            get => Get(defaultValue: (string)null);
            set
            {
                // Editing the text clears any earlier send error and copies the text into
                // _feedbackMessage, which is what CanSend checks and what gets sent.
                ErrorMessage = string.Empty;
                _feedbackMessage = value;
                SendCommand.RaiseCanExecuteChanged();
                Set(value);
            }
        }

        /// <summary>
        /// Gets analysis id which is required in the feedback request
        /// </summary>
        public string AnalysisId
        {
            get => Get(defaultValue: (string)null);
            private set => Set(value);
        }

        /// <summary>
        /// Gets or sets value indicating whether positive feedback is selected or not.
        /// </summary>
        public bool IsPositiveSelected
        {
            get => Get(defaultValue: false);
            set => Set(value);
        }

        /// <summary>
        /// Gets or sets value indicating whether negative feedback is selected or not.
        /// </summary>
        public bool IsNegativeSelected
        {
            get => Get(defaultValue: false);
            set => Set(value);
        }

        /// <summary>
        /// Gets value indicating whether dialog content can be modified or not
        /// </summary>
        public bool CanModify => StateMachine.Current != LinkCheckerFeedbackStates.Sending && !(StateMachine.Current == LinkCheckerFeedbackStates.Expired);

        /// <summary>
        /// Gets or sets error message string
        /// </summary>
        public string ErrorMessage
        {
            get => Get(defaultValue: (string)null);
            set => Set(value);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Gets send command
        /// </summary>
        public DelegateCommand<object> SendCommand { get; private set; }

        /// <summary>
        /// Gets cancel command
        /// </summary>
        public DelegateCommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets feedback type selection command
        /// </summary>
        public DelegateCommand<object> SelectFeedbackTypeCommand { get; private set; }

        /// <summary>
        /// Gets predefined feedback message selection command
        /// </summary>
        public DelegateCommand<string> SelectFeedbackKeyCommand { get; private set; }

        #endregion

        #region Methods

        /// <inheritdoc cref="IDialogAware.CanCloseDialog"/>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <inheritdoc cref="IDialogAware.OnDialogClosed"/>
        public void OnDialogClosed()
        {
            ShellViewModel.SetShellBusyState(false, true);
        }

        /// <inheritdoc cref="IDialogAware.OnDialogOpened"/>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Marks the shell busy for as long as the dialog is open; OnDialogClosed clears it.
            ShellViewModel.SetShellBusyState(true, true);
        }

        #endregion

        #region --Constructors--

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkCheckerFeedbackViewModel"/> class.
        /// </summary>
        public LinkCheckerFeedbackViewModel(
            ISDKInternal sdk,
            ILoggerProvider loggerProvider,
            IDialogService dialogService,
            AppSettingsManager settingsManager)
        {
            Guard.Requires.NotNull(sdk, nameof(sdk));
            Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
            Guard.Requires.NotNull(dialogService, nameof(dialogService));
            Guard.Requires.NotNull(settingsManager, nameof(settingsManager));

            this._sdk = sdk;
            _logger = loggerProvider.CreateLogger(nameof(LinkCheckerFeedbackViewModel));
            _dialogService = dialogService;

            // Commands are created before the state machine because Initialize, which is handed to
            // it for the initial state, uses SelectFeedbackTypeCommand, and the InputMessage
            // setter uses SendCommand.
            InitCommands();
            CreateStateMachine();

            _urlSettings = settingsManager.Settings.Urls;
        }

        #endregion

        #region --Private Methods--

        /// <summary>
        /// Initializes commands
        /// </summary>
        private void InitCommands()
        {
            SendCommand = new DelegateCommand<object>(
                 async (result) =>
                 {
                     // The move to Sending runs HandleSendingState; the command parameter is
                     // passed along, but that handler does not use it.
                     await StateMachine.MoveAsync(LinkCheckerFeedbackStates.Sending, result);
                 },
                 _ => CanSend());

            CancelCommand = new DelegateCommand(() =>
            {
                // Allowed from Selected, Failed, Expired and Sending; HandleCancelState closes the
                // dialog and resets the machine to Unselected.
                StateMachine.Move(LinkCheckerFeedbackStates.Cancelled);
            });

            SelectFeedbackTypeCommand = new DelegateCommand<object>(
                (args) =>
                {
                    // Expects an object[] holding the feedback type and the analysis id, which
                    // HandleSelectedState checks; the move is allowed from Unselected and Failed.
                    StateMachine.Move(LinkCheckerFeedbackStates.Selected, args);
                });

            SelectFeedbackKeyCommand = new DelegateCommand<string>((args) =>
            {
                // Clearing InputMessage first also sets _feedbackMessage to empty through the
                // setter, so the localized predefined text assigned next replaces anything typed;
                // a null key leaves no message, which blocks negative sends.
                this.InputMessage = string.Empty;
                this._feedbackMessage = args == null ? null : LocalizationHelper.Get(args, ApplicationHelper.DefaultCulture);
                this.SendCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Checks whether feedback submitting is allowed or not
        /// </summary>
        private bool CanSend()
        {
            // For example, Positive in state Selected gives true, Negative with the message "  "
            // gives false, and type None gives false; no type can send while Sending or Expired.
            bool canAttempt = StateMachine.Current != LinkCheckerFeedbackStates.Sending && !(StateMachine.Current == LinkCheckerFeedbackStates.Expired);

            if (_selectedFeedbackType == LinkAnalysisFeedbackType.Positive)
            {
                return canAttempt;
            }

            if (_selectedFeedbackType == LinkAnalysisFeedbackType.Negative && !string.IsNullOrWhiteSpace(_feedbackMessage))
            {
                return canAttempt;
            }

            return false;
        }

        /// <summary>
        /// Performs feedback submitting after Send command change state machine to the Sending state
        /// </summary>
        private async Task HandleSendingState()
        {
            // Starts as Failed, so any exception not recognized below ends in the Failed state.
            LinkCheckerFeedbackStates result = LinkCheckerFeedbackStates.Failed;
            // Refreshes CanModify and clears the previous error before the request starts.
            RaisePropertyChanged(nameof(CanModify));
            ErrorMessage = string.Empty;

            try
            {
                _logger.LogDebug("Sending feedback for the anlysis " + AnalysisId);
                
                // _feedbackMessage holds either a predefined message chosen with
                // SelectFeedbackKeyCommand or the typed text copied by the InputMessage setter;
                // InputMessage is used only when _feedbackMessage is null.
                var message = _feedbackMessage ?? InputMessage;
                await _sdk.SubmitLinkCheckerFeedback(AnalysisId, false, _selectedFeedbackType, message, _urlSettings.LinkCheckerApiUrl);

                result = LinkCheckerFeedbackStates.Sent;
            }
            catch (LinkAnalysisException apiException)
            {
                // Only the missing-analysis error maps to Expired; other API error types keep the
                // Failed result.
                if (apiException.ErrorType == ApiErrorType.Analysis_NotExists_Id)
                {
                    result = LinkCheckerFeedbackStates.Expired;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while sending the feedback");
            }

            if (result != LinkCheckerFeedbackStates.Sent)
            {
                // Sent leaves ErrorMessage empty; Expired and Failed each get their own localized
                // text.
                ErrorMessage = result == LinkCheckerFeedbackStates.Expired
                    ? Strings.ErrorExpiredAnalysis
                    : Strings.FeedbackSendFailed;
            }

            // Moving from Sending to the result runs that transition's handler: Sent closes the
            // dialog, while Expired and Failed refresh CanModify.
            StateMachine.Move(result);
        }

        /// <summary>
        /// Performs change layout depend on selected feedback type
        /// </summary>
        /// <param name="args">first argument must be of <see cref="LinkAnalysisFeedbackType"/> enum an the second one is analysis id.</param>
        private void HandleSelectedState(object args)
        {
            // For example, new object[] { LinkAnalysisFeedbackType.Negative, "id" } passes; a
            // two-element array with the items swapped, or an array of any other length, falls to
            // the error branch.
            if (args is object[] parameters && parameters is { Length: 2 }
                && parameters[0] is LinkAnalysisFeedbackType type
                && parameters[1] is string id)
            {
                // Resets the message, type and id before opening the view, so text from an earlier
                // selection is not sent with this one.
                InputMessage = string.Empty;
                _feedbackMessage = null;
                _selectedFeedbackType = type;
                AnalysisId = id;
                SendCommand.RaiseCanExecuteChanged();

                // Any type other than Positive, including None, opens the negative feedback view.
                var viewName = type == LinkAnalysisFeedbackType.Positive ? "LinkCheckerPositiveFeedbackView" : "LinkCheckerNegativeFeedbackView";
                _dialogService.ShowDialog(viewName);
            }
            else
            {
                _logger.LogError($"Selected state handler: Invalid parameters.Length={(args as object[])?.Length}");
            }
        }

        /// <summary>
        /// Handle sent feedback state
        /// </summary>
        private void HandleSentState()
        {
            // Closes the dialog with a null result, routed through the display-thread helper since
            // this runs after the awaited SDK call.
            UIHelper.RunOnDisplayThread(() => RaiseRequestClose(null));
        }

        /// <summary>
        /// Moving to Unselected runs the Cancelled-to-Unselected handler, Initialize, which clears
        /// the type, texts and selection flags.
        /// </summary>
        private void HandleCancelState()
        {
            // Closes the previously opened window.
            UIHelper.RunOnDisplayThread(() => RaiseRequestClose(new DialogResult(ButtonResult.Cancel)));

            // Last action needs for next usage.
            StateMachine.Move(LinkCheckerFeedbackStates.Unselected);
        }

        /// <summary>
        /// Handles expired feedback state
        /// </summary>
        private void HandleExpiredState()
        {
            // Expired turns off editing through CanModify and sending through CanSend; the table
            // gives this state only one way out, to Cancelled.
            RaisePropertyChanged(nameof(CanModify));
            SendCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Creates the state machine of the feedback dialog.
        /// </summary>
        private void CreateStateMachine(LinkCheckerFeedbackStates initialState = LinkCheckerFeedbackStates.Unselected)
        {
            // Each Add registers a from-to state pair with its handler. Failed can go back to
            // Sending for a retry, to Selected, or to Cancelled, and Unselected is reached from
            // Cancelled, where the form is reset.
            StateMachine = new StateMachine<LinkCheckerFeedbackStates>(
                    initialState,
                    _ => Initialize())
                .Add(LinkCheckerFeedbackStates.Cancelled, LinkCheckerFeedbackStates.Unselected, _ => Initialize())
                .Add(LinkCheckerFeedbackStates.Selected, LinkCheckerFeedbackStates.Sending,
                    async _ => await HandleSendingState())
                .Add(LinkCheckerFeedbackStates.Failed, LinkCheckerFeedbackStates.Sending,
                     async _ => await HandleSendingState())
                .Add(LinkCheckerFeedbackStates.Sending, LinkCheckerFeedbackStates.Sent, _ => HandleSentState())
                .Add(LinkCheckerFeedbackStates.Sending, LinkCheckerFeedbackStates.Expired, _ => HandleExpiredState())
                .Add(LinkCheckerFeedbackStates.Failed, LinkCheckerFeedbackStates.Selected, HandleSelectedState)
                .Add(LinkCheckerFeedbackStates.Unselected, LinkCheckerFeedbackStates.Selected, HandleSelectedState)
                .Add(LinkCheckerFeedbackStates.Sending, LinkCheckerFeedbackStates.Failed, _ => RaisePropertyChanged(nameof(CanModify)))
                .Add(LinkCheckerFeedbackStates.Expired, LinkCheckerFeedbackStates.Cancelled, _ => HandleCancelState())
                .Add(LinkCheckerFeedbackStates.Selected, LinkCheckerFeedbackStates.Cancelled, _ => HandleCancelState())
                .Add(LinkCheckerFeedbackStates.Failed, LinkCheckerFeedbackStates.Cancelled, _ => HandleCancelState())
                .Add(LinkCheckerFeedbackStates.Sending, LinkCheckerFeedbackStates.Cancelled, _ => HandleCancelState());
        }

        private void Initialize()
        {
            // Resetting to None keeps CanSend false until the next selection.
            _selectedFeedbackType = LinkAnalysisFeedbackType.None;
            SelectFeedbackTypeCommand.RaiseCanExecuteChanged();
            // Goes through the InputMessage setter, so _feedbackMessage is also emptied and
            // SendCommand is re-evaluated.
            InputMessage = string.Empty;
            ErrorMessage = string.Empty;
            IsPositiveSelected = false;
            IsNegativeSelected = false;
        }

        private void RaiseRequestClose(IDialogResult dialogResult)
        {
            // Receives a null result when the feedback was sent and a Cancel result when the
            // dialog was cancelled.
            RequestClose?.Invoke(dialogResult);
        }
        #endregion
    }
}
