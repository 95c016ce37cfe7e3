using System;
using System.Collections.Generic;
using MELVINIX.Common.Enums;

namespace MELVINIX.Orchestrator.Core.Models
{
    /// <summary>
    /// Command for Orchestrator to execute - enhanced version of request message
    /// </summary>
    public class OrchestratorCommand
    {
        /// <summary>
        /// Action to perform
        /// </summary>
        public RequestAction Action { get; set; }

        /// <summary>
        /// Product to operate on
        /// </summary>
        public ProductAccess ProductAccess { get; set; }

        /// <summary>
        /// Install or uninstall mode (MSI vs EXE)
        /// </summary>
        public InstallationMode Mode { get; set; } = InstallationMode.Silent;

        /// <summary>
        /// File name for the installer/uninstaller
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Command-line parameters for installation
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Maximum time to wait for operation completion
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        /// <summary>
        /// Path to application cache directory for installer logs
        /// </summary>
        public string SourceApplicationCachePath { get; set; } = string.Empty;

        /// <summary>
        /// Managed products registry path for status tracking
        /// </summary>
        public string ManagedProductsRegistryPath { get; set; } = string.Empty;

        /// <summary>
        /// Purpose-built display name for the "Add or Remove Programs" entry, overriding the core config default.
        /// </summary>
        public string? DisplayName { get; set; }
    }
}
