using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using C1.Silverlight.XapOptimizer.UI.Properties;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// Special implementation of TextBlock which is used for displaying the tips.
    /// This class has a binding to the "Default.ShowTips" setting that determines
    /// whether the tips should be visible or not.
    /// </summary>
    public class TipTextBlock: TextBlock
    {
        public TipTextBlock()
        {
            //Bind visibility to the setting
            Binding binding = new Binding("Default.ShowTips");
            // The path "Default.ShowTips" is resolved against Settings.Default, so this reads that
            // object's Default property and then its ShowTips property.
            binding.Source = Settings.Default;
            // The converter maps the setting's value to a Visibility, so tips appear or disappear
            // as soon as the setting changes.
            binding.Converter = new BooleanToVisibilityConverter();
            SetBinding(VisibilityProperty, binding);
        }
    }
}
