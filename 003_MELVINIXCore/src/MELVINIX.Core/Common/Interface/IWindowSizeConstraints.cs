/*
 * Minimum width and height a window must keep, both settable.
 */
namespace MELVINIX.Core.Common.Interface;

public interface IWindowSizeConstraints
{
    public double MinWidth { get; set; }
    public double MinHeight { get; set; }
}
