/*
 * Bindable view of an exclusion entry: it parses the stored source string, fills hash and size for
 * file-hash entries, loads a domain icon and flags website roots. Both constructors set Type
 * before calling Init, because Init's parsing and icon choice depend on it. Init is started
 * without being awaited, so Logo and IsWebsiteRoot may be filled in after construction returns.
 */
using System;
using Tpservices;
using MELVINIX.Common.Bindings;
using MELVINIX.ThreatProtection.Model;
using CyviNor.Common.Extensions;
using CyviNor.Utils;
using System.Threading.Tasks;
using System.Windows.Media;
using CyviNor.Services;

namespace MELVINIX.Core.Model;

public class ExclusionItemEx : BindableProperty
{
    private const long ZeroByteFileSize = 0L;
    private const int SourceIndex = 0;
    /// <summary>
    /// A new random id per instance, formatted as 32 hex digits without hyphens.
    /// </summary>
    public string UniqueId { get; } = Guid.NewGuid().ToString("N");

    public ExclusionItemEx(ExclusionItem exclusion)
    {
        Type = exclusion.Type;
        Init(exclusion.Source);
    }

    public ExclusionItemEx(string source, ObjectKind type)
    {
        Type = type;
        Init(source);
    }

    public string Source
    {
        get => Get(defaultValue: (string)null);
        set => Set(value);
    }

    public ObjectKind Type
    {
        get => Get(defaultValue: (ObjectKind)0);
        set => Set(value);
    }

    public ImageSource Logo
    {
        get => Get(defaultValue: (ImageSource)null);
        set => Set(value);
    }

    public bool IsWebsiteRoot
    {
        get => Get(defaultValue: false);
        set => Set(value);
    }

    public string Sha256Hash { get; set; }

    public long FileSize { get; set; }

    private async Task Init(string source)
    {
        // Example: "C:\a.exe|1024|abc" with Type FileSha256 splits into three parts, giving Source
        // C:\a.exe, FileSize 1024 and Sha256Hash abc; any other shape keeps only the text before
        // the first '|', or the whole string when there is none.
        var parts = source.Split('|');
        Source = parts[SourceIndex];

        if (Type is ObjectKind.FileSha256 && parts is { Length: 3 })
        {
            var filePath = parts[0];
            var fileSize = parts[1];
            var hash = parts[2];

            Source = filePath;
            Sha256Hash = hash;
            FileSize = fileSize.ToLong(ZeroByteFileSize);
        }

        await LoadDomainLogo();

        IsWebsiteRoot = DomainUtility.IsWebsiteRoot(Source);
    }

    private async Task LoadDomainLogo()
    {
        var domain = VpnSDK.Common.Utilities.DomainUtility.ExtractDomainName(Source);

        // Only Url, File, Folder and Web entries get an icon from the domain cache; every other
        // kind gets a null logo.
        Logo = await Task.Run(async () =>
            Type switch
            {
                ObjectKind.Url or ObjectKind.File or ObjectKind.Folder or ObjectKind.Web =>
                    await DomainCacheManager.GetCachedOrDownloadDomainIconAsync(domain),

                _ => null,
            });
    }
}
