/*
 * Describes one navigable module entry: its screen id, view, icon, tooltip and layout settings.
 * Selection, visibility, enablement, the notification badge and the disabled tooltip key raise
 * change notifications through BindableBase. The others are plain properties that bindings do not
 * track after the first read. Setting Id also fills Name, and ToString localizes Name, so Id
 * should be set before the entry is displayed.
 */
using System.Windows;
using System.Windows.Controls;
using CyviNor.Enums;
using CyviNor.Helpers;
using Prism.Events;
using Prism.Mvvm;

namespace CyviNor.Dtos;

public class ModuleRegistration : BindableBase
{
    /// <summary>
    /// An entry starts out visible and enabled, and its badge starts out hidden.
    /// </summary>
    bool _isVisible = true;
    bool _isEnabled = true;
    bool _isSelected;
    NavigationItemNotificationState _showNotificationBadge = NavigationItemNotificationState.Hide;
    string _disabledToolTipKey;

    ScreenType _id;
    public ScreenType Id
    {
        get => _id;
        // SetProperty notifies listeners about Id only. Name is overwritten with the enum member's
        // name on every set, even when the value is unchanged.
        set { 
            SetProperty(ref _id, value);
            Name = value.ToString();
        }
    }

    /// <summary>
    /// Name raises no change notification, so bindings do not see the update that the Id setter
    /// makes.
    /// </summary>
    public string Name { get; set; }

    public UserControl View { get; set; }

    public Style IconStyle { get; set; }

    public string ToolTip { get; set; }

    public bool IsSelected
    {
        get { return _isSelected; }
        set => SetProperty(ref _isSelected, value);
    }

    public NavigationItemNotificationState ShowNotificationBadge
    {
        get => _showNotificationBadge;
        set => SetProperty(ref _showNotificationBadge, value);
    }

    public bool ShowHeader { get; set; } = true;

    public bool IsVisibile
    {
        get { return _isVisible; }
        set { SetProperty(ref _isVisible, value); }
    }

    public TransitionType TransitionType { get; set; } = TransitionType.LeftReplace;

    /// <summary>
    /// -1 is the default when no display index has been assigned.
    /// </summary>
    public int DisplayIndex { get; set; } = -1;

    /// <summary>
    /// Controls whether the button is clickable or disabled
    /// </summary>
    public bool IsEnabled
    {
        get { return _isEnabled; }
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>
    /// Localization key for the disabled tooltip message
    /// </summary>
    public string DisabledToolTipKey
    {
        get => _disabledToolTipKey;
        set => SetProperty(ref _disabledToolTipKey, value);
    }

    public string ModuleName { get; set; }

    /// <summary>
    /// If Id was never set, Name is null when it is passed to LocalizationHelper.Get.
    /// </summary>
    public override string ToString()
    {
        return LocalizationHelper.Get(Name);
    }
}
