/*
 * Describes a threat by its category text, the parsed category value and an optional name.
 * FromJsonArray builds descriptors from a JSON array of string pairs by calling the validating
 * constructor on each pair.
 */
using MELVINIX.Common.Extensions;
using MELVINIX.Common.Helpers;
using MELVINIX.ThreatProtection.Enums;
using System.Linq;

namespace MELVINIX.ThreatProtection.Model;

public class ThreatDescriptor
{
    public string CategoryName { get; init; }

    public ThreatCategory Category { get; set; }

    /// <summary>
    /// Gets the threat name (e.g. Win32/AddRun).
    /// </summary>
    public string Name { get; init; }

    public ThreatDescriptor() { }

    public ThreatDescriptor(string threatCategory, string threatName)
    {
        // A null or whitespace category throws; the name is not checked and may be null.
        ArgumentException.ThrowIfNullOrWhiteSpace(threatCategory);

        CategoryName = threatCategory;
        Name = threatName;
        Category = threatCategory.ParseOrDefault<ThreatCategory>();
    }
    
    /// <summary>
    /// A blank name drops the Name part, giving "Category: X" instead of "Category: X, Name: Y".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name)
            ? $"Category: {CategoryName}"
            : $"Category: {CategoryName}, Name: {Name}";

    public static ThreatDescriptor[] FromJsonArray(string jsonArrayString)
    {
        // Expects input such as [["Trojan","Win32/AddRun"]], which yields one descriptor with
        // CategoryName "Trojan".
        var threatDescriptorsArray = jsonArrayString.DeserializeOrDefault<List<string[]>>(new List<string[]>());

        // One entry with fewer than two elements rejects the whole input. Elements after the
        // second are ignored, and a blank first element throws from the constructor, not as
        // FormatException.
        var invalid = threatDescriptorsArray.FirstOrDefault(item => item.Length < 2);
        if (invalid is not null)
        {
            throw new FormatException(
                $"Invalid threat descriptor entry: expected at least 2 elements, " +
                $"but found {invalid.Length}.");
        }

        return threatDescriptorsArray
            .Select(item => new ThreatDescriptor(item[0], item[1]))
            .ToArray();
    }
}
