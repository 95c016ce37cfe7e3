/*
 * Callbacks a browser host raises for tab and WebView2 events: adding and removing tabs, title and
 * source changes, navigation start and completion, initialization, errors and process failures.
 * Tabs arrive as untyped objects, and HandleError defaults its category to ErrorType.Undefined.
 */
using System;
using System.Threading.Tasks;
using CyviNor.Common.Interface;
using CyviNor.Enums;
using Microsoft.Web.WebView2.Core;

namespace CyviNor.Common.Interface;

public interface IBrowserEventHandler
{
    void HandleAddNewTabEvent();
    void HandleRemoveTabEvent(object item);
    void HandleTitleChangedEvent(object item, Uri source, string newTitle);
    bool HandleNewWindowRequestedEvent(string url);
    void HandleNavigationStartingEvent(object item);
    Task HandleNavigationCompletedEvent(INavigation navigation, object args, bool isSuccess);
    Task HandleInitializationCompletedAsyncEvent(object item);
    void HandleError(object item, string message, Exception ex, ErrorType errorType = ErrorType.Undefined);
    void HandleSourceChangedEvent(object item, Uri source, bool isNewDocument, INavigation navigation);
    void HandleProcessFailedEvent(object item, CoreWebView2ProcessFailedEventArgs e);
}
