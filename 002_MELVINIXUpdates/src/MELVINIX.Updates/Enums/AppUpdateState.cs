namespace MELVINIX.Updates.Enums
{
    /// <summary>
    /// Represents the state of an app update.
    /// </summary>
    public enum AppUpdateState
    {
        /// <summary>
        /// First member, so it has the value 0 and is what default(AppUpdateState) and an unset
        /// field hold. DefaultAppUpdateHandler also returns it when no transition handled the
        /// state. No member has an explicit value, so each number is the member's position.
        /// Inserting or reordering members renumbers every member after that point, which changes
        /// any state stored or compared as an integer. The summaries describe a flow: a check, then
        /// availability, snooze or confirmation, then download and validation, then install.
        /// RetryDownload follows a download or validation failure. The enum itself enforces none of
        /// these transitions, so any handler may move between any two states.
        /// </summary>
        NotStarted,
        /// <summary>
        /// Represents the 'check' for app update has started.
        /// </summary>
        CheckStarted,
        /// <summary>
        /// Represents the 'check' for app update has finished with or without error.
        /// </summary>
        CheckFinished,
        /// <summary>
        /// Represents the 'check' for app update has finished with an error.
        /// </summary>
        CheckError,
        /// <summary>
        /// Represents the 'check' for app update has been cancelled.
        /// </summary>
        CheckCancelled,
        /// <summary>
        /// Represents the scenario where an update is available for the application.
        /// The details about the update can be viewed in the 'What's New' window.
        /// Can transition to either 'UpdatedSnoozed' or 'UpdateConfirmed'.
        /// </summary>
        UpdateAvailable,
        /// <summary>
        /// Represents the scenario where no update available for the application.
        /// When this occurs, the UI does not display any specific information
        /// or provides an option to check the "What's New" section.
        /// </summary>
        NoUpdateAvailable,
        /// <summary>
        /// Represents the state where the update has been snoozed.
        /// It occurs when the 'UpdateAvailable' state is received, and
        /// the user chooses to snooze the update notification.
        /// </summary>
        UpdatedSnoozed,
        /// <summary>
        /// Represents the state where the update has been confirmed for download.
        /// It occurs when the user confirms to download and install the update
        /// after receiving the 'UpdateAvailable' state.
        /// </summary>
        UpdateConfirmed,
        /// <summary>
        /// Represents scenario where there's an update available, 
        /// and the update file is either valid or needs to be validated.
        /// </summary>
        ValidateUpdate,
        /// <summary>
        /// The update validation has failed. This could mean that the update file
        /// is corrupted, tampered with, or not accessible.
        /// Transitions to RetryDownload if the user chooses to retry the update process.
        /// </summary>
        ValidationFailed,
        /// <summary>
        /// Indicates that the update validation has succeeded, 
        /// meaning the update file is intact and can be used.
        /// </summary>
        ValidationSucceeded,
        /// <summary>
        /// Indicates that the update is ready to be installed.
        /// This state is reached after successful validation and 
        /// the user has been prompted to proceed with the update.
        /// </summary>
        ReadyToInstall,
        /// <summary>
        /// The update download has been successfully initiated.
        /// This indicates that the process of downloading the update has started.
        /// </summary>
        DownloadInitiated,
        /// <summary>
        /// Indicates that the download process has commenced.
        /// This state is triggered after the 'DownloadInitiated' state.
        /// </summary>
        DownloadStarted,
        /// <summary>
        /// Reflects the progress of the ongoing download. 
        /// This state is continuously updated as the download proceeds.
        /// </summary>
        DownloadProgress,
        /// <summary>
        /// Represents the completion of the download process.
        /// </summary>
        DownloadFinished,
        /// <summary>
        /// Represents the cancellation of the download process.
        /// </summary>
        DownloadCancelled,
        /// <summary>
        /// Represents a scenario where user wants to re-initiates the download after
        /// download failure or validation failure.
        /// </summary>
        RetryDownload,
        /// <summary>
        /// Indicates that an error occurred during the download process.
        /// This might be due to network issues, server errors, or other download-related errors.
        /// </summary>
        DownloadError,
        /// <summary>
        /// Represents confirmation to start the installer run.
        /// Applicable to Win platform : The UAC prompt will be shown once the installer is triggered
        /// </summary>
        InstallerRunConfirmed,
        /// <summary>
        /// Represents where the user cancels the installer run.
        ///  This occurs when the 'InstallerRunConfirmed' state is received and
        ///  the user decides to cancel the installation process
        /// </summary>
        InstallerRunCancelled,
        /// <summary>
        /// Indicates that updates are currently being installed.
        /// </summary>
        Installing,
        /// <summary>
        /// Indicates the completion of the update and installation process.
        /// </summary>
        Installed
    }
}
