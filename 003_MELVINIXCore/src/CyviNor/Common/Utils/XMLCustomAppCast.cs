/*
 * Extends NetSparkle's XMLAppCast so that each parsed AppCastItem also gets an AppCastItemEx built
 * from its raw item element. ParseAppCast lets the base class fill Items first, then parses the
 * XML again and matches each item by version. GetXmlElements and GetExtendedProperties return null
 * until a parse has succeeded.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using Microsoft.Extensions.Logging;

using NetSparkleUpdater;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;

namespace CyviNor.Common.Utils
{
	internal class XMLCustomAppCast : NetSparkleUpdater.AppCastHandlers.XMLAppCast
	{
		#region Fields and Constants

		/// <summary>
		/// Keyed by the item objects from Items, so lookups have to pass those same items.
		/// </summary>
		private readonly Dictionary<AppCastItem, AppCastItemEx> _extendedItemProperties;
		private readonly XmlNamespaceManager _sparkleNamespaceManager;
		private XElement _appCastElement;
		private ILogger _logger;

		#endregion

		#region Constructor(s)

		public XMLCustomAppCast(ILogger logger)
		{
			_sparkleNamespaceManager = new XmlNamespaceManager(new NameTable());
			_extendedItemProperties = new Dictionary<AppCastItem, AppCastItemEx>();
			_logger = logger;
		}

		#endregion

		#region Methods

		public IEnumerable<XElement> GetXmlElements(string xPath)
		{
			return _appCastElement?.XPathSelectElements(xPath, _sparkleNamespaceManager);
		}

		public AppCastItemEx GetExtendedProperties(AppCastItem item)
		{
			if (_extendedItemProperties.ContainsKey(item))
			{
				return _extendedItemProperties[item];
			}
			return null;
		}

		#endregion

		#region Other Methods

		protected override void ParseAppCast(string appCast)
		{
			// An empty appcast only logs a warning and leaves the data from the last parse in
			// place.
			if (!string.IsNullOrEmpty(appCast))
			{
				base.ParseAppCast(appCast);

				try
				{
					// Cleared before rebuilding so that items from an earlier appcast do not stay
					// behind.
					_extendedItemProperties.Clear();
					if (!string.IsNullOrWhiteSpace(appCast))
					{
						_appCastElement = XElement.Parse(appCast);

						//add sparkle namespace for parsing
						_sparkleNamespaceManager.AddNamespace("sparkle", SparkleNamespace.NamespaceName);

						foreach (var item in Items)
						{
							// Selects the item whose enclosure has a sparkle:version equal to this
							// item's version, then steps up to the item element. If nothing
							// matches, element is null.
							var element = _appCastElement.XPathSelectElement("//item/enclosure[@sparkle:version='" + item.Version + "']/..", _sparkleNamespaceManager);
							var extended = new AppCastItemEx(element);
							// When items are duplicates, the first entry wins.
							if (!_extendedItemProperties.ContainsKey(item))
							{
								_extendedItemProperties.Add(item, extended);
							}
						}
					}
				}
				catch (System.Exception ex)
				{
					// Any exception is logged and swallowed, so the dictionary may be only partly
					// filled.
					_logger.LogError(ex, "Error when parsing xml.");
				}
			}
			else
			{
				_logger.LogWarning("AppCast value is empty.");
			}
		}

		#endregion
	}
}
