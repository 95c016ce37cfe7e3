/*
 * Bindable text for the maximum, middle and minimum y-axis labels, each null until set.
 */
using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;

internal class YAxisData : BindableProperty
{
    public string MaxLabel
    {
        get => Get(defaultValue: (string) null);
        set => Set(value);
    }

    public string MidLabel
    {
        get => Get(defaultValue: (string) null);
        set => Set(value);
    }

    public string MinLabel
    {
        get => Get(defaultValue: (string) null);
        set => Set(value);
    }
}
