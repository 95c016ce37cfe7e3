/*
 * XmlSerializer mapping for an RSS appcast. The rss root holds one channel, and each item element
 * in the channel becomes an AppUpdateItem carrying release notes, criticality, OS, driver and
 * product-suite data.
 */
using System.Xml.Serialization;

namespace MELVINIX.Updates.Providers.Sparkle;

[XmlRoot("rss")]
public class AppCastRss
{
	[XmlElement("channel")]
	public AppCastChannel Channel
	{
		get;
		set;
	}
}

public class AppCastChannel
{
	[XmlElement("title")]
	public string Title
	{
		get;
		set;
	}

	[XmlElement("link")]
	public string Link
	{
		get;
		set;
	}

	[XmlElement("description")]
	public string Description
	{
		get;
		set;
	}

	/// <summary>
	/// With XmlElement on a list and no wrapper element, every item element directly under channel
	/// is added in document order.
	/// </summary>
	[XmlElement("item")]
	public List<AppUpdateItem> Items
	{
		get;
		set;
	}
}

public class AppUpdateItem
{
	[XmlElement("title")]
	public string Title
	{
		get;
		set;
	}

	[XmlElement("description")]
	public string Description
	{
		get;
		set;
	}

	[XmlElement("ReleaseNotesLink")]
	public string ReleaseNotesLink
	{
		get;
		set;
	}

	[XmlElement("IsCriticalUpdate")]
	public bool IsCriticalUpdate
	{
		get;
		set;
	}

	[XmlElement("SupportedOS")]
	public SupportedOS SupportedOS
	{
		get;
		set;
	}

	[XmlElement("DriverVersion")]
	public DriverVersion DriverVersion
	{
		get;
		set;
	}

	[XmlElement("ProductSuit")]
	public ProductSuit ProductSuit
	{
		get;
		set;
	}

	[XmlIgnore]
	public DateTime PublishedDate
	{
		get;
		set;
	}

	/// <summary>
	/// Only this string is serialized. Reading parses with DateTime.TryParse under the current
	/// culture and stores DateTime.MinValue when parsing fails; writing emits the RFC1123 "R" form.
	/// </summary>
	[XmlElement("pubDate")]
	public string PublishedDateString
	{
		get => PublishedDate.ToString("R");
		set
		{
			PublishedDate = DateTime.TryParse(value, out DateTime date) ? date : DateTime.MinValue;
		}
	}
}
