/*
 * Draws a WPF line chart from an ItemsSource of ChartDataPoint items, using parts of the control
 * template: a smoothed Bezier line, a filled area under it, a zero line, Y-axis labels and X-axis
 * label items, plus a hover dot and tooltip that follow the mouse or the arrow keys. Changes to
 * ItemsSource, its collection, the canvas size or StrokeThickness all lead to UpdateChart.
 * UpdateChart rebuilds _currentData, runs UpdateChartVisuals (Y range, axis labels, geometry, zero
 * line) and then UpdateXAxisLabels. Drawing writes _scaledPoints and _currentData in the same
 * index order, and hover handling reads them both by that shared index. OnApplyTemplate must run
 * first: it resolves the parts and sets _isInitialized, which ClearChart and RedrawChartGeometry
 * check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MELVINIX.Core.Model;
using Prism.Commands;

namespace CyviNor.Controls
{
    /// <summary>
    /// OnApplyTemplate looks up each of these parts by name with an `as` cast, so a part that is
    /// missing or of another type is left null. The tooltip part is read as a FrameworkElement.
    /// </summary>
    [TemplatePart(Name = "PART_ChartCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_HoverDetectionRectangle", Type = typeof(Rectangle))]
    [TemplatePart(Name = "PART_YAxisHost", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_XAxisLabels", Type = typeof(ItemsControl))]
    [TemplatePart(Name = "PART_AreaPath", Type = typeof(Path))]
    [TemplatePart(Name = "PART_GradientLinePath", Type = typeof(Path))]
    [TemplatePart(Name = "PART_ZeroLine", Type = typeof(Line))]
    [TemplatePart(Name = "PART_ZeroLinePointers", Type = typeof(ItemsControl))]
    [TemplatePart(Name = "PART_HoverDot", Type = typeof(Ellipse))]
    [TemplatePart(Name = "PART_TooltipContent", Type = typeof(ContentPresenter))]
    public class LineChart : ItemsControl
    {
        // --- Dependency Properties ---
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(LineChart),
                new PropertyMetadata(2.0, OnVisualPropertyChanged));

        /// <summary>
        /// No metadata is given, so the default is 0. The CLR setter clamps to at least 1, but
        /// bindings and styles write through SetValue, so UpdateXAxisLabels applies Math.Max(1, …)
        /// again.
        /// </summary>
        public static readonly DependencyProperty LabelIntervalProperty =
            DependencyProperty.Register(nameof(LabelInterval), typeof(int), typeof(LineChart));

        public static readonly DependencyProperty TooltipValueLabelProperty =
            DependencyProperty.Register(nameof(TooltipValueLabel), typeof(string), typeof(LineChart),
                new PropertyMetadata("Value: "));

        /// <summary>
        /// A horizontal left-to-right gradient by default. ShowHoverElements samples it by the
        /// fraction of canvas width, so the dot matches the line colour at its X position.
        /// </summary>
        public static readonly DependencyProperty LineStrokeBrushProperty =
            DependencyProperty.Register(nameof(LineStrokeBrush), typeof(Brush), typeof(LineChart), 
                new PropertyMetadata(new LinearGradientBrush(Colors.DeepSkyBlue, Colors.MediumSpringGreen, new Point(0, 0), new Point(1, 0))));

        /// <summary>
        /// Used only by FormatValue to turn Y-axis values into label text, with string as the
        /// target type.
        /// </summary>
        public static readonly DependencyProperty DataPointValueConverterProperty =
            DependencyProperty.Register(nameof(DataPointValueConverter), typeof(IValueConverter), typeof(LineChart),
                new PropertyMetadata(null));

        public static readonly DependencyProperty DataPointTooltipTemplateProperty =
            DependencyProperty.Register(nameof(DataPointTooltipTemplate), typeof(DataTemplate), typeof(LineChart),
                new PropertyMetadata(null));

        /// <summary>
        /// Holds the ChartDataPoint under the hover dot, which a tooltip template can bind to. It
        /// is reset to null whenever the hover elements are hidden or the chart is cleared.
        /// </summary>
        public static readonly DependencyProperty HoverDataPointProperty =
            DependencyProperty.Register(nameof(HoverDataPoint), typeof(object), typeof(LineChart),
                new PropertyMetadata(null));

        public static readonly DependencyProperty YAxisTemplateProperty =
            DependencyProperty.Register(nameof(YAxisTemplate), typeof(DataTemplate), typeof(LineChart));

        public static readonly DependencyProperty XAxisTemplateProperty =
            DependencyProperty.Register(nameof(XAxisTemplate), typeof(DataTemplate), typeof(LineChart));

        /// <summary>
        /// The change callback puts the internal command back whenever this is set to null, so the
        /// property always holds some command.
        /// </summary>
        public static readonly DependencyProperty RefreshCommandProperty =
            DependencyProperty.Register(nameof(RefreshCommand), typeof(System.Windows.Input.ICommand), typeof(LineChart),
                new PropertyMetadata(null, OnRefreshCommandChanged));

        /// <summary>
        /// Created once in the constructor; it runs RedrawChartGeometry, which redraws from the
        /// current ItemsSource.
        /// </summary>
        private readonly System.Windows.Input.ICommand _internalRefreshCommand;

        // --- Private Fields ---
        private Canvas? _chartCanvas;
        private Path? _gradientLinePath;
        private Path? _areaPath;
        private ItemsControl? _xAxisLabels;
        private Line? _zeroLine;
        private ItemsControl? _zeroLinePointers;
        private Rectangle? _hoverDetectionRectangle;
        private ContentControl? _yAxisHost;
        private Ellipse? _hoverDot;
        private FrameworkElement? _tooltipPart;

        /// <summary>
        /// Canvas coordinates of each item's point, in the same order as _currentData.
        /// GenerateSmoothGeometries rebuilds this list and ClearChart nulls it; hover code indexes
        /// it.
        /// </summary>
        private List<System.Windows.Point>? _scaledPoints;
        private List<ChartDataPoint>? _currentData;
        /// <summary>
        /// Top of the Y range after rounding up to a whole step. ScaleY maps it to canvas Y 0.
        /// </summary>
        private double _maxDataValue = 0;
        /// <summary>
        /// Bottom of the Y range, clamped to at most 0 so the range always includes zero when the
        /// data are positive. ScaleY maps it to the canvas bottom.
        /// </summary>
        private double _minDataValue = 0;
        private PathGeometry? _lineGeometry;

        static LineChart()
        {
            // Makes the control pick up the default style keyed to LineChart, which supplies the
            // template with the named parts.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LineChart), new FrameworkPropertyMetadata(typeof(LineChart)));
        }

        public LineChart()
        {
            _internalRefreshCommand = new DelegateCommand(() => RedrawChartGeometry());
            // Stored as a local value so consumers can bind to RefreshCommand out of the box.
            // OnRefreshCommandChanged restores it if it is later cleared.
            SetValue(RefreshCommandProperty, _internalRefreshCommand);
            // OnLoaded re-subscribes the mouse handlers that OnUnloaded removes, so a control that
            // is unloaded and loaded again keeps its hover behaviour.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // --- Dependency Properties Implementation ---

        public Brush LineStrokeBrush
        {
            get => (Brush)GetValue(LineStrokeBrushProperty);
            set => SetValue(LineStrokeBrushProperty, value);
        }

        public IValueConverter? DataPointValueConverter
        {
            get => (IValueConverter)GetValue(DataPointValueConverterProperty);
            set => SetValue(DataPointValueConverterProperty, value);
        }

        public string TooltipValueLabel
        {
            get => (string)GetValue(TooltipValueLabelProperty);
            set => SetValue(TooltipValueLabelProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public int LabelInterval
        {
            get => (int)GetValue(LabelIntervalProperty);
            set => SetValue(LabelIntervalProperty, Math.Max(1, value));
        }

        public DataTemplate? DataPointTooltipTemplate
        {
            get => (DataTemplate)GetValue(DataPointTooltipTemplateProperty);
            set => SetValue(DataPointTooltipTemplateProperty, value);
        }

        public object? HoverDataPoint
        {
            get => GetValue(HoverDataPointProperty);
            set => SetValue(HoverDataPointProperty, value);
        }

        public DataTemplate? YAxisTemplate
        {
            get => (DataTemplate)GetValue(YAxisTemplateProperty);
            set => SetValue(YAxisTemplateProperty, value);
        }

        public DataTemplate? XAxisTemplate
        {
            get => (DataTemplate)GetValue(XAxisTemplateProperty);
            set => SetValue(XAxisTemplateProperty, value);
        }

        public System.Windows.Input.ICommand RefreshCommand
        {
            get => (System.Windows.Input.ICommand)GetValue(RefreshCommandProperty);
            set => SetValue(RefreshCommandProperty, value);
        }

        /// <summary>
        /// A single instance that lives for the whole control. OnApplyTemplate puts it into the
        /// Y-axis host, and UpdateYAxisLabels only changes its label properties.
        /// </summary>
        private YAxisData _yAxisData = new YAxisData();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _chartCanvas = GetTemplateChild("PART_ChartCanvas") as Canvas;
            _hoverDetectionRectangle = GetTemplateChild("PART_HoverDetectionRectangle") as Rectangle;
            _yAxisHost = GetTemplateChild("PART_YAxisHost") as ContentControl;
            _xAxisLabels = GetTemplateChild("PART_XAxisLabels") as ItemsControl;
            _areaPath = GetTemplateChild("PART_AreaPath") as Path;
            _gradientLinePath = GetTemplateChild("PART_GradientLinePath") as Path;
            _zeroLine = GetTemplateChild("PART_ZeroLine") as Line;
            _zeroLinePointers = GetTemplateChild("PART_ZeroLinePointers") as ItemsControl;
            _hoverDot = GetTemplateChild("PART_HoverDot") as Ellipse;
            _tooltipPart = GetTemplateChild("PART_TooltipContent") as FrameworkElement;

            if (_chartCanvas != null)
            {
                // Removing before adding keeps one subscription when the template is applied more
                // than once, or when OnLoaded subscribes the same handler again.
                _chartCanvas.SizeChanged -= ChartCanvas_SizeChanged;
                _chartCanvas.SizeChanged += ChartCanvas_SizeChanged;
            }

            if (_hoverDetectionRectangle != null)
            {
                _hoverDetectionRectangle.MouseMove -= Chart_MouseMove;
                _hoverDetectionRectangle.MouseMove += Chart_MouseMove;
                _hoverDetectionRectangle.MouseLeave -= Chart_MouseLeave;
                _hoverDetectionRectangle.MouseLeave += Chart_MouseLeave;
            }

            if (_yAxisHost != null)
            {
                _yAxisHost.Content = _yAxisData;
            }

            if (_tooltipPart != null)
            {
                _tooltipPart.Visibility = Visibility.Hidden;
                // A frozen transform cannot be changed, and ShowHoverElements writes X and Y on a
                // TranslateTransform to place the tooltip, so any other transform is replaced with
                // a new one.
                if (!(_tooltipPart.RenderTransform is TranslateTransform tt) || tt.IsFrozen)
                    _tooltipPart.RenderTransform = new TranslateTransform();
            }

            // Keyboard navigation through OnKeyDown needs focus. _isInitialized from here on lets
            // ClearChart and RedrawChartGeometry touch the template parts.
            Focusable = true;
            _isInitialized = true;
        }

        // --- Keyboard Handling ---
        private int _keyboardSelectedIndex = -1;
        private bool _isInitialized = false;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With no data there is nothing to select, and the key is left unhandled so it can
            // bubble.
            if (_currentData == null || !_currentData.Any()) return;

            int pointCount = _currentData.Count;

            switch (e.Key)
            {
                case Key.Right:
                    e.Handled = true;
                    if (_keyboardSelectedIndex == -1) _keyboardSelectedIndex = 0;
                    else _keyboardSelectedIndex++;
                    // Wraps around: with 5 points, Right from index 4 gives 5, which is reset to
                    // 0.
                    if (_keyboardSelectedIndex >= pointCount) _keyboardSelectedIndex = 0;
                    ShowHoverElements(_keyboardSelectedIndex, true);
                    break;
                case Key.Left:
                    e.Handled = true;
                    if (_keyboardSelectedIndex == -1) _keyboardSelectedIndex = pointCount - 1;
                    else _keyboardSelectedIndex--;
                    // Wraps the other way: Left from index 0 gives -1, which becomes 4 when there
                    // are 5 points.
                    if (_keyboardSelectedIndex < 0) _keyboardSelectedIndex = pointCount - 1;
                    ShowHoverElements(_keyboardSelectedIndex, true);
                    break;
                case Key.Escape:
                    e.Handled = true;
                    // Goes through the mouse-leave path with null args. HideTooltip only hides if
                    // the mouse is not over the hover rectangle, so Escape has no effect while the
                    // pointer is inside the chart.
                    Chart_MouseLeave(this, null);
                    break;
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // Selects the first point only if nothing is shown yet, so focus arriving while the
            // mouse already shows a point does not move the selection.
            if (_hoverDot.Visibility == Visibility.Hidden && _currentData != null && _currentData.Any())
            {
                _keyboardSelectedIndex = 0;
                ShowHoverElements(_keyboardSelectedIndex, true);
                e.Handled = true;
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Uses the same conditional hiding as mouse leave, so the selection stays while the
            // mouse is over the chart.
            Chart_MouseLeave(this, null);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);

            // Moves the CollectionChanged subscription from the old source to the new one, so
            // edits to the old collection no longer redraw this chart.
            if (oldValue is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= ItemsSource_CollectionChanged;
            }
            if (newValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += ItemsSource_CollectionChanged;
            }
            // Redraws right away for the new source. If the canvas has no size yet, this clears
            // instead, and the later SizeChanged draws the data.
            UpdateChart();
        }

        private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not LineChart chart) return;
            // Only StrokeThickness registers this callback. A full redraw is needed because the
            // line path holds a widened outline whose width comes from StrokeThickness.
            if (e.Property == StrokeThicknessProperty)
            {
                chart.UpdateChart();
            }
        }

        private static void OnRefreshCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not LineChart chart) return;
            // Checking for null stops a cleared binding or value from leaving the control with no
            // command.
            if (e.NewValue == null && chart._internalRefreshCommand != null)
            {
                chart.SetValue(RefreshCommandProperty, chart._internalRefreshCommand);
            }
        }

        private void ItemsSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove, replace or reset rebuilds the whole chart from ItemsSource, not
            // just the changed items.
            UpdateChart();
        }

        // --- Color & Geometry Helpers ---

        private Color GetColorAtOffset(LinearGradientBrush? brush, double offset)
        {
            if (brush == null) return Colors.Transparent;
            // Stops are sorted so the bracketing search below can walk adjacent pairs by offset.
            var stops = brush.GradientStops.OrderBy(s => s.Offset).ToList();
            if (stops.Count == 0) return Colors.Transparent;

            GradientStop prevStop = stops.First();
            GradientStop nextStop = stops.Last();

            // Offsets at or beyond the ends clamp to the end stop colours.
            if (offset <= 0) return stops.First().Color;
            if (offset >= 1) return stops.Last().Color;

            for (int i = 0; i < stops.Count - 1; i++)
            {
                // Finds the first adjacent pair whose offsets enclose the offset; ties on a stop's
                // offset pick the earlier pair.
                if (stops[i].Offset <= offset && stops[i + 1].Offset >= offset)
                {
                    prevStop = stops[i];
                    nextStop = stops[i + 1];
                    break;
                }
            }

            double ratio = 0;
            double localRange = nextStop.Offset - prevStop.Offset;
            // Two stops at the same offset give a zero range, and the ratio stays 0 so the earlier
            // stop's colour is used.
            if (localRange > 0)
            {
                ratio = (offset - prevStop.Offset) / localRange;
            }

            // Each channel is interpolated linearly and cast to byte, which truncates. For
            // example, R going from 0 to 200 at ratio 0.25 gives 50.
            byte a = (byte)((nextStop.Color.A - prevStop.Color.A) * ratio + prevStop.Color.A);
            byte r = (byte)((nextStop.Color.R - prevStop.Color.R) * ratio + prevStop.Color.R);
            byte g = (byte)((nextStop.Color.G - prevStop.Color.G) * ratio + prevStop.Color.G);
            byte b = (byte)((nextStop.Color.B - prevStop.Color.B) * ratio + prevStop.Color.B);

            return Color.FromArgb(a, r, g, b);
        }

        // --- Core Chart Logic ---

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribing here as well as in OnApplyTemplate covers both orders in which Loaded
            // and template application can happen. The remove-then-add pattern keeps a single
            // handler.
            if (_chartCanvas != null)
            {
                _chartCanvas.SizeChanged -= ChartCanvas_SizeChanged;
                _chartCanvas.SizeChanged += ChartCanvas_SizeChanged;
            }
            if (_hoverDetectionRectangle != null)
            {
                _hoverDetectionRectangle.MouseMove -= Chart_MouseMove;
                _hoverDetectionRectangle.MouseMove += Chart_MouseMove;
                _hoverDetectionRectangle.MouseLeave -= Chart_MouseLeave;
                _hoverDetectionRectangle.MouseLeave += Chart_MouseLeave;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only the mouse handlers are detached here; the canvas SizeChanged subscription stays
            // and is de-duplicated on the next load.
            if (_hoverDetectionRectangle != null)
            {
                _hoverDetectionRectangle.MouseMove -= Chart_MouseMove;
                _hoverDetectionRectangle.MouseLeave -= Chart_MouseLeave;
            }
        }

        /// <summary>
        /// Picks the Y step size from the data's magnitude. For example, 7,300 uses 500 and 250,000
        /// uses 10,000; anything below 10,000, including negatives, uses 500.
        /// </summary>
        private int GetDynamicYInterval(double maxDataValue)
        {
            if (maxDataValue < 10000) return 500;
            if (maxDataValue < 100000) return 1000;
            if (maxDataValue < 1000000) return 10000;
            return 100000;
        }

        private void RedrawChartGeometry()
        {
            // Checks _isInitialized as well, unlike UpdateChart, so a command run before the
            // template is applied does nothing.
            if (!_isInitialized) return;
            // Cast lets null items through unchanged; UpdateChartVisuals and
            // GenerateSmoothGeometries handle them explicitly.
            var dataToRedraw = ItemsSource?.Cast<ChartDataPoint>();
            if (dataToRedraw != null && dataToRedraw.Any() && _chartCanvas?.ActualWidth != 0 && _chartCanvas?.ActualHeight != 0)
            {
                _currentData = dataToRedraw!.ToList();
                UpdateChartVisuals(_currentData);
                UpdateXAxisLabels(_currentData);
            }
            else
            {
                ClearChart();
            }
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateChart();
        }

        /// <summary>
        /// Resets every drawn element and nulls the cached data and points, so later mouse moves
        /// and key presses find nothing to show.
        /// </summary>
        private void ClearChart()
        {
            if (!_isInitialized) return;
            _gradientLinePath!.Data = null;
            _lineGeometry = null;
            _areaPath!.Data = null;
            _xAxisLabels!.ItemsSource = null;
            _zeroLinePointers!.ItemsSource = null;
            _hoverDot!.Visibility = Visibility.Hidden;
            _tooltipPart!.Visibility = Visibility.Collapsed;
            HoverDataPoint = null;
            _zeroLine!.Visibility = Visibility.Hidden;
            _currentData = null;
            _scaledPoints = null;
        }

        private void Chart_MouseMove(object? sender, MouseEventArgs e)
        {
            // Hover needs at least two scaled points, which matches GenerateSmoothGeometries
            // leaving the list empty for fewer than two items.
            if (_scaledPoints == null || _scaledPoints.Count < 2 || _currentData == null || !_currentData.Any())
                return;

            System.Windows.Point mousePoint = e.GetPosition(_chartCanvas);
            int closestIndex = -1;
            double minDistance = double.MaxValue;

            // Only horizontal distance counts, so any vertical position above a point's column
            // selects it. The strict less-than keeps the earlier index on a tie.
            for (int i = 0; i < _scaledPoints.Count; i++)
            {
                double dist = Math.Abs(mousePoint.X - _scaledPoints[i].X);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closestIndex = i;
                }
            }

            if (closestIndex >= 0)
            {
                ShowHoverElements(closestIndex);
            }
        }

        private void UpdateChartVisuals(List<ChartDataPoint> data)
        {
            // Nulls are left out only for the min/max calculation; the full list, nulls included,
            // is still drawn.
            List<ChartDataPoint> realPoints = data.Where(d => d != null).ToList()!;
            double dataMax;

            if (!realPoints.Any())
            {
                _minDataValue = 0;
                dataMax = 0;
            }
            else
            {
                dataMax = realPoints.Max(d => d.Value);
                // Clamping to 0 keeps zero in view for all-positive data. All-negative data keep
                // their own minimum.
                _minDataValue = Math.Min(0, realPoints.Min(d => d.Value));
            }

            int interval = GetDynamicYInterval(dataMax);
            // Rounds the maximum up to a whole step. For 7,300 with step 500, Ceiling(14.6) = 15,
            // giving 7,500.
            double calculatedMax = Math.Ceiling(dataMax / (double)interval) * interval;

            // An exact multiple still gets one more step of headroom: a maximum of 7,500 becomes
            // 8,000, and an all-zero series becomes 500.
            if (calculatedMax == dataMax)
            {
                calculatedMax += interval;
            }

            // Keeps the range from collapsing to zero height, which ScaleY would otherwise map
            // entirely onto the canvas bottom.
            if (calculatedMax == 0 && _minDataValue == 0)
            {
                _maxDataValue = interval;
            }
            else
            {
                _maxDataValue = calculatedMax;
            }

            // Must run after _minDataValue and _maxDataValue are final, since the labels come from
            // them.
            UpdateYAxisLabels();

            // Null items are passed through and placed at the range bottom inside the geometry
            // builder.
            var (lineGeo, areaGeo) = GenerateSmoothGeometries(data, _minDataValue, _maxDataValue);
            _lineGeometry = lineGeo as PathGeometry;
            _areaPath!.Data = areaGeo;

            if (_lineGeometry != null)
            {
                // Widening turns the centreline into an outline StrokeThickness wide, so the path
                // can paint the line as a filled shape. Only the pen's width matters here, not its
                // brush.
                _gradientLinePath!.Data = _lineGeometry.GetWidenedPathGeometry(new Pen(Brushes.Black, StrokeThickness));
            }
            else
            {
                _gradientLinePath!.Data = null;
            }

            // The zero line is drawn only when 0 lies inside the Y range. For example,
            // all-negative data with a rounded maximum of -1,000 hide it.
            if (_minDataValue <= 0 && _maxDataValue >= 0)
            {
                double zeroLineY = ScaleY(0);
                double canvasW = _chartCanvas.ActualWidth;
                double count = data.Count;

                if (count > 0)
                {
                    // Runs from the first point's centre to the last: with width 600 and 6 points
                    // it spans 50 to 550.
                    _zeroLine!.X1 = canvasW / (2 * count);
                    _zeroLine.X2 = canvasW - (canvasW / (2 * count));
                    _zeroLine.Y1 = zeroLineY;
                    _zeroLine.Y2 = zeroLineY;
                    _zeroLine.Visibility = Visibility.Visible;
                }
                else
                {
                    _zeroLine!.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                _zeroLine!.Visibility = Visibility.Hidden;
            }
        }

        private void UpdateChart()
        {
            var allData = ItemsSource?.Cast<ChartDataPoint>();
            // A canvas with no measured size cannot be scaled, so drawing waits and clears until
            // SizeChanged fires with real dimensions.
            if (allData != null && allData.Any() && _chartCanvas != null && _chartCanvas.ActualWidth != 0 && _chartCanvas.ActualHeight != 0)
            {
                _currentData = allData.ToList();
                UpdateChartVisuals(_currentData);
                UpdateXAxisLabels(_currentData);
            }
            else
            {
                ClearChart();
            }
        }

        private double ScaleY(double value)
        {
            double canvasH = _chartCanvas.ActualHeight;
            // A zero-height range would divide by zero, so every value goes to the bottom edge
            // instead.
            if (_maxDataValue == _minDataValue) return canvasH;
            // Linear map with Y growing downward. With height 200 and range 0 to 500, the value
            // 250 gives 200 - 250 × 0.4 = 100.
            return canvasH - ((value - _minDataValue) * (canvasH / (_maxDataValue - _minDataValue)));
        }

        private void UpdateYAxisLabels()
        {
            // With no range there is only one meaningful value, so only the minimum label is
            // filled.
            if (_minDataValue == _maxDataValue)
            {
                _yAxisData!.MaxLabel = string.Empty;
                _yAxisData!.MidLabel = string.Empty;
                _yAxisData!.MinLabel = FormatValue(_minDataValue);
            }
            else
            {
                _yAxisData!.MaxLabel = FormatValue(_maxDataValue);
                _yAxisData!.MinLabel = FormatValue(_minDataValue);

                // The middle label uses half the maximum, rounded down to the step size for that
                // half, without taking the minimum into account. For a maximum of 7,500, the half
                // is 3,750, the step is 500 and the label is 3,500.
                double mid = _maxDataValue / 2.0;
                int interval = GetDynamicYInterval(mid);
                double niceMid = mid - (mid % interval);

                // Blanks the middle label if rounding puts it at or below the bottom of the range.
                if (niceMid <= _minDataValue)
                {
                    _yAxisData!.MidLabel = string.Empty;
                }
                else
                {
                    _yAxisData!.MidLabel = FormatValue(niceMid);
                }
            }
        }

        private void UpdateXAxisLabels(List<ChartDataPoint> data)
        {
            List<XAxisLabelItem> items = new List<XAxisLabelItem>();
            int count = data.Count;
            double canvasW = _chartCanvas.ActualWidth;
            double canvasH = _chartCanvas.ActualHeight;
            // The zero position is copied into every item so the pointer template can connect each
            // label column to the zero line.
            double zeroY = ScaleY(0);

            if (count == 0 || canvasW == 0)
            {
                _xAxisLabels!.ItemsSource = null;
                _zeroLinePointers!.ItemsSource = null;
                return;
            }

            for (int i = 0; i < count; i++)
            {
                // Shows every LabelInterval-th label and always the last. With 7 points and
                // interval 3, indices 0, 3 and 6 are shown.
                bool shouldShow = (i % Math.Max(1, LabelInterval) == 0 || i == count - 1);
                double sectionWidth = canvasW / count;
                // Centre of each of count equal-width sections, the same X formula
                // GenerateSmoothGeometries uses, so labels line up with points.
                double pointX = (sectionWidth * i) + (sectionWidth / 2.0);

                items.Add(new XAxisLabelItem
                {
                    Label = data[i]?.Label,
                    Visibility = shouldShow ? Visibility.Visible : Visibility.Hidden,
                    CanvasLeft = pointX,
                    ZeroLineY = zeroY,
                    CanvasBottomY = canvasH
                });
            }

            if (count > 1)
            {
                var lastP = items[count - 1];
                var secondLastP = items[count - 2];
                // Prevents the forced last label from crowding its neighbour. With 8 points and
                // interval 3, indices 6 and 7 would both show, so 6 is hidden.
                if (lastP.Visibility == Visibility.Visible && secondLastP.Visibility == Visibility.Visible)
                {
                    secondLastP.Visibility = Visibility.Hidden;
                }
            }

            _xAxisLabels!.ItemsSource = items;
            // The same item list feeds both the label row and the zero-line pointers.
            _zeroLinePointers!.ItemsSource = items;
        }

        private Tuple<Geometry?, Geometry?> GenerateSmoothGeometries(List<ChartDataPoint> data, double minVal, double maxVal)
        {
            int count = data.Count;
            if (count < 2)
            {
                // An empty list, rather than null, disables hover for a single point while still
                // counting as drawn.
                _scaledPoints = new List<System.Windows.Point>();
                return Tuple.Create<Geometry?, Geometry?>(null, null);
            }

            double canvasW = _chartCanvas.ActualWidth;
            double canvasH = _chartCanvas.ActualHeight;
            _scaledPoints = new List<System.Windows.Point>();

            for (int i = 0; i < count; i++)
            {
                double xPos = (canvasW / count) * i + (canvasW / count) / 2.0;
                // Null items sit at the bottom of the range, so the line dips to the baseline
                // there.
                double yPos = data[i] == null ? ScaleY(minVal) : ScaleY(data[i].Value);
                _scaledPoints.Add(new System.Windows.Point(xPos, yPos));
            }

            PathGeometry lineGeo = new PathGeometry();
            PathFigure lineFig = new PathFigure { StartPoint = _scaledPoints[0] };

            PathGeometry areaGeo = new PathGeometry();
            PathFigure areaFig = new PathFigure { StartPoint = _scaledPoints[0] };

            if (count == 2)
            {
                // Two points are joined with a straight segment, and the area is closed down to
                // the canvas bottom.
                lineFig.Segments.Add(new LineSegment(_scaledPoints[1], true));
                areaFig.Segments.Add(new LineSegment(_scaledPoints[1], true));
                areaFig.Segments.Add(new LineSegment(new System.Windows.Point(_scaledPoints[1].X, canvasH), true));
                areaFig.Segments.Add(new LineSegment(new System.Windows.Point(_scaledPoints[0].X, canvasH), true));
                areaFig.IsClosed = true;
            }
            else
            {
                double zeroY = canvasH;
                // Converts Catmull-Rom spline points to cubic Beziers, one segment per adjacent
                // pair of points.
                for (int i = 0; i < count - 1; i++)
                {
                    double v_m1 = (i > 0 && data[i - 1] != null) ? data[i - 1].Value : minVal;
                    double v_0 = data[i] == null ? minVal : data[i].Value;
                    double v_1 = data[i + 1] == null ? minVal : data[i + 1].Value;
                    double v_2 = (i != count - 2 && data[i + 2] != null) ? data[i + 2].Value : minVal;

                    // At the ends the missing neighbour is replaced by the end point itself, which
                    // flattens the tangent there.
                    System.Windows.Point p_m1 = i == 0 ? _scaledPoints[0] : _scaledPoints[i - 1];
                    System.Windows.Point p_0 = _scaledPoints[i];
                    System.Windows.Point p_1 = _scaledPoints[i + 1];
                    System.Windows.Point p_2 = i == count - 2 ? _scaledPoints[count - 1] : _scaledPoints[i + 2];

                    // Control points are a sixth of the neighbour-to-neighbour vector from each
                    // end. With p_m1 (50,150), p_0 (150,100) and p_1 (250,50), cp1 is (183.3,
                    // 83.3).
                    System.Windows.Point cp1 = p_0 + ((p_1 - p_m1) * (1.0 / 6.0));
                    System.Windows.Point cp2 = p_1 - ((p_2 - p_0) * (1.0 / 6.0));

                    // A larger Y is lower on screen, so this stops control points from pulling the
                    // curve below the canvas bottom.
                    if (cp1.Y > zeroY) cp1.Y = zeroY;
                    if (cp2.Y > zeroY) cp2.Y = zeroY;

                    // A point at the range minimum gets a control point on the bottom edge, so the
                    // curve meets the baseline flat instead of overshooting past it.
                    if (v_0 == minVal) cp1.Y = zeroY;
                    if (v_1 == minVal) cp2.Y = zeroY;

                    // The same segment object is added to both figures, so the area's top edge
                    // follows the line exactly.
                    BezierSegment curve = new BezierSegment(cp1, cp2, p_1, true);
                    lineFig.Segments.Add(curve);
                    areaFig.Segments.Add(curve);
                }

                // Closes the area straight down from the last point and back along the bottom to
                // below the first point.
                areaFig.Segments.Add(new LineSegment(new System.Windows.Point(_scaledPoints.Last().X, canvasH), true));
                areaFig.Segments.Add(new LineSegment(new System.Windows.Point(_scaledPoints.First().X, canvasH), true));
                areaFig.IsClosed = true;
            }

            lineGeo.Figures.Add(lineFig);
            areaGeo.Figures.Add(areaFig);
            return Tuple.Create<Geometry?, Geometry?>(lineGeo, areaGeo);
        }

        private void Chart_MouseLeave(object? sender, MouseEventArgs? e)
        {
            HideTooltip();
        }

        /// <summary>
        /// Goes through HideTooltip, so the same mouse-over check applies.
        /// </summary>
        private void DataToolTipPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            HideTooltip();
        }

        private void HideTooltip()
        {
            // While the pointer is still over the hover rectangle, nothing is hidden. Leave events
            // from other elements and keyboard calls therefore cannot hide a point the mouse is
            // showing.
            if (!_hoverDetectionRectangle.IsMouseOver)
            {
                _hoverDot.Visibility = Visibility.Hidden;
                HoverDataPoint = null;
                _tooltipPart.Visibility = Visibility.Collapsed;
                _keyboardSelectedIndex = -1;
            }
        }

        private void ShowHoverElements(int index, bool jigglePopUpVisibility = false)
        {
            // Checks the index only against _scaledPoints; _currentData is indexed by the same
            // value, relying on both lists being built from the same data.
            if (index < 0 || index >= _scaledPoints.Count)
                return;

            System.Windows.Point p = _scaledPoints[index];
            // Canvas coordinates are the top-left corner, so half the dot's size is subtracted to
            // centre it on the point.
            Canvas.SetLeft(_hoverDot, p.X - (_hoverDot.Width / 2));
            Canvas.SetTop(_hoverDot, p.Y - (_hoverDot.Height / 2));
            _hoverDot.Visibility = Visibility.Visible;

            if (LineStrokeBrush is LinearGradientBrush gradBrush)
            {
                // The point's fraction of canvas width serves as the gradient offset, which
                // matches a horizontal brush like the default.
                double offset = p.X / _chartCanvas.ActualWidth;
                Color dotColor = GetColorAtOffset(gradBrush, offset);
                _hoverDot.Fill = new SolidColorBrush(dotColor);
            }
            else
            {
                _hoverDot.Fill = LineStrokeBrush;
            }

            var item = _currentData[index];
            // This may be null when the item at this index is a null entry drawn at the baseline.
            HoverDataPoint = item;

            if (_tooltipPart != null)
            {
                _tooltipPart.Visibility = Visibility.Visible;
                if (!(_tooltipPart.RenderTransform is TranslateTransform tt)) return;

                // Centres the tooltip horizontally and puts its bottom just above the dot, using
                // the tooltip's size from the last layout pass.
                double tipX = p.X - (_tooltipPart.ActualWidth / 2);
                double tipY = p.Y - (_tooltipPart.ActualHeight + (_hoverDot.ActualHeight / 2));

                tt.X = tipX;
                tt.Y = tipY;
            }
        }

        private string FormatValue(double value)
        {
            if (DataPointValueConverter != null)
            {
                // Passes a null converter parameter and the current UI culture, and casts the
                // result to string.
                return (string)DataPointValueConverter.Convert(value, typeof(string), null!, System.Globalization.CultureInfo.CurrentCulture);
            }
            return value.ToString();
        }
    }
}
