/*
 * Base for error providers that turn an error code into an ErrorInfo and build the buttons
 * attached to it. Subclasses supply Source and GetError. CreateAction wraps a plain delegate in a
 * command. CreateAsyncAction wraps a cancellable task and keeps the action's busy flag and error
 * text in step with each run. The logger it writes to is created once in the constructor.
 */
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Model;
using Microsoft.Extensions.Logging;
using Prism.Commands;

using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider
{
    public abstract class ErrorProvider
    {
        private readonly ILogger _logger;

        protected ILogger Logger => _logger;
        public abstract ErrorSource Source { get; }

        protected string DefaultButtonStyleKey => "SecondaryButton";
        protected string BusyPrimaryCenterButtonKey => "BusyPrimaryCenterButton";

        public abstract ErrorInfo GetError(object code, params object[] args);

        protected ErrorProvider(ILoggerProvider loggerProvider)
        {
            Guard.Requires.NotNull(loggerProvider);
            // GetType() returns the runtime subclass, so log entries are grouped under the
            // concrete provider's name rather than the base class.
            _logger = loggerProvider.CreateLogger(GetType().Name);
        }

        #region Element creators

        protected ErrorAction CreateAction(string labelKey, string styleKey, Action execute) {
            return new ErrorAction { LabelKey = labelKey, StyleKey = styleKey, Action = new DelegateCommand(execute) };
        }

        protected ErrorAction CreateAsyncAction(
            string labelKey,
            string styleKey,
            Func<CancellationToken, Task<bool>> execute,
            Action<bool, Exception?>? onCompleted = null) {
            // One token source per action, captured by the command lambda and so shared by every
            // run of that command.
            var cts = new CancellationTokenSource();

            var action = new ErrorAction {
                LabelKey = labelKey,
                StyleKey = styleKey
            };

            action.Action = new DelegateCommand(async () => {
                bool success = false;
                Exception? error = null;

                try {
                    action.IsBusy = true;
                    action.ErrorMessage = null;
                    action.ErrorMessageKey = null;

                    // A false result counts as a failure and sets a fixed message, while an
                    // exception shows its own Message instead. In both cases the finally block
                    // clears IsBusy and passes (success, error) to onCompleted, where error is
                    // non-null only when execute threw.
                    success = await execute(cts.Token).ConfigureAwait(false);

                    if (!success) {
                        _logger.LogWarning("Action {LabelKey} completed with failure", labelKey);
                        action.ErrorMessage = "Operation failed. Please try again.";
                    }
                }
                catch (Exception ex) {
                    _logger.LogError(ex, "Action {LabelKey} threw exception", labelKey);
                    error = ex;
                    action.ErrorMessage = ex.Message;
                }
                finally {
                    action.IsBusy = false;
                    onCompleted?.Invoke(success, error);
                }
            });

            return action;
        }

        #endregion
    }
}
