using CyviNor.Modules.Main.Views;
using Prism.Ioc;
using Prism.Modularity;

namespace CyviNor.Modules.Main
{
    public class MainModule : IModule
    {

        #region --Constructors--

        /// <summary>
        /// Initializes a new instance of the <see cref="MainModule"/> class.
        /// </summary>
        public MainModule()
        {
        }

        #endregion
        #region --Public Methods--

        /// <inheritdoc/>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        /// <inheritdoc/>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        #endregion
    }
}
