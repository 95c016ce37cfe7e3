// Stand-in for Prism's XAML namespace: http://prismlibrary.com/ maps to the namespaces holding ViewModelLocator and RegionManager.
using System.Windows.Markup;

[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
