using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Bootstrapper.ValueConverters
{
  /// <summary>
  /// Converts a boolean to the value set for True or for False.
  /// </summary>
  public class BooleanToTypeConverter<T> : IValueConverter
  {
    public T True { get; set; }

    public T False { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      return value is bool flag && flag ? True : False;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      return value is T typed && EqualityComparer<T>.Default.Equals(typed, True);
    }
  }
}
