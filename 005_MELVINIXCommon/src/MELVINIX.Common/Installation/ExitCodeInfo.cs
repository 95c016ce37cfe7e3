using MELVINIX.Common.Enums;

namespace MELVINIX.Common.Installation
{
    /// <summary>
    /// Detailed information about an installer exit code
    /// </summary>
    public class ExitCodeInfo
    {
        public InstallerExitCode Code { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string CorrectiveAction { get; set; }

        public bool IsRetryable { get; set; }

        public ExitCodeCategory Category { get; set; }

        /// <summary>
        /// Message for the user: what happened and what to do about it
        /// </summary>
        public string GetUserMessage() => $"{Description}. {CorrectiveAction}";
    }
}
