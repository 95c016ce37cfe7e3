using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;

internal class YAxisData : BindableProperty
{
    public string MaxLabel
    {
        get => Get(@default: (string) null);
        set => Set(value);
    }

    public string MidLabel
    {
        get => Get(@default: (string) null);
        set => Set(value);
    }

    public string MinLabel
    {
        get => Get(@default: (string) null);
        set => Set(value);
    }
}
