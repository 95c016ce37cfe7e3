using System.Text;

namespace MELVINIX.Common.Helpers
{
    /// <summary>
    /// SECURITY: Argument escaping and secret detection for process launch parameters.
    /// </summary>
    public static class ArgumentSecurityHelper
    {
        // Characters that trigger mandatory quoting per the Windows CRT argv parser.
        private static readonly char[] QuoteTriggerChars = [' ', '"'];

        /// <summary>
        /// Escapes a single command-line argument according to the Windows CreateProcess rules:
        ///   - Backslashes are literal EXCEPT those immediately preceding a quote or the
        ///     closing quote, which must be doubled
        ///   - Double quotes must be escaped with backslash
        ///   - Control characters are rejected
        /// </summary>
        /// <param name="argument">The command-line argument to escape</param>
        /// <returns>Properly escaped argument safe for inclusion in command line</returns>
        public static string SecureEscapeArgument(string argument)
        {
            // Null and empty both become an empty string, not a quoted "" pair.
            if (string.IsNullOrEmpty(argument))
                return string.Empty;

            // Reject control characters instead of silently mutating input
            foreach (char ch in argument)
            {
                // Tab, CR, LF and every other char.IsControl character make the call throw.
                if (char.IsControl(ch))
                {
                    throw new ArgumentException(
                        $"Argument contains a control character (0x{(int)ch:X2}), which cannot appear in a valid path, username, or parameter value.");
                }
            }

            // Fast path: if the argument needs no special treatment (no spaces or quotes)
            // return it as-is without allocating a StringBuilder
            if (argument.IndexOfAny(QuoteTriggerChars) < 0)
                return argument;

            return QuoteArgument(argument);
        }

        /// <summary>
        /// Windows CRT quoting implementation using a state machine:
        /// - Backslashes are literal characters EXCEPT when followed by a quote or end of string,
        ///   where they must be doubled
        /// - Double quotes are escaped with a single backslash
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            // Examples: a b\ becomes "a b\\"; say "hi" becomes "say \"hi\""; x\"y becomes "x\\\"y"
            // (one backslash before a quote turns into three).
            StringBuilder quoted = new StringBuilder();
            _ = quoted.Append('"');

            int backslashCount = 0;
            foreach (char currentChar in argument)
            {
                if (currentChar == '\\')
                {
                    // Count consecutive backslashes but don't output yet
                    backslashCount++;
                    continue;
                }
                else if (currentChar == '"')
                {
                    // Before a literal quote, backslashes must be doubled and the quote escaped
                    _ = quoted.Append('\\', (backslashCount * 2) + 1);
                    _ = quoted.Append('"');
                }
                else
                {
                    // Backslashes not followed by quotes are literal (append as-is)
                    _ = quoted.Append('\\', backslashCount);
                    _ = quoted.Append(currentChar);
                }

                // Reached only after a quote or an ordinary character; the continue above skips it
                // for backslashes.
                backslashCount = 0; // Reset for normal characters
            }

            // The closing quote must be preceded by doubled backslashes so the
            // Windows parser recognizes it as the closing quote, not an escaped one
            _ = quoted.Append('\\', backslashCount * 2);
            _ = quoted.Append('"');

            return quoted.ToString();
        }

        /// <summary>
        /// Detection of secure parameters that should not be logged.
        /// Identifies common secret parameter patterns to prevent accidental exposure
        /// </summary>
        public static bool IsSecretParameter(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return false;

            // Common secret parameter patterns
            string[] secretPatterns = ["password", "key", "token", "secret", "credential", "pwd", "pass", "auth"];

            // Matching is by substring, ignoring case, so values such as "passage" or "monkey"
            // also count as secret.
            return secretPatterns.Any(pattern => argument.Contains(pattern, StringComparison.OrdinalIgnoreCase));
        }
    }
}
