// Stand-in for Prism's region navigation: reuse a view that agrees to be the target or create the registered one, call OnNavigatedFrom/To, activate, record in the journal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    internal sealed class RegionNavigationService : IRegionNavigationService
    {
        private readonly RegionNavigationJournal _journal = new RegionNavigationJournal();

        public RegionNavigationService(IRegion region)
        {
            Region = region;
        }

        public event EventHandler<RegionNavigationEventArgs> Navigated;

        public IRegion Region { get; }

        public IRegionNavigationJournal Journal => _journal;

        public void RequestNavigate(string target, NavigationParameters navigationParameters)
        {
            NavigationContext context = new NavigationContext(this, new Uri(target, UriKind.RelativeOrAbsolute), navigationParameters);

            foreach (object activeView in Region.ActiveViews.ToList())
            {
                ForViewAndViewModel(activeView, aware => aware.OnNavigatedFrom(context));
            }

            object view = FindExistingView(target, context) ?? CreateView(target);
            Region.Activate(view);
            _journal.Record(context.Uri);
            ForViewAndViewModel(view, aware => aware.OnNavigatedTo(context));
            Navigated?.Invoke(this, new RegionNavigationEventArgs(context));
        }

        private object FindExistingView(string target, NavigationContext context)
        {
            NamedViewTypes.Views.TryGetValue(target, out Type registeredType);
            foreach (object view in Region.Views)
            {
                Type viewType = view.GetType();
                if (viewType != registeredType && viewType.Name != target && viewType.FullName != target)
                {
                    continue;
                }

                bool isTarget = true;
                ForViewAndViewModel(view, aware => isTarget &= aware.IsNavigationTarget(context));
                if (isTarget)
                {
                    return view;
                }
            }

            return null;
        }

        private object CreateView(string target)
        {
            IContainerExtension container = ContainerLocator.Current;
            if (container == null || !container.IsRegistered(typeof(object), target))
            {
                throw new InvalidOperationException($"No view is registered for navigation under the name '{target}' (RegisterForNavigation).");
            }

            object view = container.Resolve(typeof(object), target);
            ViewModelLocator.AutoWireIfUnset(view);
            Region.Add(view);
            return view;
        }

        private static void ForViewAndViewModel(object view, Action<INavigationAware> action)
        {
            if (view is INavigationAware viewAware)
            {
                action(viewAware);
            }

            if (view is FrameworkElement element && element.DataContext is INavigationAware viewModelAware && !ReferenceEquals(viewModelAware, view))
            {
                action(viewModelAware);
            }
        }

        private sealed class RegionNavigationJournal : IRegionNavigationJournal
        {
            private readonly List<Uri> _entries = new List<Uri>();

            public void Record(Uri uri)
            {
                _entries.Add(uri);
            }

            public void Clear()
            {
                _entries.Clear();
            }
        }
    }
}
