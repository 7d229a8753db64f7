/*
 * Shows an element only while the bound value is a null or empty string, or is not a string at
 * all, and collapses it otherwise. ConvertBack returns Binding.DoNothing, so the source is never
 * written.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
  public class SnLocationToVisibilityConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return String.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return Binding.DoNothing;
    }
  }
}
