using MELVINIX.Common.Enums;
using System;

namespace MELVINIX.Updates.Models;

/// <summary>
/// Represents the configuration for a specific product, including its name and associated settings.
/// </summary>
public class ProductConfig
{
    /// <summary>
    /// Name can be set only at initialization. The other properties stay mutable.
    /// </summary>
    public string? Name { get; init; }
    public ProductAccess ProductAccess { get; set; }
    public Version? InstalledVersion { get; set; }
}
