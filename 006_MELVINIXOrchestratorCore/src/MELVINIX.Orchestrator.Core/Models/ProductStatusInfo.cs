/*
 * Holds a mutable snapshot of one product's install state, progress, last exit code and current
 * action. Clone copies every stored field into a new instance, so changes to the copy leave the
 * original untouched.
 */
using System;
using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Product status information for the state manager
    /// </summary>
    public class ProductStatusInfo
    {
        public ProductAccess ProductAccess { get; set; }
        public InstallationStatusType Status { get; set; }
        public int ProgressPercentage { get; set; }
        public InstallerExitCode? ExitCode { get; set; }
        /// <summary>
        /// A missing exit code counts as no error, and RebootRequired is treated like Success. For
        /// example, null or RebootRequired give false, and any other non-Success code gives true.
        /// </summary>
        public bool IsError => ExitCode.HasValue 
            ? ExitCode.Value != InstallerExitCode.Success && ExitCode.Value != InstallerExitCode.RebootRequired 
            : false;
        /// <summary>
        /// This is stored independently of ExitCode, so it can disagree with IsError unless whoever
        /// sets it keeps them in step.
        /// </summary>
        public bool IsRetryable { get; set; }
        public bool RequiresReboot { get; set; }
        public DateTime LastUpdated { get; set; }
        public RequestAction? CurrentAction { get; set; }
        public OperationPhase? CurrentPhase { get; set; }
        public string? Version { get; set; } // Version of the installed or updated product

        public ProductStatusInfo Clone()
        {
            return new ProductStatusInfo
            {
                ProductAccess = this.ProductAccess,
                Status = this.Status,
                ProgressPercentage = this.ProgressPercentage,
                ExitCode = this.ExitCode,
                IsRetryable = this.IsRetryable,
                RequiresReboot = this.RequiresReboot,
                LastUpdated = this.LastUpdated,
                CurrentAction = this.CurrentAction,
                CurrentPhase = this.CurrentPhase,
                Version = this.Version
            };
        }
    }
}
