/*
 * Hosts browser tabs in a WPF tab control and wires the template's back, forward, reload, home and
 * new-tab buttons to commands that are built once in the constructor. OnApplyTemplate finds each
 * named part and assigns its command, so the commands must already exist when the template loads.
 * The back, forward, reload and home commands look up the selected tab's container on each call
 * and, if it implements INavigation, forward the action to it. Adding a tab is passed to
 * BrowserEventHandler instead. Tab containers are BrowserTabItem instances that receive the
 * current handler and Script when generated, and they are disposed when cleared.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MELVINIX.Core.Common.Utils.AutomationPeer;
using UILib.Utils;
using Prism.Commands;
using CyviNor.Common.Interface;

namespace CyviNor.Controls
{
    /// <summary>
    /// Each declared part is optional: OnApplyTemplate skips any part that is missing or is not a
    /// ButtonBase.
    /// </summary>
    [TemplatePart(Name = BackwardButtonName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = ForwardButtonName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = ReloadButtonName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = HomeButtonName, Type = typeof(ButtonBase))]
    [TemplatePart(Name = NewTabButtonName, Type = typeof(ButtonBase))]
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(BrowserTabItem))]
    public class BrowserTabControl : TabControl
    {
        /// <summary>
        /// Read only in GetContainerForItemOverride, so a new value reaches only tabs generated
        /// afterwards, not existing ones.
        /// </summary>
        public static readonly DependencyProperty ScriptProperty = DependencyProperty.Register(
            nameof(Script),
            typeof(string),
            typeof(BrowserTabControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Handed to each generated container and used by the add-new-tab command; like Script,
        /// changes do not reach containers already created.
        /// </summary>
        public static readonly DependencyProperty BrowserEventHandlerProperty = DependencyProperty.Register(
            nameof(BrowserEventHandler),
            typeof(IBrowserEventHandler),
            typeof(BrowserTabControl),
            new PropertyMetadata(null));

        /// <summary>
        /// Defaults to true; the change callback updates the new-tab button only once the template
        /// has supplied it.
        /// </summary>
        public static readonly DependencyProperty ShowAddNewTabOptionProperty = DependencyProperty.Register(
            nameof(ShowAddNewTabOption),
            typeof(bool),
            typeof(BrowserTabControl),
            new PropertyMetadata(true, OnShowAddNewTabOptionPropertyChanged));

        private const string BackwardButtonName = "PART_Backward";
        private const string ForwardButtonName = "PART_Forward";
        private const string ReloadButtonName = "PART_Reload";
        private const string HomeButtonName = "PART_Home";
        private const string NewTabButtonName = "PART_NewTabButton";

        private ButtonBase? _addNewButton;
        private ButtonBase? _backButton;
        private ButtonBase? _forwardButton;
        private ButtonBase? _reloadButton;
        private ButtonBase? _homeButton;

        private DelegateCommand? _addNewTabCommand;
        private DelegateCommand? _backCommand;
        private DelegateCommand? _forwardCommand;
        private DelegateCommand? _reloadCommand;
        private DelegateCommand? _homeCommand;

        static BrowserTabControl()
        {
            // Makes the control pick up the theme style keyed to this type rather than the plain
            // TabControl style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BrowserTabControl),
                new FrameworkPropertyMetadata(typeof(BrowserTabControl)));
        }

        public BrowserTabControl()
        {
            // The commands must exist before OnApplyTemplate runs, or the buttons would be given
            // null commands.
            CreateCommands();
        }

        public IBrowserEventHandler? BrowserEventHandler
        {
            get => (IBrowserEventHandler)GetValue(BrowserEventHandlerProperty);
            set => SetValue(BrowserEventHandlerProperty, value);
        }

        public bool ShowAddNewTabOption
        {
            get => (bool)GetValue(ShowAddNewTabOptionProperty);
            set => SetValue(ShowAddNewTabOptionProperty, value);
        }

        public string? Script
        {
            get => (string?)GetValue(ScriptProperty);
            set => SetValue(ScriptProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _addNewButton = GetTemplateChild(NewTabButtonName) as ButtonBase;
            if (_addNewButton is not null)
            {
                _addNewButton.Command = _addNewTabCommand;
                // Visibility is also applied here because the property callback may fire before
                // the template exists, when _addNewButton is still null.
                _addNewButton.Visibility = ShowAddNewTabOption ? Visibility.Visible : Visibility.Collapsed;
            }

            _forwardButton = GetTemplateChild(ForwardButtonName) as ButtonBase;
            if (_forwardButton is not null)
            {
                _forwardButton.Command = _forwardCommand;
            }

            _backButton = GetTemplateChild(BackwardButtonName) as ButtonBase;
            if (_backButton is not null)
            {
                _backButton.Command = _backCommand;
            }

            _reloadButton = GetTemplateChild(ReloadButtonName) as ButtonBase;
            if (_reloadButton is not null)
            {
                _reloadButton.Command = _reloadCommand;
            }

            _homeButton = GetTemplateChild(HomeButtonName) as ButtonBase;
            if (_homeButton is not null)
            {
                _homeButton.Command = _homeCommand;
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            base.ClearContainerForItemOverride(element, item);

            // Any IDisposable container is disposed here, including a BrowserTabItem that was
            // placed directly in Items and served as its own container.
            if (element is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // A BrowserTabItem in Items is used as is, so it does not get Script or
            // BrowserEventHandler from this control.
            return item is BrowserTabItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // For example, with Script set to a value S and a handler H, each new container is
            // built with H and has Script set to S.
            return new BrowserTabItem(BrowserEventHandler) { Script = Script };
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Only Button descendants are gathered. Each reuses its existing automation peer or
            // gets a new one, and the list is exposed as the children of the custom peer.
            var children = UIHelper
                          .GetVisualChildCollection<Button>(this)
                          .Select(button => UIElementAutomationPeer.FromElement(button) ?? UIElementAutomationPeer.CreatePeerForElement(button))
                          .ToList();

            return new TabControlAutomationPeerEx(this) { Childs = children };
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // AddedItems is empty when the selection is only cleared, so focus moves only when a
            // tab becomes selected; the container can be null if it has not been generated yet.
            if (e.AddedItems.Count > 0)
            {
                var item = ItemContainerGenerator.ContainerFromItem(SelectedItem) as BrowserTabItem;
                item?.SetFocus();
            }
        }

        private static void OnShowAddNewTabOptionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browserTabControl = d as BrowserTabControl;
            // The null checks cover a sender of another type and a template not yet applied.
            if (browserTabControl?._addNewButton is not null)
            {
                browserTabControl._addNewButton.Visibility = ((bool)e.NewValue) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private INavigation? Navigator()
        {
            // Resolved on every command run so navigation always targets the tab selected at that
            // moment; null when nothing is selected, the container is not generated, or it does
            // not implement INavigation.
            return ItemContainerGenerator.ContainerFromItem(SelectedItem) as INavigation;
        }

        private void CreateCommands()
        {
            // No CanExecute delegates are given, so the buttons stay enabled and a command with no
            // handler or navigator simply does nothing.
            _addNewTabCommand = new DelegateCommand(() =>
            {
                BrowserEventHandler?.HandleAddNewTabEvent();
            });

            _backCommand = new DelegateCommand(() =>
            {
                Navigator()?.GoBack();
            });

            _forwardCommand = new DelegateCommand(() =>
            {
                Navigator()?.GoForward();
            });

            _reloadCommand = new DelegateCommand(() =>
            {
                Navigator()?.Reload();
            });

            _homeCommand = new DelegateCommand(() =>
            {
                Navigator()?.GoHome();
            });
        }
    }
}
