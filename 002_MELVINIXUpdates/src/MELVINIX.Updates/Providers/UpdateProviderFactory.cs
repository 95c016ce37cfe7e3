/*
 * Creates an AppCastXmlUpdateProvider for a given app name and hands it the logger, which the
 * constructor requires to be non-null.
 */
using MELVINIX.Updates.Interfaces;
using MELVINIX.Updates.Providers.Sparkle;

using Microsoft.Extensions.Logging;

namespace MELVINIX.Updates.Providers;

public class UpdateProviderFactory(ILogger logger)
{
	private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

	public IUpdateProvider CreateSparkleProvider(string appName)
	{
		return new AppCastXmlUpdateProvider(appName, _logger);
	}
}
