using System.Threading.Tasks;
using System.Windows.Media;


namespace CyviNor.Common.Interface;

/// <summary>
/// Provides functionality to retrieve flag images based on country-specific prefixes.
/// </summary>
public interface IFlagProvider
{
    /// <summary>
    /// Asynchronously retrieves a flag image for the specified country.
    /// </summary>
    /// <param name="countryCode">The country code for example AE for United Arab Emirates</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains an <see cref="ImageSource"/> representing the flag image.</returns>
    Task<ImageSource> GetFlagAsync(string countryCode);
}
