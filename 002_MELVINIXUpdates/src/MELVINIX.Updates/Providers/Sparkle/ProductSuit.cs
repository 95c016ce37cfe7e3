/*
 * Products sharing one suite version, with a case-insensitive lookup by product name.
 */
using System.Xml.Serialization;

using MELVINIX.Common.Enums;
using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates.Providers.Sparkle;

public class ProductSuit : IProductSuit
{
	[XmlElement("Product")]
	public List<Product> Products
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
			Version = System.Version.TryParse(value, out System.Version version) ? version : new System.Version();
		}
	}

	/// <summary>
	/// Builds a new list on every read, so adding to it leaves Products unchanged.
	/// </summary>
	List<IProduct> IProductSuit.Products => Products.ConvertAll<IProduct>(p => p);
	/// <summary>
	/// Returns null for a blank name, no product list or no match. When names repeat, the first
	/// product in document order wins.
	/// </summary>
	public IProduct GetProduct(string productName)
	{
		if (String.IsNullOrWhiteSpace(productName) || Products == null)
		{
			return null;
		}

		return Products.FirstOrDefault(product => String.Equals(product.Name, productName, StringComparison.OrdinalIgnoreCase));
	}
}
