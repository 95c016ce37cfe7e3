/*
 * A BooleanToTypeConverter specialised to Visibility, whose constructor adds no setup of its own.
 */
using System.Windows;

namespace Bootstrapper.ValueConverters
{
  internal class InverseBooleanToVisibilityConverter :
    BooleanToTypeConverter<Visibility>
  {
    public InverseBooleanToVisibilityConverter()
    {
    }
  }
}
