/*
 * Holds the spotlight navigator in the BindableProperty value store and lets the view re-run
 * spotlight positioning after a window resize. The constructor rejects a null service through
 * Guard.
 */
using MELVINIX.Common.Bindings;
using CyviNor.Services;
using System.Threading.Tasks;
using UILib.Utils;

namespace CyviNor.Modules.Main.ViewModels
{
    public class FeaturesHighlightViewModel : BindableProperty
    {
        public FeaturesHighlightViewModel(SpotlightNavigatorService spotlightNavigatorService)
        {
            Guard.Requires.NotNull(spotlightNavigatorService, nameof(spotlightNavigatorService));
            SpotlightNavigatorService = spotlightNavigatorService;
        }

        public SpotlightNavigatorService SpotlightNavigatorService { 
            get => Get<SpotlightNavigatorService>(nameof(SpotlightNavigatorService));
            set => Set(value, nameof(SpotlightNavigatorService)); 
        }
        internal void SetSpotlightPositionOnScreenResizing()
        {
            // Runs on the thread pool, and the caller does not wait for the positioning to finish.
            Task.Run(async () => await SpotlightNavigatorService.SetSpotlightPosition(isWindowResize:true));
        }
    }
}
