// Stand-in for the orchestrator executable's record of installed products: kept in a JSON file instead of running installers.
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;

namespace MELVINIX.Orchestrator;

/// <summary>
/// Product installed by the stand-in
/// </summary>
public class ProductRecord
{
    public string Entitlement { get; set; } = string.Empty;

    public ProductAccess ProductAccess { get; set; }

    public string? Version { get; set; }

    public string? FileName { get; set; }

    public string? DisplayName { get; set; }

    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Installed products by entitlement name, saved to a JSON file after every change
/// </summary>
public class ProductStateStore
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private readonly Dictionary<string, ProductRecord> _products;

    public ProductStateStore(string filePath)
    {
        _filePath = filePath;
        _products = File.Exists(filePath)
            ? JsonHelper.TryDeserializeJson<Dictionary<string, ProductRecord>>(File.ReadAllText(filePath)) ?? new()
            : new();
    }

    public string FilePath => _filePath;

    public ProductRecord? Get(string entitlement)
    {
        lock (_lock)
        {
            return _products.TryGetValue(entitlement, out var record) ? record : null;
        }
    }

    public void Set(ProductRecord record)
    {
        lock (_lock)
        {
            _products[record.Entitlement] = record;
            Save();
        }
    }

    public bool Remove(string entitlement)
    {
        lock (_lock)
        {
            var removed = _products.Remove(entitlement);
            Save();
            return removed;
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonHelper.Serialize(_products));
    }
}
