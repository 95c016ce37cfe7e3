// Stand-in for Prism's view-to-view-model lookup (ViewModelLocationProvider): registered pairs first, then the naming convention.
using System;
using System.Collections.Concurrent;

namespace Prism.Mvvm
{
    internal static class ViewModelTypes
    {
        private static readonly ConcurrentDictionary<Type, Type> _registered = new ConcurrentDictionary<Type, Type>();

        public static void Register(Type viewType, Type viewModelType)
        {
            _registered[viewType] = viewModelType;
        }

        /// <summary>
        /// The registered view model, else "A.Views.XView" -> "A.ViewModels.XViewModel" (and "A.Views.X" -> "A.ViewModels.XViewModel") in the view's assembly; null if none.
        /// </summary>
        public static Type Find(Type viewType)
        {
            if (_registered.TryGetValue(viewType, out Type registered))
            {
                return registered;
            }

            string name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            string suffix = name.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(name + suffix);
        }
    }
}
