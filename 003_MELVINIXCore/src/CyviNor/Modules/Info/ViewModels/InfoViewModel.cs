/*
 * Empty bindable view model with no state or behaviour.
 */
using Prism.Mvvm;

namespace CyviNor.Modules.Info.ViewModels
{
    public class InfoViewModel : BindableBase
    {
        #region Constructor

        public InfoViewModel()
        {
        }

        #endregion
    }
}
