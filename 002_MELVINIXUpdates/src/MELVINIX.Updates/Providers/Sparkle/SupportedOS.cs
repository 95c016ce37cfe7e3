/*
 * OS compatibility data: an AlwaysShowUpdate flag and a list of Min/Max version ranges. A missing
 * or unparseable bound becomes 0.0 for Min and int.MaxValue in all four components for Max, so the
 * range is open at that end.
 */
using System.Xml.Serialization;

using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Providers.Sparkle;

public class SupportedOS : ISupportedOS
{
	[XmlAttribute("AlwaysShowUpdate")]
	public bool AlwaysShowUpdate
	{
		get;
		set;
	}

	[XmlElement("Version")]
	public List<OSVersion> Versions
	{
		get;
		set;
	}

	/// <summary>
	/// Creates a fresh list on each access, so adding to it leaves Versions unchanged.
	/// </summary>
	List<IOSVersion> ISupportedOS.Versions => Versions.ConvertAll<IOSVersion>(p => p);
}

public class OSVersion : IOSVersion
{
	[XmlAttribute("Min")]
	public string MinVersionString
	{
		get => Min.ToString();
		set
		{
			Min = System.Version.TryParse(value, out System.Version version) ? version : new System.Version();
		}
	}

	[XmlAttribute("Max")]
	public string MaxVersionString
	{
		get => Max.ToString();
		set
		{
			// This fallback matches the property initializer below, so an absent attribute and an
			// unparseable one both leave the range unbounded above.
			Max = System.Version.TryParse(value, out System.Version version) ? version : new System.Version($"{int.MaxValue}.{int.MaxValue}.{int.MaxValue}.{int.MaxValue}");
		}
	}

	[XmlIgnore]
	public System.Version Min { get; set; } = new();

	[XmlIgnore]
	public System.Version Max { get; set; } = new($"{int.MaxValue}.{int.MaxValue}.{int.MaxValue}.{int.MaxValue}");
}
