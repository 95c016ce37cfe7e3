/*
 * Bindable chart point pairing an arbitrary label object with a long value that defaults to zero.
 */
using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;

public class ChartDataPoint : BindableProperty
{
    public object Label
    {
        get => Get(defaultValue: (object)null!);
        set => Set(value);
    }

    public long Value
    {
        get => Get(defaultValue: (long)0);
        set => Set(value);
    }
}
