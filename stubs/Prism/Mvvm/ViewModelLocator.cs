// Stand-in for Prism's ViewModelLocator: the AutoWireViewModel attached property sets the view's DataContext to its view model, resolved from the container.
using System;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel",
            typeof(bool?),
            typeof(ViewModelLocator),
            new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject element)
        {
            return (bool?)element.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject element, bool? value)
        {
            element.SetValue(AutoWireViewModelProperty, value);
        }

        /// <summary>
        /// Wires a view that Prism itself creates (shell, region view, dialog) unless it has a DataContext or opted out.
        /// </summary>
        internal static void AutoWireIfUnset(object view)
        {
            if (view is FrameworkElement element && element.DataContext == null && GetAutoWireViewModel(element) == null)
            {
                SetAutoWireViewModel(element, true);
            }
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not bool wire || !wire || d is not FrameworkElement view)
            {
                return;
            }

            IContainerExtension container = ContainerLocator.Current;
            Type viewModelType = ViewModelTypes.Find(view.GetType());
            if (container == null || viewModelType == null)
            {
                return;
            }

            view.DataContext = container.Resolve(viewModelType);
        }
    }
}
