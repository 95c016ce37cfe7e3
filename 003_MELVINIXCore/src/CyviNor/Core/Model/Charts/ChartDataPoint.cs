using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;

public class ChartDataPoint : BindableProperty
{
    public object Label
    {
        get => Get(@default: (object)null!);
        set => Set(value);
    }

    public long Value
    {
        get => Get(@default: (long)0);
        set => Set(value);
    }
}
