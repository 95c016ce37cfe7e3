/*
 * Turns an installer exit code or an agent service error code into the ErrorInfo the error screen
 * binds to, and flags whether the failure is an antivirus conflict during an install. Each
 * SetError overload ignores its "no error" value: Success for the installer, AgentNone for the
 * agent. Otherwise the overload logs the code, replaces Error with the factory's result for its
 * error source and calls Reset on it. Both properties have private setters, so only these
 * overloads change them.
 */
using System;
using MELVINIX.Common.Bindings;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Modules.ThreatProtection.ErrorProvider;
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Model;
using Microsoft.Extensions.Logging;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels
{
	/// <summary>
	/// Provide information to render a view with string tables in ThreatProtectionInstallerViewModel.SetError
	/// </summary>
	public class ThreatProtectionErrorViewModel : BindableProperty
	{
		#region Fields
		private readonly ThreatProtectionErrorFactory _threatProtectionErrorFactory;
		private readonly ILogger _logger;
		#endregion


		#region Constructor
		public ThreatProtectionErrorViewModel(ILoggerProvider loggerProvider, ThreatProtectionErrorFactory threatProtectionErrorFactory)
		{
			Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));
			Guard.Requires.NotNull(threatProtectionErrorFactory, nameof(threatProtectionErrorFactory));

			_logger = loggerProvider.CreateLogger(nameof(ThreatProtectionErrorViewModel));
			_threatProtectionErrorFactory = threatProtectionErrorFactory;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets the detail about the error
		/// </summary>
		public ErrorInfo Error
		{
			get => Get<ErrorInfo>();
			private set => Set(value);
		}

		public bool IsAntivirusConflict
		{
			// Stays false until a SetError overload assigns it; the view uses it to tell an
			// antivirus block during install apart from other errors.
			get => Get(defaultValue: false);
			private set => Set(value);
		}
		#endregion

		#region Public Methods
		public void SetError(InstallerExitCode code, RequestAction? requestAction)
		{
			// Success is not an error, so the method returns early and leaves the current Error
			// and IsAntivirusConflict as they were.
			if (code == InstallerExitCode.Success)
			{
				_logger.LogWarning($"{nameof(SetError)} called with Success code, ignoring");

				return;
			}

			// Unknown is still shown as an error; it is only logged at a higher level as well.
			if (code == InstallerExitCode.Unknown)
			{
				_logger.LogError("SetError called with Unknown code, requestAction: {Action}", requestAction);
			}

			_logger.LogWarning("Setting error screen: Code={ExitCode}, Action={Action}", code, requestAction);
			
			// Only BlockedByAntivirus together with an Install request counts. For example,
			// BlockedByAntivirus with a null request action gives false.
			IsAntivirusConflict = code == InstallerExitCode.BlockedByAntivirus && requestAction == RequestAction.Install;
			// Error is assigned before Reset, so Reset runs on the instance that is now exposed.
			Error = _threatProtectionErrorFactory.GetError(ErrorSource.ManagedProduct, code, requestAction);
			Error.Reset();
		}

		public void SetError(AgentServiceErrorCodes code)
		{
			if (code == AgentServiceErrorCodes.AgentNone)
			{
				_logger.LogWarning($"{nameof(SetError)} called with {nameof(AgentServiceErrorCodes.AgentNone)} code, ignoring");

				return;
			}

			_logger.LogWarning("Setting error screen: Agent error code={AgentErrorCode}", code);

			// Agent errors never count as antivirus conflicts, so this clears a flag left by an
			// earlier installer error.
			IsAntivirusConflict = false;
			Error = _threatProtectionErrorFactory.GetError(ErrorSource.AgentService, code);
			Error.Reset();
		}
		#endregion
	}
}
