namespace MELVINIX.Updates.Interfaces
{
    public interface IUpdateInfo
    {
        string AppName { get; }
        string DisplayName { get; set; }
        Guid Id { get;  }
        int DownloadAttempt { get; set; }
        /// <summary>
        /// CheckThreatProtectionUpdate compares this against the running version, not
        /// ProductSuitInfo.Version. It calls Equals on it, so items carrying suite info need a
        /// non-null value there. GetMatchingInstallerUrl matches on the suite version instead.
        /// </summary>
        Version Version { get; }
        Version InstalledVersion { get; }
        bool  IsCriticalUpdate { get; }
        string ReleaseNotesLink { get; }
        object ReleaseNotes { get; set; }
        string Description { get; }
        // Supported OS
        ISupportedOS SupportedOS { get; }
        // Driver Versions
        IDriverVersion DriverInfo { get; }
        // Product Suit Information
        IProductSuit ProductSuitInfo { get; }
        /// <summary>
        /// StableVersionNumber or LatestVersionNumber
        /// The date when approved version was published.
        /// For <u>Stable Version</u>, all our users should get the same version of applications.
        /// Response Date (LatestVersionDate) is used to make sure same version is offered to all users.
        /// The update date (release date) is used to evaluate the update.
        /// For <u>Latest Version</u>, it the date API is called.
        /// </summary>
        DateTime PublishedDate { get; }

    }

}
