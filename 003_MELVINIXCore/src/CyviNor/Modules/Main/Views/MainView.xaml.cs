/*
 * Code-behind for the main view's navigation drawer. A window-wide mouse handler collapses the
 * menu when a click lands beyond the drawer. NavigationBar replaces normal ListBox clicking:
 * mouse-down paints a pressed background via a storyboard, mouse-up on the same item selects it,
 * and the selection change passes the module to MainViewModel. Theme changes swap the pressed
 * brush. The view model is read from DataContext once, and every model update is skipped when it
 * is null.
 */
using MELVINIX.Assets;
using CyviNor.Common.Utils;
using CyviNor.Dtos;
using CyviNor.Modules.Main.ViewModels;
using CyviNor.Services;
using CyviNor.ViewModels.Services;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Window = System.Windows.Window;

namespace CyviNor.Modules.Main.Views
{
 public partial class MainView : UserControl
 {
  private MainViewModel _mainViewModel;
  private ListBoxItem _pressedItem;

  private Storyboard _pressedStoryboard;
  private DiscreteObjectKeyFrame _keyFrame;

  public MainView()
  {
   InitializeComponent();
   Window mainWindow = Application.Current?.MainWindow;
   // Passing true for handledEventsToo means clicks already handled by other controls still reach
   // this handler.
   mainWindow?.AddHandler(MouseDownEvent, new MouseButtonEventHandler(Main_PreviewMouseDownOutsideCapturedElement), true);
   // DataContext is read only here, so a context assigned later leaves _mainViewModel null and the
   // theme subscription is never made.
   this._mainViewModel = DataContext as MainViewModel;
   if(_mainViewModel != null)
   {
    _mainViewModel.SettingsManager.Settings.PropertyChanged += Settings_PropertyChanged;
    _mainViewModel.NarratorService.InitNarrator(parentGrid);
   }

   // The key frame is kept in a field so a theme change can replace its brush. With zero duration,
   // the animation sets the background instantly.
   _keyFrame = new DiscreteObjectKeyFrame
   {
    KeyTime = TimeSpan.FromSeconds(0),
    Value = FindResource("LeftMenuBarBrush.Background.Pressed.Brush") as System.Windows.Media.Brush
   };
   this._pressedStoryboard = new Storyboard();

   ObjectAnimationUsingKeyFrames frames = new ObjectAnimationUsingKeyFrames
   {
    Duration = new Duration(TimeSpan.FromSeconds(0))
   };
   frames.KeyFrames.Add(_keyFrame);
   // Targets Background on whichever ListBoxItem begins the storyboard.
   Storyboard.SetTargetProperty(frames, new System.Windows.PropertyPath(BackgroundProperty));

   _pressedStoryboard.Children.Add(frames);

  }

  protected override AutomationPeer OnCreateAutomationPeer()
  {
   return new CustomUserControlAutomationPeer(this, "");
  }

  private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
   if(e.PropertyName == "Theme")
   {
    // The brush is looked up again because the resource resolves to the new theme's brush.
    _keyFrame.Value = FindResource("LeftMenuBarBrush.Background.Pressed.Brush") as System.Windows.Media.Brush;
    if(_pressedStoryboard.Children[0] is ObjectAnimationUsingKeyFrames frames)
    {
     frames.KeyFrames[0] = _keyFrame;
    }
   }
  }

  private void Main_PreviewMouseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
  {
   System.Windows.Point pos = e.MouseDevice.GetPosition(MenuDrawer);

   // The position is relative to the drawer, so only clicks right of or below it collapse the
   // menu. With a 200-wide drawer, X 250 collapses it, while X −5 or Y −5 leaves it open.
   if (((MenuDrawer.ActualWidth <= pos.X) || (MenuDrawer.ActualHeight <= pos.Y)) && (pos.X >= 0) && (pos.Y >= 0))
   {
    if (_mainViewModel != null)
    {
     _mainViewModel.IsMenuExpanded = false;
    }
   }
  }

  private void NavigationBar_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
   if(_mainViewModel != null)
   {
    if(e.AddedItems.Count > 0)
    {
     _mainViewModel.SelectedModule = e.AddedItems[0] as ModuleRegistration;
     // The container can be null if it has not been generated, hence the null-conditional Focus
     // call.
     ListBoxItem listBoxItem = (ListBoxItem)NavigationBar.ItemContainerGenerator.ContainerFromItem(NavigationBar.SelectedItem);
     listBoxItem?.Focus();
    }
   }
  }

  private void NavigationBar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
  {
   ListBoxItem item;
   // A press is recorded only for a left click on an item. Marking every press handled suppresses
   // ListBox's own mouse selection, so selection happens only through mouse-up.
   if (e.ChangedButton == MouseButton.Left &&
       (item = ((ListBox)sender).ContainerFromElement(e.OriginalSource as System.Windows.Media.Visual) as ListBoxItem) !=
       null)
   {
    _pressedItem = item;

    // isControllable is true so that Stop(item) can later end the pressed look.
    this._pressedItem.BeginStoryboard(_pressedStoryboard, HandoffBehavior.SnapshotAndReplace, true);
   }

   e.Handled = true;
  }

  private void NavigationBar_PreviewMouseUp(object sender, MouseButtonEventArgs e)
  {
   if (e.ChangedButton == MouseButton.Left)
   {
    ListBoxItem item = (sender as ListBox).ContainerFromElement(e.OriginalSource as System.Windows.Media.Visual) as ListBoxItem;
    if (item != null)
    {
     // Releasing over a different item than the pressed one selects nothing. Either way the
     // storyboard is stopped, which restores the background.
     if (item == this._pressedItem)
     {
      this._pressedItem.IsSelected = true;
     }
    }

    if (this._pressedItem != null)
    {
     this._pressedStoryboard.Stop(this._pressedItem);
    }
   }
  }

  private void NavigationBar_MouseLeave(object sender, MouseEventArgs e)
  {
   // Leaving the list cancels the press, so a later release does not select anything.
   if (this._pressedItem != null)
   {
    this._pressedStoryboard.Stop(this._pressedItem);
    this._pressedItem = null;
   }
  }

  private void MenuDrawer_PreviewKeyDown(object sender, KeyEventArgs e)
  {
   // Left, Right and Space are swallowed inside the drawer and never reach its controls.
   if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Space)
   {
    e.Handled = true;
   }
  }

  private void MenuToggle_GotFocus(object sender, RoutedEventArgs e)
  {
   // The narrator text names the action the toggle would perform: a checked toggle reads
   // CollapseNavigation. The text is set only when a peer exists or can be created.
   AutomationPeer peer = UIElementAutomationPeer.FromElement(ToggleMenuNarratorTextBlock) ??
                         UIElementAutomationPeer.CreatePeerForElement(ToggleMenuNarratorTextBlock);

   if (peer != null)
   {
    if (MenuToggle.IsChecked)
    {
     ToggleMenuNarratorTextBlock.Text = Strings.CollapseNavigation;
    }
    else
    {
     ToggleMenuNarratorTextBlock.Text = Strings.ExpandNavigation;
    }
   }
  }

  private void StackPanel_LostFocus(object sender, RoutedEventArgs e)
  {
   StackPanel stackPanel = sender as StackPanel;

   if (stackPanel != null)
   {
    // LostFocus bubbles up from child elements, so the menu collapses only once keyboard focus is
    // no longer anywhere inside the panel.
    if (!stackPanel.IsKeyboardFocusWithin && _mainViewModel != null && _mainViewModel.IsMenuExpanded)
    {
     _mainViewModel.IsMenuExpanded = false;
    }
   }
  }
 }
}
