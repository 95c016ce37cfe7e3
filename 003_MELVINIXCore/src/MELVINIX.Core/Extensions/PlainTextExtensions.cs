using System.Net;
using System.Text.RegularExpressions;

namespace MELVINIX.Core.Extensions;

public static class PlainTextExtensions
{
    private static readonly Regex MarkupTag = new Regex("<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The text without its markup (tags such as &lt;Bold&gt; and entities such as &amp;amp;) and with its whitespace
    /// collapsed, e.g. a localized description read out by the narrator.
    /// </summary>
    public static string ToPlainText(this string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        string withoutTags = MarkupTag.Replace(text, " ");
        return Whitespace.Replace(WebUtility.HtmlDecode(withoutTags), " ").Trim();
    }
}
