namespace MELVINIX.Common.Models;

/// <summary>
/// Product-specific data handed to the managed product operations.
/// </summary>
public interface IProductContext
{
}
