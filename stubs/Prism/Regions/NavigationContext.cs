// Stand-in for Prism's NavigationContext, NavigationParameters and RegionNavigationEventArgs.
using System;
using Prism.Common;

namespace Prism.Regions
{
    public class NavigationParameters : ParametersBase
    {
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters parameters)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = parameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class RegionNavigationEventArgs : EventArgs
    {
        public RegionNavigationEventArgs(NavigationContext navigationContext)
        {
            NavigationContext = navigationContext;
        }

        public NavigationContext NavigationContext { get; }

        public Uri Uri => NavigationContext.Uri;
    }
}
