/*
 * Carries one product status snapshot to handlers of a product status change.
 */
using System;

namespace MELVINIX.Orchestrator.Core.Events
{
    /// <summary>
    /// Event args for product status changes
    /// </summary>
    public class ProductStatusChangedEventArgs : EventArgs
    {
        public ProductStatusChangedEventArgs(Models.ProductStatusInfo statusInfo)
        {
            // Rejecting null here lets handlers read StatusInfo without checking it.
            StatusInfo = statusInfo ?? throw new ArgumentNullException(nameof(statusInfo));
        }

        public Models.ProductStatusInfo StatusInfo { get; }
    }
}
