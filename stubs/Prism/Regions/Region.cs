// Stand-in for Prism's single-active region with its ContentControl adapter: the active view is the host's Content.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    internal sealed class Region : IRegion
    {
        private readonly ContentControl _host;
        private readonly List<object> _views = new List<object>();
        private object _activeView;

        public Region(string name, DependencyObject host)
        {
            _host = host as ContentControl
                ?? throw new NotSupportedException($"The region '{name}' is on a {host.GetType().Name}; regions are supported on ContentControl only.");
            Name = name;
            NavigationService = new RegionNavigationService(this);
        }

        public string Name { get; }

        public IEnumerable<object> Views => _views.ToArray();

        public IEnumerable<object> ActiveViews => _activeView == null ? Array.Empty<object>() : new[] { _activeView };

        public IRegionNavigationService NavigationService { get; }

        public void Add(object view)
        {
            if (!_views.Contains(view))
            {
                _views.Add(view);
            }
        }

        public void Activate(object view)
        {
            Add(view);
            _activeView = view;
            _host.Content = view;
        }

        public void Remove(object view)
        {
            _views.Remove(view);
            if (_activeView == view)
            {
                _activeView = null;
                _host.Content = null;
            }
        }
    }
}
