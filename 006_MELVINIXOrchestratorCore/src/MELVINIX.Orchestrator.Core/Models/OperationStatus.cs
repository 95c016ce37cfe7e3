using MELVINIX.Common.Enums;
using MELVINIX.Orchestrator.Core.Enums;
using System;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Represents the current status of an operation
    /// </summary>
    public class OperationStatus
    {
        /// <summary>
        /// Unique identifier for this operation
        /// </summary>
        public string? OperationId { get; set; }

        /// <summary>
        /// The action being performed
        /// </summary>
        public OrchestratorAction Action { get; set; }

        /// <summary>
        /// Product being operated on
        /// </summary>
        public string? ProductName { get; set; }

        /// <summary>
        /// Current phase of the operation
        /// </summary>
        public OperationPhase CurrentPhase { get; set; } = OperationPhase.Starting;

        /// <summary>
        /// Context information about the current phase
        /// </summary>
        public string Details { get; set; } = string.Empty;

        /// <summary>
        /// When the operation started
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When the operation completed (if applicable)
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// When the status was last updated
        /// </summary>
        public DateTime LastUpdateTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Whether the operation completed successfully
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Whether the operation is currently in progress
        /// </summary>
        public bool IsActive => CurrentPhase != OperationPhase.Completed && CurrentPhase != OperationPhase.Failed;

        /// <summary>
        /// Whether the operation has completed (success or failure)
        /// </summary>
        public bool IsCompleted => CurrentPhase == OperationPhase.Completed || CurrentPhase == OperationPhase.Failed;

        /// <summary>
        /// Error message if the operation failed
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Duration of the operation
        /// </summary>
        public TimeSpan Duration => (EndTime ?? DateTime.UtcNow) - StartTime;

        /// <summary>
        /// Creates a new OperationStatus with updated phase information
        /// </summary>
        /// <param name="phase">New operation phase</param>
        /// <param name="details">Phase details</param>
        /// <returns>Updated OperationStatus</returns>
        public OperationStatus WithPhaseUpdate(OperationPhase phase, string details = "")
        {
            return new OperationStatus
            {
                OperationId = this.OperationId,
                Action = this.Action,
                ProductName = this.ProductName,
                CurrentPhase = phase,
                Details = details ?? this.Details,
                StartTime = this.StartTime,
                EndTime = this.EndTime,
                LastUpdateTime = DateTime.UtcNow,
                Success = this.Success,
                ErrorMessage = this.ErrorMessage
            };
        }

        /// <summary>
        /// Creates a new OperationStatus marking completion
        /// </summary>
        /// <param name="success">Whether operation succeeded</param>
        /// <param name="errorMessage">Error message if failed</param>
        /// <returns>Updated OperationStatus</returns>
        public OperationStatus WithCompletion(bool success, string errorMessage = "")
        {
            var now = DateTime.UtcNow;
            return new OperationStatus
            {
                OperationId = this.OperationId,
                Action = this.Action,
                ProductName = this.ProductName,
                CurrentPhase = success ? OperationPhase.Completed : OperationPhase.Failed,
                Details = this.Details,
                StartTime = this.StartTime,
                EndTime = now,
                LastUpdateTime = now,
                Success = success,
                ErrorMessage = errorMessage ?? string.Empty
            };
        }
    }
}
