// Stand-in for Prism's generic container helpers (Prism.Ioc): Resolve<T>, Register<T>, RegisterSingleton<T>, RegisterForNavigation, RegisterDialog.
using System;
using System.Collections.Concurrent;
using Prism.Mvvm;

namespace Prism.Ioc
{
    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry Register<T>(this IContainerRegistry registry)
        {
            return registry.Register(typeof(T), typeof(T));
        }

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry)
            where TTo : TFrom
        {
            return registry.Register(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
        {
            return registry.RegisterSingleton(typeof(T), typeof(T));
        }

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry)
            where TTo : TFrom
        {
            return registry.RegisterSingleton(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry, Func<IContainerProvider, T> factoryMethod)
        {
            return registry.RegisterSingleton(typeof(T), provider => factoryMethod(provider));
        }

        /// <summary>
        /// Registers a view for region navigation under its name (the type's name unless given); its view model by convention.
        /// </summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
        {
            return RegisterNamedView(registry, typeof(TView), null, name);
        }

        /// <summary>
        /// Registers a view for region navigation with the view model that becomes its DataContext.
        /// </summary>
        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            return RegisterNamedView(registry, typeof(TView), typeof(TViewModel), name);
        }

        /// <summary>
        /// Registers a dialog view for IDialogService under its name (the type's name unless given); its view model by convention.
        /// </summary>
        public static IContainerRegistry RegisterDialog<TView>(this IContainerRegistry registry, string name = null)
        {
            return RegisterNamedView(registry, typeof(TView), null, name);
        }

        /// <summary>
        /// Registers a dialog view for IDialogService with the view model (an IDialogAware) that becomes its DataContext.
        /// </summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            return RegisterNamedView(registry, typeof(TView), typeof(TViewModel), name);
        }

        private static IContainerRegistry RegisterNamedView(IContainerRegistry registry, Type viewType, Type viewModelType, string name)
        {
            if (viewModelType != null)
            {
                ViewModelTypes.Register(viewType, viewModelType);
            }

            string viewName = string.IsNullOrEmpty(name) ? viewType.Name : name;
            NamedViewTypes.Views[viewName] = viewType;
            return registry.Register(typeof(object), viewType, viewName);
        }
    }

    /// <summary>
    /// The view types registered for navigation or as dialogs, by name.
    /// </summary>
    internal static class NamedViewTypes
    {
        public static readonly ConcurrentDictionary<string, Type> Views = new ConcurrentDictionary<string, Type>();
    }
}
