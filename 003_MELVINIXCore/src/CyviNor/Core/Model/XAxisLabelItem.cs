using System.Windows;
using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;
#pragma warning disable CS1591

internal class XAxisLabelItem : BindableProperty
{
    public object Label
    {
        get => Get(@default: (object) null);
        set => Set(value);
    }

    public Visibility Visibility
    {
        get => Get(@default: Visibility.Visible);
        set => Set(value);
    }

    public double CanvasLeft
    {
        get => Get(@default: 0.0);
        set => Set(value);
    }

    public double ZeroLineY
    {
        get => Get(@default: 0.0);
        set => Set(value);
    }

    public double CanvasBottomY
    {
        get => Get(@default: 0.0);
        set => Set(value);
    }
}
