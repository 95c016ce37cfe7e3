/*
 * One product in a suite: name, download URL and offered version. The offered version is compared
 * with InstalledVersion to give a status.
 */
using System.Xml.Serialization;

using MELVINIX.Common.Enums;
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Providers.Sparkle;

public class Product : IProduct
{
	[XmlAttribute("Name")]
	public string Name
	{
		get;
		set;
	}

	[XmlIgnore]
	public System.Version Version
	{
		get;
		set;
	}

	[XmlAttribute("Version")]
	public string VersionString
	{
		get => Version.ToString();
		set
		{
			// An unparseable or empty attribute yields version 0.0 instead of throwing.
			Version = System.Version.TryParse(value, out System.Version version) ? version : new System.Version();
		}
	}

	[XmlAttribute("Url")]
	public string Url
	{
		get;
		set;
	}

	[XmlIgnore]
	public System.Version InstalledVersion { get; set; } = new System.Version();

	[XmlIgnore]
	public VersionCheckStatus Status
	{
		get
		{
			// Comparison example: installed 1.2 against offered 1.3 gives Outdated. An installed
			// "1.0" against an offered "1.0.0" also gives Outdated, because an undefined build
			// number compares lower than 0.
			return InstalledVersion?.CompareTo(Version) switch {
				null => default,
				< 0 => VersionCheckStatus.Outdated,
				0 => VersionCheckStatus.AlreadyUpToDate,
				_ => VersionCheckStatus.NewerVersionInstalled,
			};
		}
	}

	public bool IsValid()
	{
		return !String.IsNullOrWhiteSpace(Url) && !String.IsNullOrWhiteSpace(Name) && null != Version;
	}
}
