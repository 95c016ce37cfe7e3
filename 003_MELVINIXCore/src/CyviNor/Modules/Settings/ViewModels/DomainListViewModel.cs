/*
 * Backs a sorted, refreshable list of the domains held by the domain cache manager and lets the
 * user remove one. The constructor takes a view source from the cache manager, refreshes its view
 * whenever the manager reports a finished load, and sorts it by display name. Removal runs through
 * a command that either removes at once or, when the settings ask for it, first shows a
 * confirmation dialog and removes only on Yes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using MELVINIX.Common.Bindings;
using MELVINIX.Services.Dialogs.Dtos;
using CyviNor.Extensions;
using CyviNor.Model;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Services.Dialogs;
using UILib.Utils;

namespace CyviNor.Modules.Settings.ViewModels;

internal class DomainListViewModel : BindableProperty
{
    /// <summary>
    /// Property path used for sorting; nameof keeps it tied to the DomainDetails member.
    /// </summary>
    private const string DisplayName = nameof(DomainDetails.DisplayName);
    /// <summary>
    /// Key under which the confirmation dialog returns its bool flag, so it must match the key the
    /// dialog writes.
    /// </summary>
    private const string IsIgnoredOutParameter = "IsIgnored";
    private readonly CollectionViewSource _domains;
    private readonly IDialogService _dialogService;
    private readonly DomainCacheManager _domainCacheManager;
    private readonly AppSettingsManager _settingsManager;
    private readonly ILogger _logger;


    public DomainListViewModel(
        DomainCacheManager domainCacheManager, 
        AppSettingsManager settingsManager, 
        IDialogService dialogService, 
        ILoggerProvider loggerProvider
    )
    {
        _settingsManager = settingsManager;
        _dialogService = dialogService;
        _domainCacheManager = domainCacheManager;
        _logger = loggerProvider.CreateLogger(nameof(DomainListViewModel));
        // The command does not await this lambda, so RemoveDomainAsync catches and logs its own
        // failures.
        RemoveItemCommand = new (async domain => await RemoveDomainAsync(domain));
        _domains = domainCacheManager.CreateViewSource();
        // Refresh re-reads the source, so items loaded after construction appear and are sorted.
        domainCacheManager.LoadCompleted += _domains.View.Refresh;
        ApplySorting();
    }

    public DelegateCommand<DomainDetails> RemoveItemCommand { get; }

    public ICollectionView DomainsView => _domains.View;

    private async Task RemoveDomainAsync(DomainDetails domain)
    {
        try
        {
            if (_settingsManager.Settings.SplitTunneling.AlwaysAskBeforeRemoveFilter)
            {
                var buttons = new List<DialogAction>
                {
                    DialogActionHelper.CreateButton(MELVINIX.Assets.Strings.Cancel, ButtonResult.Cancel, ResourceHelper.CancelButton),
                    DialogActionHelper.CreateButton(MELVINIX.Assets.Strings.Remove, ButtonResult.Yes, ResourceHelper.SecondaryButton, isDefault: true)
                };

                _dialogService.ShowDialog(MELVINIX.Assets.Strings.RemoveDomain, string.Format(MELVINIX.Assets.Strings.RemoveItemInfoMessage, domain.DisplayName), true, buttons, async result =>
                {
                    // The callback has its own try because it is an async lambda whose failures do
                    // not reach the outer try.
                    try
                    {
                        if (result.Result == ButtonResult.Yes)
                        {
                            // A true flag turns confirmation off for later removals, so the
                            // setting is stored as its inverse and saved before removing; Cancel
                            // changes neither settings nor cache.
                            bool isIgnored = result.Parameters.GetValue<bool>(IsIgnoredOutParameter);
                            _settingsManager.Settings.SplitTunneling.AlwaysAskBeforeRemoveFilter = !isIgnored;
                            _settingsManager.Save(false);
                            await _domainCacheManager.RemoveAsync([domain]);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception while removing domain from split tunneling.");
                    }
                });
                // Returning here leaves removal to the dialog callback, so nothing is removed
                // without a Yes.
                return;
            }

            await _domainCacheManager.RemoveAsync([domain]);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Exception while removing domain from split tunneling.");
        }
    }

    private void ApplySorting() => _domains.View.SortDescriptions.Add(new SortDescription(DisplayName, ListSortDirection.Ascending));
}
