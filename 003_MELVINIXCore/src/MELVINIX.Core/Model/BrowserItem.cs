/*
 * Bindable state for one browser view: its id, address, title, WebView2 environment, profile and
 * flags for selection, navigation and an active session. Most properties go through
 * BindableProperty's Get/Set, while UrlSource, HasRecordedFirstNavigation and CancellationToken
 * are plain auto-properties that bypass it.
 */
using System.Threading;
using MELVINIX.Common.Bindings;
using Microsoft.Web.WebView2.Core;

namespace MELVINIX.Core.Model;

public class BrowserItem : BindableProperty
{
    public int Id
    {
        get => Get(defaultValue: 0);
        set => Set(value);
    }

    public string Url
    {
        get => Get(defaultValue: (string)null!);
        set => Set(value);
    }

    public string Title
    {
        get => Get(defaultValue: (string)null!);
        set => Set(value);
    }

    public CoreWebView2Environment Environment
    {
        get => Get(defaultValue: (CoreWebView2Environment)null!);
        set => Set(value);
    }

    public string Profile
    {
        get => Get(defaultValue: (string)null!);
        set => Set(value);
    }

    public bool IsSelected
    {
        get => Get(defaultValue: false);
        set => Set(value);
    }

    public bool IsNavigating
    {
        get => Get(defaultValue: false);
        set => Set(value);
    }

    public string UrlSource { get; set; }

    public bool HasActiveSession
    {
        get => Get(defaultValue: false);
        set => Set(value);
    }

    public bool HasRecordedFirstNavigation { get; set; } = false;

    /// <summary>
    /// Each instance starts with its own fresh CancellationTokenSource.
    /// </summary>
    public CancellationTokenSource CancellationToken { get; set; } = new();
}
