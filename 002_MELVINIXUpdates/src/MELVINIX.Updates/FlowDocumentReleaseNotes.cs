/*
 * Builds a WPF FlowDocument of release notes from a set of update entries. Create sorts the
 * entries newest version first and turns each into a small table holding its version and its
 * long-form published date. The entry's description follows the table, converted from a small set
 * of HTML tags into FlowDocument XAML. Entries are joined with a separator block and wrapped in a
 * page template carrying the caller's colors and font. ParseFlowDocument then loads that XAML on
 * the application dispatcher and falls back to a one-paragraph document showing the failure
 * message if loading throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

using MELVINIX.Updates.Interfaces;

namespace MELVINIX.Updates;

public class FlowDocumentReleaseNotes
{
	/// <summary>
	/// Placeholders are {0} background, {1} foreground, {2} font family and {3} the joined entries;
	/// the values go in unescaped, so each must already be a valid XAML attribute value, and the
	/// template must hold no other braces because string.Format would read them as format items.
	/// </summary>
	private const string PageTemplate = """

	                                              <FlowDocument
	                                                  xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
	                                                  xmlns:local="clr-namespace:MELVINIX.Updates"
	                                                  ColumnWidth="350"
	                                                  FontFamily="{2}"
	                                                  Background="{0}"
	                                                  Foreground="{1}"
	                                                  FontSize="14">
	                                              {3}
	                                              </FlowDocument>
	                                    """;

	/// <summary>
	/// {0} is the version, {1} the published date and {2} the converted description, which lands
	/// after the table as sibling blocks rather than inside a cell.
	/// </summary>
	private const string ItemTemplate = """

	                                              <Table>
	                                                  <Table.Columns>
	                                                      <TableColumn Width="Auto" />
	                                                      <TableColumn Width="Auto" />
	                                                  </Table.Columns>
	                                                  <TableRowGroup>
	                                                      <TableRow>
	                                                          <TableCell>
	                                                              <Paragraph>
	                                                                  <Run>{0}</Run>
	                                                              </Paragraph>
	                                                          </TableCell>
	                                                          <TableCell>
	                                                              <Paragraph TextAlignment="Right">
	                                                                  <Run>{1}</Run>
	                                                              </Paragraph>
	                                                          </TableCell>
	                                                      </TableRow>
	                                                  </TableRowGroup>
	                                              </Table>
	                                              {2}
	                                    """;

	/// <summary>
	/// Used as the string.Join delimiter, so it appears only between entries, never before the
	/// first or after the last.
	/// </summary>
	private const string Separator = """

	                                         <BlockUIContainer>
	                                             <Separator Margin="0,10,0,0" Height="1" Background="Gray"/>
	                                         </BlockUIContainer>
	                                 """;

	/// <summary>
	/// The capturing group makes Regex.Split keep each matched tag in the output, so
	/// "&lt;h2&gt;Fixes&lt;/h2&gt;" splits into "", "&lt;h2&gt;", "Fixes", "&lt;/h2&gt;", "". Tags
	/// with attributes, "&lt;br&gt;" or "&lt;br /&gt;" do not match and are handled as text.
	/// </summary>
	private static readonly Regex HtmlTagPattern = new(@"(</?(?:h2|h3|ul|li|div)>|<br/>)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>
	/// Every form HtmlTagPattern can match needs a key here, because the converter looks each
	/// segment up by its exact text (case-insensitive); a matched tag without a key would be
	/// encoded as plain text.
	/// </summary>
	private static readonly Dictionary<string, string> HtmlTagMap = new(StringComparer.OrdinalIgnoreCase)
	{
		["<h2>"] = "<Paragraph FontSize=\"20\" FontWeight=\"Bold\" Margin=\"0,10,0,5\">",
		["<h3>"] = "<Paragraph FontSize=\"18\" FontWeight=\"Bold\" Margin=\"0,10,0,5\">",
		["<ul>"] = "<List MarkerStyle=\"Disc\" Margin=\"0,0,0,10\">",
		["<li>"] = "<ListItem><Paragraph>",
		["<div>"] = "<Paragraph Margin=\"0,10,0,0\">",
		["</h2>"] = "</Paragraph>",
		["</h3>"] = "</Paragraph>",
		["</ul>"] = "</List>",
		["</li>"] = "</Paragraph></ListItem>",
		["</div>"] = "</Paragraph>",
		["<br/>"] = "<LineBreak/>",
	};

	public static FlowDocument Create(IEnumerable<IUpdateInfo> updateList, String background, String foreground, String fontName, string failureMessage)
	{
		// Sorting descending puts the highest version at the top of the document.
		List<IUpdateInfo> updates = updateList.OrderByDescending(u => u.Version).ToList();
		// The "D" format with the invariant culture gives the same long date text whatever the
		// user's locale is.
		string updatesItemTemplate = string.Join(Separator,
												 updates.Select(e =>
																	string.Format(CultureInfo.InvariantCulture, ItemTemplate,
																				  e.Version, e.PublishedDate.ToString("D", CultureInfo.InvariantCulture),
																				  ConvertHtmlToFlowDocumentXaml(e.Description))));

		string releaseNotes = string.Format(CultureInfo.InvariantCulture, PageTemplate, background, foreground, fontName, updatesItemTemplate);

		return ParseFlowDocument(releaseNotes, failureMessage);
	}

	/// <summary>
	/// XamlReader.Load creates WPF objects bound to the thread that runs it, so the load is
	/// marshalled synchronously onto the UI dispatcher; the closure writes the result into the
	/// local, which is read after Invoke returns.
	/// </summary>
	private static FlowDocument ParseFlowDocument(string xaml, string failureMessage)
	{
		FlowDocument flowDocument = null;

		Application.Current.Dispatcher.Invoke(() =>
		                                      {
			                                      try
			                                      {
				                                      using (var stringReader = new StringReader(xaml))
				                                      using (var reader = XmlReader.Create(stringReader))
				                                      {
					                                      // Malformed XAML from unbalanced description tags or
					                                      // bad color or font strings throws here and is
					                                      // caught below.
					                                      flowDocument = (FlowDocument)XamlReader.Load(reader);
				                                      }
			                                      }
			                                      catch
			                                      {
				                                      // The fallback shows only the failure message in a
				                                      // fixed font and ignores the caller's colors and
				                                      // font.
				                                      flowDocument = new FlowDocument(new Paragraph(new Run(failureMessage))) {
					                                      FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
				                                      };
			                                      }
		                                      });
		return flowDocument;
	}

	/// <summary>
	/// Returns an empty string for null or empty input. Otherwise each segment is mapped
	/// independently, and tag balance is not checked.
	/// </summary>
	public static string ConvertHtmlToFlowDocumentXaml(string html)
	{
		if (String.IsNullOrEmpty(html))
			return String.Empty;

		var stringXaml = new StringBuilder();
		foreach (string segment in HtmlTagPattern.Split(html))
		{
			// Empty segments appear when a tag starts or ends the input or when two tags are
			// adjacent.
			if (segment.Length == 0)
				continue;

			if (HtmlTagMap.TryGetValue(segment, out string xamlTag))
			{
				stringXaml.Append(xamlTag);
			}
			else
			{
				// Decoding before encoding keeps existing entities from being escaped twice: "a
				// &amp; b" decodes to "a & b" and encodes back to "a &amp; b", while a raw "<b>"
				// becomes "&lt;b&gt;" and shows as literal text.
				stringXaml.Append(WebUtility.HtmlEncode(WebUtility.HtmlDecode(segment)));
			}
		}

		return stringXaml.ToString();
	}
}
