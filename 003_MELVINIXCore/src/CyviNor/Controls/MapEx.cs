/*
 * Map control built on MapBase that lets the user pan by mouse drag or touch, and zoom by wheel,
 * touch or the public ZoomIn and ZoomOutToLimits calls, while keeping the visible latitudes
 * between 85 north and 60 south. A drag is tracked through _mousePosition: it is set on
 * left-button down when mouse capture succeeds, consumed on each move and cleared on button up.
 * Zoom requests are rounded to whole levels and dropped when they fall outside MinZoomLevel to
 * MaxZoomLevel. Each accepted zoom is followed by a bubbling ZoomChanged event that carries a
 * percentage and a direction. Once loaded, the view is fitted to the clamped bounds of its render
 * size.
 */
using CyviNor.Extensions;
using MapControl;
using System;
using System.Windows;
using System.Windows.Input;
using Serilog;
using CyviNor.Common.Utils.EventArgs;
using CyviNor.Enums;

namespace CyviNor.Controls
{
    public class MapEx : MapBase
    {
        /// <summary>
        /// Step, in zoom levels, for one wheel notch; zoom targets are also snapped to multiples of
        /// it.
        /// </summary>
        public static readonly DependencyProperty MouseWheelZoomDeltaProperty =
            DependencyProperty.Register(nameof(MouseWheelZoomDelta), typeof(double), typeof(MapEx),
                new PropertyMetadata(1d));

        /// <summary>
        /// Manipulation kinds applied to the control each time a touch manipulation starts; the
        /// default is pan plus pinch zoom.
        /// </summary>
        public static readonly DependencyProperty ManipulationModeProperty =
            DependencyProperty.Register(nameof(ManipulationMode), typeof(ManipulationModes), typeof(MapEx),
                new PropertyMetadata(ManipulationModes.Translate | ManipulationModes.Scale));

        /// <summary>
        /// Bubbling event raised after each zoom through RaiseZoomChangedEvent, with
        /// MapZoomChangedEventArgs holding a percentage and a ZoomAction.
        /// </summary>
        public static readonly RoutedEvent OnZoomChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ZoomChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapEx));

        /// <summary>
        /// Highest latitude the top edge of the view may show while panning and zooming out.
        /// </summary>
        private const int LatitudeNorthLimit = 85;

        /// <summary>
        /// Lowest latitude the bottom edge of the view may show while panning and zooming out.
        /// </summary>
        private const int LatitudeSouthLimit = -60;

        /// <summary>
        /// Last pointer position of an active left-button drag, in control coordinates; null when
        /// no drag is in progress.
        /// </summary>
        private Point? _mousePosition;

        static MapEx()
        {
            // Turns touch manipulation on by default for this type, so ManipulationStarted and
            // ManipulationDelta fire without setting it in markup.
            IsManipulationEnabledProperty.OverrideMetadata(typeof(MapEx),
                new FrameworkPropertyMetadata(true));
        }

        public MapEx()
        {
            ManipulationStarted += OnManipulationStarted;
            ManipulationDelta += OnManipulationDelta;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            MouseMove += OnMouseMove;
            MouseWheel += OnMouseWheel;

            // The initial fit to the latitude limits runs once the control has loaded; the handler
            // skips a zero size.
            Loaded += MapEx_Loaded;
        }

        public event RoutedEventHandler ZoomChanged
        {
            add => AddHandler(OnZoomChangedEvent, value);
            remove => RemoveHandler(OnZoomChangedEvent, value);
        }

        public double MouseWheelZoomDelta
        {
            get => (double)GetValue(MouseWheelZoomDeltaProperty);
            set => SetValue(MouseWheelZoomDeltaProperty, value);
        }

        public ManipulationModes ManipulationMode
        {
            get => (ManipulationModes)GetValue(ManipulationModeProperty);
            set => SetValue(ManipulationModeProperty, value);
        }

        /// <summary>
        /// Zooms out one level from TargetZoomLevel, or to the given level, by widening the current
        /// view's latitude box and fitting the map to it, then raises ZoomChanged with the zoom-out
        /// percentage.
        /// </summary>
        public void ZoomOutToLimits(double? zoomLevel = null)
        {
            if (zoomLevel is null)
            {
                zoomLevel = TargetZoomLevel - 1;
            }
            // Rounding gives a whole level, so 4.6 becomes 5; an out-of-range level leaves the map
            // unchanged and raises no event.
            zoomLevel = Math.Round((double)zoomLevel);

            if (zoomLevel > MaxZoomLevel ||
                zoomLevel < MinZoomLevel)
            {
                return;
            }

            // Geographic box currently covered by the full control area.
            var bounds = ViewRectToBoundingBox(new Rect(RenderSize));

            // The top and bottom are each pushed out by the box height divided by the projection's
            // relative scale at that edge's latitude.
            bounds.North = bounds.North + (bounds.Height / MapProjection.GetRelativeScale(new Location(bounds.North, 0)).Length);
            bounds.South = bounds.South - (bounds.Height / MapProjection.GetRelativeScale(new Location(bounds.South, 0)).Length);

            // The box is shifted back by the overshoot so its height is kept: a North of 90 gives
            // difference -5, so North becomes 85 and South rises by 5.
            if (bounds.North > LatitudeNorthLimit)
            {
                var difference = LatitudeNorthLimit - bounds.North;
                bounds.North = LatitudeNorthLimit;
                bounds.South = bounds.South + Math.Abs(difference);
            }

            // A South of -70 gives difference 60 - 70 = -10, so South becomes -60 and North rises
            // by 10.
            if (bounds.South < LatitudeSouthLimit)
            {
                var difference = Math.Abs(LatitudeSouthLimit) - Math.Abs(bounds.South);
                bounds.South = LatitudeSouthLimit;
                bounds.North = bounds.North + Math.Abs(difference);
            }

            // When the widened box is taller than the 145-degree band, shifting cannot fit it, so
            // it is set to the whole band.
            if (bounds.Height > Math.Abs(LatitudeNorthLimit) + Math.Abs(LatitudeSouthLimit))
            {
                bounds.North = LatitudeNorthLimit;
                bounds.South = LatitudeSouthLimit;
            }

            ZoomToBounds(bounds);
            //Sometimes after zoom action, it doesn't fit to the screen, so the zoom level is rounded up
            TargetZoomLevel = Math.Ceiling(TargetZoomLevel);

            // The percentage is taken after the ceiling so it matches the level actually shown.
            RaiseZoomChangedEvent(GetZoomOutPercentage(TargetZoomLevel), ZoomAction.Out);
        }

        /// <summary>
        /// Zooms in one level from TargetZoomLevel, or to the given level, about the centre of the
        /// control; failures are logged, not thrown.
        /// </summary>
        public void ZoomIn(double? zoomLevel = null)
        {
            try
            {
                if (zoomLevel is null)
                {
                    zoomLevel = TargetZoomLevel + 1;
                }
                zoomLevel = Math.Round((double)zoomLevel);

                if (zoomLevel > MaxZoomLevel ||
                    zoomLevel < MinZoomLevel)
                {
                    return;
                }

                // The target is snapped to a multiple of MouseWheelZoomDelta; with a delta of 1
                // and a level of 7 the map zooms to 7.
                ZoomMap(new Point(RenderSize.Width / 2, RenderSize.Height / 2),
                    MouseWheelZoomDelta * Math.Round((double)zoomLevel / MouseWheelZoomDelta));

                RaiseZoomChangedEvent(GetZoomInPercentage(TargetZoomLevel), ZoomAction.In);
            }
            catch (Exception exc)
            {
                Log.Error("[MapEx] - ZoomIn()", exc);

            }
        }

        protected virtual void OnIsHiddenChanged(bool isHidden)
        {
        }

        private void MapEx_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips the fit when the control has no area to convert into a bounding box.
            if (RenderSize == Size.Empty || RenderSize.Width == 0 && RenderSize.Height == 0)
            {
                return;
            }

            // Unlike ZoomOutToLimits, the edges here are clipped rather than shifted, so the box
            // shrinks when it overshoots a limit.
            var bounds = ViewRectToBoundingBox(new Rect(RenderSize));

            if (bounds.North > LatitudeNorthLimit)
            {
                bounds.North = LatitudeNorthLimit;
            }

            if (bounds.South < LatitudeSouthLimit)
            {
                bounds.South = LatitudeSouthLimit;
            }

            ZoomToBounds(bounds);
        }

        private void RaiseZoomChangedEvent(int zoomPercentage, ZoomAction zoomAction)
        {
            var zoomChangedEventArgs = new MapZoomChangedEventArgs(OnZoomChangedEvent)
            {
                ZoomPercentage = zoomPercentage,
                Action = zoomAction
            };

            RaiseEvent(zoomChangedEventArgs);
        }

        private void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Applies the current ManipulationMode at the start of each gesture, so a change to
            // the property takes effect on the next touch.
            Manipulation.SetManipulationMode(this, ManipulationMode);
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // The scale passed is half the squared length of the scale vector: a pinch scale of
            // (1.1, 1.1) gives 1.21.
            TransformMap(e.ManipulationOrigin, e.DeltaManipulation.Translation, e.DeltaManipulation.Rotation,
                e.DeltaManipulation.Scale.LengthSquared / 2);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drag tracking starts only when capture succeeds, so moves outside the control still
            // reach OnMouseMove.
            if (CaptureMouse())
            {
                _mousePosition = e.GetPosition(this);
            }
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only ends a drag that this control started, and releases the capture it took.
            if (_mousePosition != null)
            {
                _mousePosition = null;
                ReleaseMouseCapture();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_mousePosition.HasValue)
            {
                var position = e.GetPosition(this);
                // Offset since the previous move event; storing the new position makes each move
                // apply only its own step.
                var delta = position - _mousePosition.Value;
                _mousePosition = position;

                // Locations that the top-left and bottom-left corners would show after the shift.
                var northWest = ViewToLocation(new Point(0, 0) - delta);
                var southWest = ViewToLocation(new Point(0, RenderSize.Height) - delta);

                // If the shift would reveal land above 85 north, the delta is shrunk so the top
                // edge lands exactly on 85.
                if (northWest.Latitude > LatitudeNorthLimit)
                {
                    northWest.Latitude = LatitudeNorthLimit;
                    delta = new Point(0, 0) - LocationToView(northWest);
                }

                // The same check for the bottom edge at 60 south; when both limits are hit, this
                // later delta wins.
                if (southWest.Latitude < LatitudeSouthLimit)
                {
                    southWest.Latitude = LatitudeSouthLimit;
                    delta = new Point(0, RenderSize.Height) - LocationToView(southWest);
                }

                TranslateMap(delta);
            }
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each event moves one notch whatever the wheel delta's size: with TargetZoomLevel 5
            // and a delta of 1, scrolling up gives 6 and scrolling down gives 4.
            var zoomLevel = TargetZoomLevel + MouseWheelZoomDelta * Math.Sign(e.Delta);
            zoomLevel = Math.Round(zoomLevel);

            if (zoomLevel > MaxZoomLevel || zoomLevel < MinZoomLevel)
            {
                return;
            }

            // Zooming in centres on the cursor; zooming out goes through ZoomOutToLimits so the
            // widened view still respects the latitude limits.
            if (e.Delta > 0)
            {
                //Zoom in Map
                ZoomMap(e.GetPosition(this), MouseWheelZoomDelta * Math.Round(zoomLevel / MouseWheelZoomDelta));
                RaiseZoomChangedEvent(GetZoomInPercentage(TargetZoomLevel), ZoomAction.In);
            }
            else
            {
                ZoomOutToLimits(zoomLevel);
            }
        }
        private void MapEx_Loaded(object sender, RoutedEventArgs e)
        {
            // Passes null event args, which the size handler does not read.
            MapEx_SizeChanged(this, null);
        }

        /// <summary>
        /// Position of the level between MinZoomLevel and MaxZoomLevel as a percentage: with min 2,
        /// max 18 and level 10, (10 - 2) / 16 * 100 = 50, truncated to an int.
        /// </summary>
        private int GetZoomInPercentage(double zoomLevel)
        {
            var ZoomLevelPercentage = Math.Round(MouseWheelZoomDelta * Math.Round(zoomLevel / MouseWheelZoomDelta) - MinZoomLevel)
                                         / (MaxZoomLevel - MinZoomLevel) * 100;

            return (int)ZoomLevelPercentage;
        }

        /// <summary>
        /// Distance of the level below MaxZoomLevel as a percentage of the range, so fully zoomed
        /// out reads 100: with min 2, max 18 and level 14, (18 - 14) / 16 * 100 = 25.
        /// </summary>
        private int GetZoomOutPercentage(double zoomLevel)
        {
            var ZoomLevelPercentage = Math.Round(MaxZoomLevel - MouseWheelZoomDelta * Math.Round(zoomLevel / MouseWheelZoomDelta))
                                         / (MaxZoomLevel - MinZoomLevel) * 100;

            return (int)ZoomLevelPercentage;
        }
    }
}
