/*
 * Routes an error request to the provider registered for its ErrorSource and returns that
 * provider's ErrorInfo.
 */
using MELVINIX.ThreatProtection.Enums;
using CyviNor.Model;

using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ErrorProvider
{
    public class ThreatProtectionErrorFactory
    {
        private readonly IReadOnlyDictionary<ErrorSource, ErrorProvider> _providers;

        public ThreatProtectionErrorFactory(IEnumerable<ErrorProvider> providers)
        {
            Guard.Requires.NotNull(providers);

            // An empty set fails here at construction. Duplicate Sources also fail, on the next
            // line, since ToDictionary throws ArgumentException on a repeated key.
            if (providers.Count() == 0)
                throw new ArgumentException("At least one ErrorProvider must be registered.", nameof(providers));

            _providers = providers.ToDictionary(p => p.Source);
        }

        public ErrorInfo GetError<T>(ErrorSource source, T code, params object[] args)
        {
            if (!_providers.TryGetValue(source, out var provider))
                throw new InvalidOperationException($"No ErrorProvider registered for source '{source}'.");

            // code is boxed to object, so its generic type is not checked here; the chosen
            // provider validates it, as ManagedProductErrorProvider does for InstallerExitCode.
            return provider.GetError(code!, args);
        }
    }
}
