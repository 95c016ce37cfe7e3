/*
 * Adapts one deserialized AppUpdateItem to IUpdateInfo. Most properties read straight through to
 * the item, while app name, display name, installed version, download attempts and release notes
 * are held here and set by callers. Id is a new Guid per instance, so two wrappers over the same
 * item get different Ids.
 */
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Providers.Sparkle;

class AppCastXmlUpdateInfo(AppUpdateItem updateItem) : IUpdateInfo
{
	private readonly AppUpdateItem _appUpdateItem = updateItem;

	public string AppName
	{
		get;
		internal set;
	}

	public string DisplayName
	{
		get;
		set;
	}

	public Guid Id
	{
		get;
	} = Guid.NewGuid();

	public int DownloadAttempt
	{
		get;
		set;
	}

	public System.Version Version
	{
		// The update version comes from the item's ProductSuit Version attribute, so the item must
		// contain a ProductSuit element.
		get => _appUpdateItem.ProductSuit.Version;
	}

	public System.Version InstalledVersion
	{
		get;
		internal set;
	}

	public bool IsCriticalUpdate
	{
		get => _appUpdateItem.IsCriticalUpdate;
	}

	public System.String ReleaseNotesLink
	{
		get => _appUpdateItem.ReleaseNotesLink;
	}

	public System.Object ReleaseNotes
	{
		get; set;
	}

	public System.String Description
	{
		get => _appUpdateItem.Description;
	}

	public ISupportedOS SupportedOS
	{
		get => _appUpdateItem.SupportedOS;
	}

	public IDriverVersion DriverInfo
	{
		get => _appUpdateItem.DriverVersion;
	}

	public IProductSuit ProductSuitInfo
	{
		get => _appUpdateItem.ProductSuit;
	}

	public DateTime PublishedDate
	{
		get => _appUpdateItem.PublishedDate;
	}
}
