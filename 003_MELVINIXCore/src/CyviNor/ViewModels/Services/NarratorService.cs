/*
 * Lets screen readers announce status text. Callers publish text through a Prism NarratorEvent,
 * and each subscriber set up by InitNarrator writes it into a TextBlock and raises a
 * LiveRegionChanged automation event. Subscriptions run on the UI thread and hold a strong
 * reference to their handler, and each InitNarrator call adds another one.
 */
using Microsoft.Extensions.Logging;
using Prism.Events;
using System;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CyviNor.Events;
using System.Windows;

namespace CyviNor.ViewModels.Services;

public class NarratorService
{
    private readonly IEventAggregator _eventAggregator;
    private readonly ILogger _logger;

    public NarratorService(IEventAggregator eventAggregator, ILoggerProvider loggerProvider)
    {
        _eventAggregator = eventAggregator;
        _logger = loggerProvider.CreateLogger("NarratorService");
    }

    public void RaiseStatusTextUpdateForNarrator(string text)
    {
        // Publishes to every subscriber registered by InitNarrator; with none, the text is simply
        // not announced.
        _eventAggregator?.GetEvent<NarratorEvent>()
                                   .Publish(text);
    }

    /// <summary>
    /// Adds a 1×1, non-focusable TextBlock to the panel as an assertive live region, marked
    /// on-screen so automation does not treat it as hidden. Failures while setting it up are
    /// logged, not thrown.
    /// </summary>
    public void InitNarrator(Panel parentLayout)
    {
        try
        {
            TextBlock narratorTextBlock = new() { Width = 1, Height = 1, Focusable = false };
            AutomationProperties.SetLiveSetting(narratorTextBlock, AutomationLiveSetting.Assertive);
            AutomationProperties.SetIsOffscreenBehavior(narratorTextBlock, IsOffscreenBehavior.Onscreen);

            parentLayout.Children.Add(narratorTextBlock);
            _eventAggregator?.GetEvent<NarratorEvent>()
                                   .Subscribe((narratorText) =>
                                   {
                                       try
                                       {
                                           narratorTextBlock.Text = narratorText;
                                           AutomationPeer peer = UIElementAutomationPeer.FromElement(narratorTextBlock);
                                           if (peer != null)
                                           {
                                               peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                                           }
                                       }
                                       catch (Exception ex)
                                       {
                                           _logger?.LogError(ex, "Exception in InitNarrator when event is raised.");
                                       }
                                   }
                                   , ThreadOption.UIThread, true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Exception in InitNarrator");
        }
    }

    /// <summary>
    /// Uses the caller's TextBlock, but raises the live-region event on the window's automation
    /// peer rather than on the text block's own peer.
    /// </summary>
    public void InitNarrator(Window window, TextBlock narratorTextBlock)
    {
        _eventAggregator?.GetEvent<NarratorEvent>()
                                   .Subscribe((narratorText) =>
                                   {
                                       try
                                       {
                                           narratorTextBlock.Text = narratorText;
                                           AutomationPeer peer = UIElementAutomationPeer.FromElement(window);
                                           if (peer != null)
                                           {
                                               peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                                           }
                                       }
                                       catch (Exception ex)
                                       {
                                           _logger?.LogError(ex, "Exception in InitNarrator with Window");
                                       }
                                   }
                                   , ThreadOption.UIThread, true);
    }
}
