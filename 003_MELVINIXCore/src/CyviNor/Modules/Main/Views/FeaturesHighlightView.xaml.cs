/*
 * Keeps the OverlayRect dependency property equal to the control's full bounds and asks a
 * FeaturesHighlightViewModel to reposition its spotlight whenever the control is resized. The view
 * model is taken from DataContext once, in the constructor, and a preview key handler swallows
 * Ctrl+Tab.
 */
using MELVINIX.Common.Enums;
using MELVINIX.Common.Helpers;
using CyviNor.Helpers;
using CyviNor.Modules.Main.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace CyviNor.Modules.Main.Views
{
    /// <summary>
    /// Interaction logic for FeaturesHighlightView.xaml
    /// </summary>
    public partial class FeaturesHighlightView : UserControl
    {
        public static readonly DependencyProperty OverlayRectProperty =
                   DependencyProperty.Register(nameof(OverlayRect), typeof(Rect), typeof(FeaturesHighlightView));
        public Rect OverlayRect
        {
            get { return (Rect)GetValue(OverlayRectProperty); }
            set { SetValue(OverlayRectProperty, value); }
        }
        private FeaturesHighlightViewModel _viewModel;

        public FeaturesHighlightView()
        {
            InitializeComponent();
            this.SizeChanged += FeaturesHighlightView_SizeChanged;

            if (this.DataContext is FeaturesHighlightViewModel viewModel)
            {
                _viewModel = viewModel;
            }

            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // Marking the preview event handled keeps Ctrl+Tab from reaching child
                    // controls and WPF's default keyboard navigation.
                    e.Handled = true;
                }
            };

        }
        private void FeaturesHighlightView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The origin is 0,0 so the rectangle covers the whole control; for example, a resize
            // to 800x600 gives Rect(0,0,800,600).
            this.OverlayRect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);

            // Does nothing when no FeaturesHighlightViewModel was captured in the constructor.
            _viewModel?.SetSpotlightPositionOnScreenResizing();
        }
    }
}
