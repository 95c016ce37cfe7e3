using System.Collections;
using System.ComponentModel;

namespace CyviNor.Behaviors;

/// <summary>
/// Custom sorter for the advanced sorting of the <see cref="ICollectionView"/>.
/// </summary>
public interface ICustomSorter : IComparer
{
    /// <summary>
    /// Gets and sets the <see cref="ListSortDirection"/> used for sorting.
    /// </summary>
    public ListSortDirection SortDirection { get; set; }
}
