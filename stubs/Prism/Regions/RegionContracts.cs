// Stand-in for Prism's region contracts (Prism.Regions): IRegionManager, IRegionCollection, IRegion, IRegionNavigationService, IRegionNavigationJournal, INavigationAware.
using System;
using System.Collections.Generic;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        /// <summary>
        /// Navigates the named region to the view registered under source (RegisterForNavigation); does nothing while the region does not exist.
        /// </summary>
        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }

        bool ContainsRegionWithName(string regionName);

        void Add(IRegion region);
    }

    public interface IRegion
    {
        string Name { get; }

        IEnumerable<object> Views { get; }

        IEnumerable<object> ActiveViews { get; }

        IRegionNavigationService NavigationService { get; }

        void Add(object view);

        void Activate(object view);

        void Remove(object view);
    }

    public interface IRegionNavigationService
    {
        event EventHandler<RegionNavigationEventArgs> Navigated;

        IRegion Region { get; }

        IRegionNavigationJournal Journal { get; }

        void RequestNavigate(string target, NavigationParameters navigationParameters);
    }

    public interface IRegionNavigationJournal
    {
        void Clear();
    }

    /// <summary>
    /// Implemented by a view or its view model to take part in region navigation.
    /// </summary>
    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
