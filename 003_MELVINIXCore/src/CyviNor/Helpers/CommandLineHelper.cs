using System.Linq;

namespace CyviNor.Helpers
{
    /// <summary>
    /// A helper for command line arguments.
    /// </summary>
    public class CommandLineHelper
    {
        private const string AutoUpdated = "AutoUpdated";
        /// <summary>
        /// Gets or sets a value indicating whether this instance is automatic updated.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is automatic updated; otherwise, <c>false</c>.
        /// </value>
        public bool IsAutoUpdated { get; private set; }

        /// <summary>
        /// Gets or sets the previous version.
        /// </summary>
        /// <value>
        /// The previous version.
        /// </value>
        public string PreviousVersion { get; private set; }
        /// <summary>
        /// Gets or sets the update identifier.
        /// </summary>
        /// <value>
        /// The update identifier.
        /// </value>
        public string UpdateId { get; internal set; }

        /// <summary>
        /// Parses the specified arguments.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public void Parse(string[] args)
        {
            // Leading and trailing dashes and slashes are stripped, so "-AutoUpdated",
            // "--AutoUpdated" and "/AutoUpdated" all set the flag. The match itself must be the
            // whole argument and is case-sensitive.
            var sanitizedArgs = args.Select(arg => arg.Trim('-', '/')).ToArray();
            // manual updater
            IsAutoUpdated = System.Array.IndexOf(sanitizedArgs, AutoUpdated) > -1;
            PreviousVersion = GetValue(args, nameof(PreviousVersion));
            UpdateId = GetValue(args, nameof(UpdateId));
        }

        /// <summary>
        /// Takes the first argument whose trimmed text starts with the name, ignoring case, and
        /// returns the text between the first and second '='. For "--UpdateId=42" this is "42".
        /// With no match or no '=' it returns null.
        /// </summary>
        private static string GetValue(string[] args, string argName)
        {
            return args?
                .FirstOrDefault(arg => arg.Trim('-', '/').StartsWith(argName, System.StringComparison.OrdinalIgnoreCase))?
                .Split('=')?.Skip(1)?.FirstOrDefault();
        }
    }
}
