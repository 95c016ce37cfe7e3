using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Response payload for pipe command acknowledgements
    /// </summary>
    public class AcknowledgementPayload
    {
        /// <summary>
        /// Status code indicating the result of the command
        /// </summary>
        public AckStatus Status { get; set; }

        /// <summary>
        /// Detailed message about the operation result
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
