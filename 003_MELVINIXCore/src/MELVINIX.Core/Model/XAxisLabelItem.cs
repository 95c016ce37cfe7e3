/*
 * Bindable layout data for one x-axis label on a chart canvas: the label, its visibility, and
 * coordinates for its left offset, the zero line and the canvas bottom, each coordinate defaulting
 * to zero and the label starting visible.
 */
using System.Windows;
using MELVINIX.Common.Bindings;

namespace MELVINIX.Core.Model;
#pragma warning disable CS1591

internal class XAxisLabelItem : BindableProperty
{
    public object Label
    {
        get => Get(defaultValue: (object) null);
        set => Set(value);
    }

    public Visibility Visibility
    {
        get => Get(defaultValue: Visibility.Visible);
        set => Set(value);
    }

    public double CanvasLeft
    {
        get => Get(defaultValue: 0.0);
        set => Set(value);
    }

    public double ZeroLineY
    {
        get => Get(defaultValue: 0.0);
        set => Set(value);
    }

    public double CanvasBottomY
    {
        get => Get(defaultValue: 0.0);
        set => Set(value);
    }
}
