using System.Threading.Tasks;
using System.Windows.Controls;
using VpnSDK.Interfaces;

namespace CyviNor.ViewModels;

/// <summary>
/// Represents a callback method for handling exit confirmation requests.
/// </summary>
/// <remarks>Use this delegate to perform actions before an application or operation is allowed to exit. If the exit
/// request should be cancelled, set the <paramref name="cancel"/> parameter to <see langword="true"/>.</remarks>
public delegate void ExitConfirmationRequestedHandler(ref bool cancel);

/// <summary>
/// Defines the contract for application shell view models. Receives common data form AppShellView.
/// </summary>
public interface IShellViewModel
{
    /// <summary>
    /// Defines events related to the shell view model lifecycle. Called when application is about to close.
    /// </summary>
    event ExitConfirmationRequestedHandler ExitConfirmationRequested;

    /// <summary>
    /// View hosted as the shell's main content.
    /// </summary>
    UserControl MainContent { get; set; }
    string Title { get; set; }


    /// <summary>
    /// SDK instance shared through the shell; settable, so it can be replaced at runtime.
    /// </summary>
    ISDKInternal SDK { get; set; }
    /// <summary>
    /// IsAuthenticated and IsBusy are plain settable flags for shell-wide state.
    /// </summary>
    bool IsAuthenticated { get; set; }
    bool IsBusy { get; set; }

    /// <summary>
    /// Shows progress with the given message text.
    /// </summary>
    void ShowProgress(string message);
    /// <summary>
    /// Returns a Task; await it so that failures are observed.
    /// </summary>
    Task RestartApplication();
}
