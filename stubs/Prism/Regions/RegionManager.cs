// Stand-in for Prism's RegionManager: the RegionName and RegionManager attached properties, the regions they create, and RequestNavigate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName",
            typeof(string),
            typeof(RegionManager),
            new PropertyMetadata(null, OnRegionNameChanged));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager",
            typeof(IRegionManager),
            typeof(RegionManager),
            new PropertyMetadata(null, OnRegionManagerChanged));

        private static readonly List<WeakReference<DependencyObject>> _pendingHosts = new List<WeakReference<DependencyObject>>();
        private static bool _updating;

        public RegionManager()
        {
            Regions = new RegionCollection();
        }

        public IRegionCollection Regions { get; }

        public static string GetRegionName(DependencyObject element)
        {
            return (string)element.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject element, string value)
        {
            element.SetValue(RegionNameProperty, value);
        }

        public static IRegionManager GetRegionManager(DependencyObject element)
        {
            return (IRegionManager)element.GetValue(RegionManagerProperty);
        }

        public static void SetRegionManager(DependencyObject element, IRegionManager value)
        {
            element.SetValue(RegionManagerProperty, value);
        }

        /// <summary>
        /// Creates the regions whose host (an element with RegionName) now finds a region manager on itself or an ancestor.
        /// </summary>
        public static void UpdateRegions()
        {
            lock (_pendingHosts)
            {
                if (_updating)
                {
                    return;
                }

                _updating = true;
                try
                {
                    CreatePendingRegions();
                }
                finally
                {
                    _updating = false;
                }
            }
        }

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            if (!Regions.ContainsRegionWithName(regionName))
            {
                return;
            }

            Regions[regionName].NavigationService.RequestNavigate(source, navigationParameters);
        }

        private static void CreatePendingRegions()
        {
            foreach (WeakReference<DependencyObject> reference in _pendingHosts.ToList())
            {
                if (!reference.TryGetTarget(out DependencyObject host))
                {
                    _pendingHosts.Remove(reference);
                    continue;
                }

                if (!host.CheckAccess())
                {
                    continue;
                }

                IRegionManager regionManager = FindRegionManager(host);
                if (regionManager == null)
                {
                    continue;
                }

                string regionName = GetRegionName(host);
                if (!regionManager.Regions.ContainsRegionWithName(regionName))
                {
                    regionManager.Regions.Add(new Region(regionName, host));
                }

                _pendingHosts.Remove(reference);
            }
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null || DesignerProperties.GetIsInDesignMode(d))
            {
                return;
            }

            lock (_pendingHosts)
            {
                _pendingHosts.Add(new WeakReference<DependencyObject>(d));
            }

            if (d is FrameworkElement element)
            {
                element.Loaded += OnHostLoaded;
            }

            UpdateRegions();
        }

        private static void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).Loaded -= OnHostLoaded;
            UpdateRegions();
        }

        private static void OnRegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdateRegions();
        }

        private static IRegionManager FindRegionManager(DependencyObject element)
        {
            DependencyObject current = element;
            while (current != null)
            {
                IRegionManager regionManager = GetRegionManager(current);
                if (regionManager != null)
                {
                    return regionManager;
                }

                DependencyObject parent = LogicalTreeHelper.GetParent(current);
                if (parent == null && (current is Visual || current is Visual3D))
                {
                    parent = VisualTreeHelper.GetParent(current);
                }

                current = parent;
            }

            return null;
        }

        private sealed class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, IRegion> _regions = new Dictionary<string, IRegion>();

            public IRegion this[string regionName]
            {
                get
                {
                    UpdateRegions();
                    if (!_regions.TryGetValue(regionName, out IRegion region))
                    {
                        throw new KeyNotFoundException($"The region manager has no region named '{regionName}'.");
                    }

                    return region;
                }
            }

            public bool ContainsRegionWithName(string regionName)
            {
                UpdateRegions();
                return _regions.ContainsKey(regionName);
            }

            public void Add(IRegion region)
            {
                if (_regions.ContainsKey(region.Name))
                {
                    throw new ArgumentException($"A region named '{region.Name}' is already registered.", nameof(region));
                }

                _regions.Add(region.Name, region);
            }

            public IEnumerator<IRegion> GetEnumerator()
            {
                UpdateRegions();
                return _regions.Values.ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
