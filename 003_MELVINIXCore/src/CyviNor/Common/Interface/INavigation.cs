/*
 * Browser navigation contract: the Can flags report availability, and script execution is
 * asynchronous.
 */
using System.Threading.Tasks;

namespace CyviNor.Common.Interface;

public interface INavigation
{
    bool CanGoForward { get; }
    bool CanGoBack { get; }
    bool CanReload { get; }

    void GoForward();
    void GoBack();
    void Reload();
    void GoHome();
    void Navigate(string url);
    Task ExecuteScriptAsync(string script);
}
