/*
 * Lets XAML text bind to localized resource strings and refresh when the culture changes. Every
 * LangBinding binds the Dummy property of the single MyResources instance through
 * MyResourcesConverter. That converter ignores the bound value and looks up the string named by
 * the binding's Property. OnCultureChanged raises PropertyChanged for Dummy, so every such binding
 * calls the converter again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace C1.Silverlight.XapOptimizer.UI.Properties
{
    internal class MyResources : INotifyPropertyChanged
    {
        internal const string DummyPropertyName = "Dummy";
        private static MyResources _instance;

        /// <summary>
        /// The converter never reads this value; the property exists only as the binding path whose
        /// change notification triggers a new lookup.
        /// </summary>
        public object Dummy { get; set; }

        public static MyResources Instance
        {
            get
            {
                // Created on first access and then shared by every LangBinding.
                if (_instance == null)
                {
                    _instance = new MyResources();
                }
                return _instance;
            }
        }

        private MyResources()
        {}

        public static void OnCultureChanged()
        {
            Instance.OnPropertyChanged(DummyPropertyName);
        }

        private void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    internal class MyResourcesConverter : IValueConverter
    {
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The culture argument is not used; the key is looked up through the Resources class's
            // ResourceManager.
            return Resources.ResourceManager.GetString((string)parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings through this converter are one-way; writing back throws.
            throw new NotSupportedException();
        }
    }

    public class LangBinding : Binding
    {
        public LangBinding()
            : base(MyResources.DummyPropertyName)
        {
            this.Source = MyResources.Instance;
            this.Converter = new MyResourcesConverter();
            // The key stays empty until Property is set.
            this.ConverterParameter = string.Empty;
        }

        public string Property
        {
            get
            {
                return (string)this.ConverterParameter;
            }
            set
            {
                this.ConverterParameter = value;
            }
        }
    }
}
