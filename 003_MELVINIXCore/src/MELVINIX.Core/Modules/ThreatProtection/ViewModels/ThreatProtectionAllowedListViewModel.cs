/*
 * Presents the web protection service's excluded threats as a sorted, filtered list and lets the
 * user remove one after confirming. The CollectionViewSource wraps the service's ExcludedThreats
 * collection. ShouldShowExclusion first collapses entries that share a source into one
 * representative and then applies the current category filter. Any change of CurrentFilter
 * refreshes the view. The filter returns to None when the window is hidden to the tray, when
 * navigation leaves this screen, or when another tab is selected.
 */
using MELVINIX.Assets;
using MELVINIX.Common.Bindings;
using MELVINIX.Core.Model;
using MELVINIX.Services.Dialogs.Dtos;
using CyviNor.Enums;
using CyviNor.Helpers;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using Tpservices;
using UILib.Utils;

namespace MELVINIX.Core.Modules.ThreatProtection.ViewModels;

public class ThreatProtectionAllowedListViewModel : BindableProperty
{
    /// <summary>
    /// Property name used as the sort key. nameof keeps it matched to ExclusionItemEx.Source if
    /// that property is renamed.
    /// </summary>
    private const string Source = nameof(ExclusionItemEx.Source);
    private readonly WebProtectionService _webProtectionService;
    private readonly IDialogService _dialogService;
    private readonly ILogger _logger;
    private readonly IEventAggregator _aggregator;
    private readonly AppSettingsManager _settingsManager;
    private DelegateCommand<ExclusionItemEx> _removeFromExclusionCommand;

    public CollectionViewSource AllowedListSource { get => Get<CollectionViewSource>(defaultValue: null); set => Set(value); }
    /// <summary>
    /// The view is refreshed only when Set returns true, so assigning the current filter again does
    /// no work.
    /// </summary>
    public ThreatFilter CurrentFilter { get => Get(defaultValue: ThreatFilter.None); set { if (Set(value)) AllowedListSource.View.Refresh(); } }
    public DelegateCommand<ExclusionItemEx> RemoveFromExclusionCommand => _removeFromExclusionCommand ??= new DelegateCommand<ExclusionItemEx>(exclusion =>
    {
        try
        {
            // Removal is attached only to the Remove button's action, so cancelling the dialog
            // leaves the exclusion untouched; the dialog body shows the exclusion's source.
            List<DialogActionEx> actions =
            [
                DialogActionHelper.CreateActionButton(Strings.Cancel, ButtonResult.Cancel, ResourceHelper.CancelButton, null, true, null),
                DialogActionHelper.CreateActionButton(Strings.Remove, ButtonResult.OK, ResourceHelper.GetStyle("BusySecondaryButton"), true, null, () => _webProtectionService.RemoveFromExclusion(exclusion))
            ];

            _dialogService.ShowExtendedDialog(Strings.ConfirmRemoveFromAllowedListTitle, string.Empty, exclusion.Source, actions);
        }
        catch (Exception ex)
        {
            // Catches failures from building or showing the confirmation dialog and logs them as a
            // warning instead of letting them reach the binding.
            _logger.LogWarning(ex, "Unable to remove exclusion from allowed list.");
        }
    });

    public ThreatProtectionAllowedListViewModel(WebProtectionService webProtectionService, ILoggerProvider loggerProvider,
        IDialogService dialogService, IEventAggregator aggregator, AppSettingsManager settingsManager)
    {
        Guard.Requires.NotNull(webProtectionService);
        Guard.Requires.NotNull(dialogService);
        Guard.Requires.NotNull(loggerProvider);
        Guard.Requires.NotNull(aggregator);
        Guard.Requires.NotNull(settingsManager);

        _webProtectionService = webProtectionService;
        _dialogService = dialogService;
        _aggregator = aggregator;
        _settingsManager = settingsManager;
        _logger = loggerProvider.CreateLogger(nameof(ThreatProtectionAllowedListViewModel));
        // The filter and the sort are attached to the default view before any event subscriptions,
        // so the first render is already deduplicated and sorted.
        AllowedListSource = new CollectionViewSource { Source = webProtectionService.ExcludedThreats };
        AllowedListSource.View.Filter = ShouldShowExclusion;
        AllowedListSource.View.SortDescriptions.Add(new(Source, ListSortDirection.Ascending));

        SubscribeEvents();
    }

    private void SubscribeEvents()
    {
        // Resets only when the window is hidden and the close style is hide-to-tray; other
        // visibility changes keep the chosen filter.
        WindowHelper.RegisterPropertyChange(UIElement.VisibilityProperty, (Visibility state) =>
        {
            if (state == Visibility.Hidden && _settingsManager.Settings.CloseStyle == ApplicationCloseType.HideToSystemTray)
                ResetFilters();
        });

        _aggregator.GetEvent<PubSubEvent<ScreenType>>().Subscribe(screen =>
        {
            if (screen != ScreenType.ThreatProtectionPro)
                ResetFilters();
        }, ThreadOption.UIThread);

        // Any tab other than allowed items resets the filter, including tabs that belong to other
        // screens.
        _aggregator.GetEvent<PubSubEvent<(ScreenType currentScreen, ScreenTab screenTab, object data)>>().Subscribe(eventData =>
        {
            if (eventData.screenTab != ScreenTab.ThreatProtectionAllowedItems)
                ResetFilters();
        }, ThreadOption.UIThread);
    }

    private void ResetFilters()
    {
        CurrentFilter = ThreatFilter.None;
    }

    private bool ShouldShowExclusion(object item)
    {
        // Items that are not ExclusionItemEx never appear in the list.
        if (item is not ExclusionItemEx exclusion)
            return false;

        // If the exclusion has multiple instances of the same file path, we need to choose one to display (the model that has the SHA-256 hash, if available, otherwise the first one) and filter out the rest.
        if (!IsFirstOccurrence(exclusion))
            return false;

        if (CurrentFilter == ThreatFilter.None)
            return true;

        // Filter values not listed in this switch fall through to true and show every
        // representative entry.
        return CurrentFilter switch
        {
            ThreatFilter.AdsAndTrackers => exclusion.Type == ObjectKind.Adware,
            ThreatFilter.MaliciousDownloads => exclusion.Type == ObjectKind.File || exclusion.Type == ObjectKind.FileSha256,
            ThreatFilter.MaliciousLinks => exclusion.Type == ObjectKind.Url || exclusion.Type == ObjectKind.Web || exclusion.Type == ObjectKind.WebContent,
            ThreatFilter.Processes => exclusion.Type == ObjectKind.Process,
            _ => true
        };
    }

    /// <summary>
    /// Example: three entries share a source and only the second has a SHA-256 hash, so only the
    /// second returns true. If none has a hash, the first in collection order wins. Each call scans
    /// the whole ExcludedThreats collection.
    /// </summary>
    private bool IsFirstOccurrence(ExclusionItemEx exclusion)
    {
        var sameSourceMatches = _webProtectionService.ExcludedThreats
            .Where(other => ExclusionHelper.IsSameSource(other, exclusion))
            .ToList();

        // A source seen only once is its own representative.
        if (sameSourceMatches.Count <= 1)
            return true;

        var candidate = sameSourceMatches.FirstOrDefault(m => !string.IsNullOrEmpty(m.Sha256Hash)) ?? sameSourceMatches[0];
        // Reference equality is used, so an entry is kept only if it is the chosen instance
        // itself, not just an equal copy.
        return ReferenceEquals(candidate, exclusion);
    }
}
