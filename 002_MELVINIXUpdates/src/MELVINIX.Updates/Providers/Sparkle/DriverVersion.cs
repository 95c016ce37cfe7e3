/*
 * Holds driver version attributes as strings and exposes them as a dictionary keyed by attribute
 * name, built once on the first read of Versions.
 */
using System.Xml.Serialization;

using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Providers.Sparkle;

public class DriverVersion : IDriverVersion
{
	private readonly Lazy<Dictionary<string, System.Version>> _versionsLazy;

	public DriverVersion()
	{
		// XmlSerializer sets the attribute properties after construction, so deferring the build
		// until the first read lets it see deserialized values. Changes made to the strings
		// afterwards are not reflected.
		_versionsLazy = new Lazy<Dictionary<string, System.Version>>(InitializeVersions);
	}

	/// <summary>
	/// Blank attributes are left out of the dictionary. A non-blank value that System.Version
	/// cannot parse throws, and Lazy's default mode caches that exception for later reads.
	/// </summary>
	private Dictionary<string, System.Version> InitializeVersions()
	{
		var versions = new Dictionary<string, System.Version>();

		if (!String.IsNullOrWhiteSpace(OpenVPNTap))
		{
			versions["OpenVPNTap"] = new System.Version(OpenVPNTap);
		}
		if (!String.IsNullOrWhiteSpace(OpenVPNDco))
		{
			versions["OpenVPNDco"] = new System.Version(OpenVPNDco);
		}
		if (!String.IsNullOrWhiteSpace(Callout))
		{
			versions["Callout"] = new System.Version(Callout);
		}

		return versions;
	}

	[XmlAttribute("OpenVPNTap")]
	public string OpenVPNTap
	{
		get;
		set;
	}

	[XmlAttribute("OpenVPNDco")]
	public string OpenVPNDco
	{
		get;
		set;
	}

	[XmlAttribute("Callout")]
	public string Callout
	{
		get;
		set;
	}

	[XmlIgnore]
	public Dictionary<string, System.Version> Versions => _versionsLazy.Value;
}
