using System.Threading;
using MELVINIX.Common.Bindings;
using Microsoft.Web.WebView2.Core;

namespace MELVINIX.Core.Model;

public class BrowserItem : BindableProperty
{
    public int Id
    {
        get => Get(@default: 0);
        set => Set(value);
    }

    public string Url
    {
        get => Get(@default: (string)null!);
        set => Set(value);
    }

    public string Title
    {
        get => Get(@default: (string)null!);
        set => Set(value);
    }

    public CoreWebView2Environment Environment
    {
        get => Get(@default: (CoreWebView2Environment)null!);
        set => Set(value);
    }

    public string Profile
    {
        get => Get(@default: (string)null!);
        set => Set(value);
    }

    public bool IsSelected
    {
        get => Get(@default: false);
        set => Set(value);
    }

    public bool IsNavigating
    {
        get => Get(@default: false);
        set => Set(value);
    }

    public string UrlSource { get; set; }

    public bool HasActiveSession
    {
        get => Get(@default: false);
        set => Set(value);
    }

    public bool HasRecordedFirstNavigation { get; set; } = false;

    public CancellationTokenSource CancellationToken { get; set; } = new();
}
