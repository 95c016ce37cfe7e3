using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Installation;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVINIX.Orchestrator.Core.Factories
{
    /// <summary>
    /// Factory for creating installation checkers based on ProductAccess.
    /// </summary>
    public class InstallationCheckerFactory
    {
        private readonly IReadOnlyDictionary<ProductAccess, IInstallationChecker> _checkersByProductAccess;
        private readonly ILogger _logger;

        public InstallationCheckerFactory(
            IEnumerable<IInstallationChecker> checkers, 
            ILoggerProvider loggerProvider)
        {
            ArgumentNullException.ThrowIfNull(checkers);
            ArgumentNullException.ThrowIfNull(loggerProvider);

            _logger = loggerProvider.CreateLogger(nameof(InstallationCheckerFactory));
            // ToDictionary throws ArgumentException when two checkers report the same
            // ProductAccess, so a duplicate registration fails construction instead of one checker
            // silently winning.
            _checkersByProductAccess = checkers.ToDictionary(checker => checker.ProductAccess);

            _logger.LogInformation("Registered {Count} installation checkers", _checkersByProductAccess.Count);
        }

        /// <summary>
        /// Gets the installation checker for a specific product access type.
        /// </summary>
        /// <param name="productAccess">The product access type.</param>
        /// <returns>Installation checker instance.</returns>
        /// <exception cref="NotSupportedException">Thrown when no checker is registered.</exception>
        public IInstallationChecker GetChecker(ProductAccess productAccess)
        {
            if (_checkersByProductAccess.TryGetValue(productAccess, out var checker))
            {
                return checker;
            }

            // There is no fallback checker; an unregistered product is logged and then surfaces as
            // NotSupportedException.
            _logger.LogError("No installation checker found for ProductAccess: {ProductAccess}", productAccess);
            throw new NotSupportedException(
                $"No installation checker is registered for the product access type '{productAccess}'.");
        }
    }
}
