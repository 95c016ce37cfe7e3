// Stand-in for XAML Map Control's MapBase: a panel holding the map's center, zoom levels and layer, converting between
// view points and locations in the Web Mercator projection; zooming and panning take effect at once (no animation).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MapControl
{
    public class MapBase : Panel
    {
        public static readonly DependencyProperty CenterProperty =
            DependencyProperty.Register(nameof(Center), typeof(Location), typeof(MapBase),
                new FrameworkPropertyMetadata(new Location(0d, 0d), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty MinZoomLevelProperty =
            DependencyProperty.Register(nameof(MinZoomLevel), typeof(double), typeof(MapBase),
                new PropertyMetadata(1d, OnZoomLimitChanged));

        public static readonly DependencyProperty MaxZoomLevelProperty =
            DependencyProperty.Register(nameof(MaxZoomLevel), typeof(double), typeof(MapBase),
                new PropertyMetadata(20d, OnZoomLimitChanged));

        public static readonly DependencyProperty ZoomLevelProperty =
            DependencyProperty.Register(nameof(ZoomLevel), typeof(double), typeof(MapBase),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => d.SetCurrentValue(TargetZoomLevelProperty, e.NewValue), CoerceZoomLevel));

        public static readonly DependencyProperty TargetZoomLevelProperty =
            DependencyProperty.Register(nameof(TargetZoomLevel), typeof(double), typeof(MapBase),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => d.SetCurrentValue(ZoomLevelProperty, e.NewValue), CoerceZoomLevel));

        public static readonly DependencyProperty MapLayerProperty =
            DependencyProperty.Register(nameof(MapLayer), typeof(UIElement), typeof(MapBase),
                new PropertyMetadata(null, (d, e) => ((MapBase)d).OnMapLayerChanged((UIElement)e.OldValue, (UIElement)e.NewValue)));

        private const double TileSize = 256d;

        static MapBase()
        {
            // A background makes the whole map take mouse and touch input.
            BackgroundProperty.OverrideMetadata(typeof(MapBase), new FrameworkPropertyMetadata(Brushes.Transparent));
        }

        public MapProjection MapProjection { get; } = new MapProjection();

        public Location Center
        {
            get => (Location)GetValue(CenterProperty);
            set => SetValue(CenterProperty, value);
        }

        public double MinZoomLevel
        {
            get => (double)GetValue(MinZoomLevelProperty);
            set => SetValue(MinZoomLevelProperty, value);
        }

        public double MaxZoomLevel
        {
            get => (double)GetValue(MaxZoomLevelProperty);
            set => SetValue(MaxZoomLevelProperty, value);
        }

        public double ZoomLevel
        {
            get => (double)GetValue(ZoomLevelProperty);
            set => SetValue(ZoomLevelProperty, value);
        }

        public double TargetZoomLevel
        {
            get => (double)GetValue(TargetZoomLevelProperty);
            set => SetValue(TargetZoomLevelProperty, value);
        }

        // The layer drawn under everything else, e.g. a MapTileLayer.
        public UIElement MapLayer
        {
            get => (UIElement)GetValue(MapLayerProperty);
            set => SetValue(MapLayerProperty, value);
        }

        // Pixels per map unit (the world's width) at the current zoom level.
        private double WorldSize => TileSize * Math.Pow(2d, ZoomLevel);

        private Point ViewCenter => new Point(RenderSize.Width / 2d, RenderSize.Height / 2d);

        public Location ViewToLocation(Point point)
        {
            Point center = MapProjection.LocationToMap(Center);
            return MapProjection.MapToLocation(center + (point - ViewCenter) / WorldSize);
        }

        public Point LocationToView(Location location)
        {
            Point center = MapProjection.LocationToMap(Center);
            return ViewCenter + (MapProjection.LocationToMap(location) - center) * WorldSize;
        }

        public BoundingBox ViewRectToBoundingBox(Rect rect)
        {
            Location northWest = ViewToLocation(rect.TopLeft);
            Location southEast = ViewToLocation(rect.BottomRight);
            return new BoundingBox(southEast.Latitude, northWest.Longitude, northWest.Latitude, southEast.Longitude);
        }

        // Centers the box in the view, at the zoom level that fits it in (within the zoom limits).
        public void ZoomToBounds(BoundingBox boundingBox)
        {
            Point southWest = MapProjection.LocationToMap(new Location(boundingBox.South, boundingBox.West));
            Point northEast = MapProjection.LocationToMap(new Location(boundingBox.North, boundingBox.East));
            Vector size = northEast - southWest;

            if (RenderSize.Width > 0d && RenderSize.Height > 0d && size.X != 0d && size.Y != 0d)
            {
                double scale = Math.Min(RenderSize.Width / Math.Abs(size.X), RenderSize.Height / Math.Abs(size.Y));
                SetCurrentValue(TargetZoomLevelProperty, Math.Log2(scale / TileSize));
            }

            SetCurrentValue(CenterProperty, MapProjection.MapToLocation(southWest + size / 2d));
        }

        // Sets the zoom level, keeping the location under the given view point where it is.
        public void ZoomMap(Point center, double zoomLevel)
        {
            Point fixedPoint = MapProjection.LocationToMap(ViewToLocation(center));
            SetCurrentValue(TargetZoomLevelProperty, zoomLevel);
            SetCurrentValue(CenterProperty, MapProjection.MapToLocation(fixedPoint - (center - ViewCenter) / WorldSize));
        }

        // Moves the map content by the translation, in view pixels.
        public void TranslateMap(Vector translation)
        {
            Point center = MapProjection.LocationToMap(Center);
            SetCurrentValue(CenterProperty, MapProjection.MapToLocation(center - translation / WorldSize));
        }

        // Moves the map content by the translation and scales it about the given view point; the map has no heading, so rotation is not applied.
        public void TransformMap(Point center, Vector translation, double rotation, double scale)
        {
            TranslateMap(translation);

            if (scale > 0d && scale != 1d)
            {
                ZoomMap(center, ZoomLevel + Math.Log2(scale));
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(availableSize);
            }

            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                child.Arrange(new Rect(finalSize));
            }

            return finalSize;
        }

        private static object CoerceZoomLevel(DependencyObject d, object value)
        {
            MapBase map = (MapBase)d;
            return Math.Min(Math.Max((double)value, map.MinZoomLevel), map.MaxZoomLevel);
        }

        private static void OnZoomLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ZoomLevelProperty);
            d.CoerceValue(TargetZoomLevelProperty);
        }

        private void OnMapLayerChanged(UIElement oldLayer, UIElement newLayer)
        {
            if (oldLayer != null)
            {
                Children.Remove(oldLayer);
            }

            if (newLayer != null)
            {
                Children.Insert(0, newLayer);
            }
        }
    }
}
