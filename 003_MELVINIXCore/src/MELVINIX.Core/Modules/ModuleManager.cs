/*
 * Keeps the ordered list of UI module registrations received through ModuleRegistrationEvent.
 * Callers can look a registration up by screen id or by module name, and change its menu item's
 * visibility and enabled state. Each registration is placed at its DisplayIndex on the UI thread,
 * or added at the end when that index is -1 or past the end of the list.
 */
using System;
using System.Linq;
using MELVINIX.Common.Bindings;
using CyviNor.Common.Utils;
using CyviNor.Dtos;
using CyviNor.Enums;
using CyviNor.Events;
using Prism.Events;
using static UILib.Utils.Guard;

namespace MELVINIX.Core.Modules
{
    public class ModuleManager : BindableProperty
    {
        #region Properties
        private readonly IEventAggregator _aggregator;
        private readonly ConcurrentObservableCollection<ModuleRegistration> _modules = [];
        #endregion

        #region Constructor

        public ModuleManager(IEventAggregator aggregator)
        {
            Requires.NotNull(aggregator, nameof(aggregator));
            _aggregator = aggregator;
            // The final true argument makes Prism keep a strong reference to the handler, so
            // registrations keep arriving even when nothing else holds the handler.
            _aggregator?.GetEvent<ModuleRegistrationEvent>().Subscribe((module) =>
            {
                // Positions are relative to the list as it is now, so the result depends on
                // arrival order. With 2 entries, DisplayIndex 5 adds at position 2, while
                // DisplayIndex 0 moves both existing entries down by one.
                if (module.DisplayIndex == -1 || module.DisplayIndex >= _modules.Count)
                {
                    // Add at end if DisplayIndex is -1 or beyond current collection
                    _modules.Add(module);
                }
                else
                {
                    // Insert at specific position
                    _modules.Insert(module.DisplayIndex, module);
                }
            }, ThreadOption.UIThread, true);
        }
        #endregion

        #region Public
        public ConcurrentObservableCollection<ModuleRegistration> Modules => _modules;

        public ModuleRegistration GetModule(ScreenType id)
        {
            return _modules.FirstOrDefault(m => m.Id == id);
        }

        public ModuleRegistration GetModule(string moduleName)
        {
            // The name comparison ignores case, skips registrations with a null ModuleName, and
            // returns the first match.
            return _modules.FirstOrDefault(m => m.ModuleName?.Equals(moduleName, StringComparison.OrdinalIgnoreCase) == true);
        }

        public void SetModuleMenuItemState(ScreenType id, bool isVisible = true, bool isEnabled = true)
        {
            var module = _modules.FirstOrDefault(m => m.Id == id);
            // An id with no registration is ignored without any error.
            if (module != null)
            {
                module.IsVisibile = isVisible;
                module.IsEnabled = isEnabled;
            }
        }
        #endregion
    }
}
