/*
 * Shows the VPN connection state as an icon and, while connected, draws the upload and download
 * traffic samples from LocationService as smooth Bezier geometries for a graph. The constructor
 * subscribes to the SDK status event. Connected hooks LocationService property changes,
 * Disconnected unhooks them, and Connecting only swaps the icon. Each MaxLoadValue change
 * recomputes both activity flags and both geometries. GenCurvedPathData maps the samples to screen
 * points, MakeCurvePoints adds two control points per segment, and MakeBezierPath wraps the result
 * in one PolyBezierSegment. GraphWidth and GraphHeight are read at every redraw.
 */
using CyviNor.Services;
using CyviNor.Modules.Settings.ViewModels;
using CyviNor.ViewModels.Services;
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using VpnSDK.Enums;
using VpnSDK.Interfaces;
using UILib.Utils;

namespace CyviNor.Modules.Main.ViewModels
{
    public class ConnectionInfoViewModel : BindableBase
    {
        public ISDKInternal SDK { get; private set; } = default!;
        public LocationService LocationService { get; private set; } = default!;

        public AppSettingsManager SettingsManager { get; }
        public ConnectionSettingsViewModel ConnectionSettingsVM { get; private set; } = default!;

        /// <summary>
        /// These three constants combine into the control-point scale 0.4 / 0.50 * 0.175 = 0.14, so
        /// each control point lies 14% of the neighbouring chord away from its anchor.
        /// </summary>
        const double Tension = 0.4;
        const double SmoothingParam1 = 0.50;
        const double SmoothingParam2 = 0.175;

        private Geometry _uploadGeometry = default!;
        public double GraphWidth { get; set; }
        public double GraphHeight { get; set; }

        public Geometry DownloadData
        {
            get => _downloadGeometry;
            set => SetProperty(ref _downloadGeometry, value);
        }

        public Geometry UploadData
        {
            get => _uploadGeometry;
            set => SetProperty(ref _uploadGeometry, value);
        }

        private Geometry _downloadGeometry = default!;

        public bool IsDownloadsActive
        {
            get => _isDownloadsActive;
            set => SetProperty(ref _isDownloadsActive, value);
        }

        private bool _isDownloadsActive;

        public bool IsUploadsActive
        {
            get => _isUploadsActive;
            set => SetProperty(ref _isUploadsActive, value);
        }

        private bool _isUploadsActive;
        /// <summary>
        /// The field initializer fetches the icon from application resources, so the view starts
        /// out showing the Disconnected image.
        /// </summary>
        private ImageSource _connectionStatusImage = (ImageSource)Application.Current.FindResource("Disconnected");

        public ImageSource ConnectionStatusImage
        {
            get => _connectionStatusImage;
            set => SetProperty(ref _connectionStatusImage, value);
        }

        public ConnectionInfoViewModel(
            LocationService locations,
            ISDKInternal sdk,
            AppSettingsManager settingsManager,
            ConnectionSettingsViewModel connectionSettingsVM)
        {
            SDK = sdk;
            SDK.VpnConnectionStatusChanged += SDK_VpnConnectionStatusChanged;

            LocationService = locations;
            SettingsManager = settingsManager;
            ConnectionSettingsVM = connectionSettingsVM;
        }

        private void SDK_VpnConnectionStatusChanged(
            object sender,
            ConnectionStatus previous,
            ConnectionStatus current)
        {
            switch (current)
            {
                case ConnectionStatus.Connected:
                    ConnectionStatusImage = (ImageSource)Application.Current.FindResource("Connected");
                    LocationService.PropertyChanged += Locations_PropertyChanged;
                    break;
                case ConnectionStatus.Disconnected:
                    ConnectionStatusImage = (ImageSource)Application.Current.FindResource("Disconnected");
                    LocationService.PropertyChanged -= Locations_PropertyChanged;
                    break;
                case ConnectionStatus.Connecting:
                    ConnectionStatusImage = (ImageSource)Application.Current.FindResource("Connecting");
                    break;
            }
        }

        private void Locations_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(LocationService.MaxLoadValue)) &&
                sender is LocationService vm)
            {
                // Spaces MaxPoints samples evenly across the graph, for example a width of 300
                // with 31 points gives 10 per step.
                var incrementX = GraphWidth / (vm.MaxPoints - 1);

                // A flag is true as soon as any sample in its series is non-zero.
                IsUploadsActive = vm.UploadValues.Any(x => x != 0);
                IsDownloadsActive = vm.DownloadValues.Any(x => x != 0);

                UploadData = GenCurvedPathData(GraphWidth, GraphHeight,
                    vm.UploadValues, incrementX);

                DownloadData = GenCurvedPathData(GraphWidth, GraphHeight,
                    vm.DownloadValues, incrementX);
            }
        }

        private PathGeometry? GenCurvedPathData(
            double windowX,
            double windowY,
            UILib.Utils.ConcurrentSmartCollection<long> points,
            double incX)
        {
            // With fewer than two samples there is no curve, and the bound geometry is set to
            // null.
            if (points == null || points.Count < 2)
            {
                return null;
            }

            // The scale only ever shrinks values: a height of 100 with a MaxLoadValue of 400 gives
            // 0.25, while a MaxLoadValue of 50 gives 1.0. Each Y is then capped at windowY - 10.
            var scale = Math.Min(1.0, GraphHeight / LocationService.MaxLoadValue);
            var count = points.Count();
            // The series is reversed so the last sample lands at X = windowX and each earlier one
            // sits incX further left. Baseline anchors at Y = 0 are added on both ends. For 3
            // samples with windowX 300 and incX 10, the X values are 310, 300, 290, 280, 270.
            var curvePoints = points
                .Reverse()
                .Select((point, i) => new Point(windowX - (incX * i),
                    Math.Min(windowY - 10, point * scale)))
                .Prepend(new Point(windowX + incX, 0))
                .Append(new Point(windowX - (incX * count), 0))
                .ToArray();

            var curveSolutionPts = MakeCurvePoints(curvePoints, Tension);

            var pathData = MakeBezierPath(curveSolutionPts);

            return pathData;
        }

        /// <summary>
        /// Builds a cardinal-spline style control list. Each segment p1→p2 gets ctrl1 = p1 + (p2 −
        /// p0)·scale and ctrl2 = p2 − (p3 − p1)·scale, with the end indices clamped so the first
        /// and last segments reuse their own endpoints. N points yield 1 + 3(N − 1) entries, so 5
        /// points give 13.
        /// </summary>
        private Point[]? MakeCurvePoints(Point[] points, double tension)
        {
            if (points.Length < 2) return null;

            double curveScale = tension / SmoothingParam1 * SmoothingParam2;

            var rv = new System.Collections.Generic.List<Point> { points[0] };

            for (int i = 0; i < points.Length - 1; i++)
            {
                Point p0 = points[Math.Max(i - 1, 0)];
                Point p1 = points[i];
                Point p2 = points[i + 1];
                Point p3 = points[Math.Min(i + 2, points.Length - 1)];

                Point lastControl = p2;

                Vector v = new Vector(p2.X - p0.X, p2.Y - p0.Y);
                Point newCtrl1 = p1 + (v * curveScale);
                // Keeps control points from dipping below Y = 0, so the curve does not overshoot
                // past the baseline between samples.
                newCtrl1.Y = Math.Max(0, newCtrl1.Y);

                v = new Vector(p3.X - p1.X, p3.Y - p1.Y);
                Point newCtrl2 = p2 - (v * curveScale);
                newCtrl2.Y = Math.Max(0, newCtrl2.Y);

                rv.Add(newCtrl1);
                rv.Add(newCtrl2);
                rv.Add(lastControl);
            }

            return rv.ToArray();
        }

        /// <summary>
        /// The first point becomes the figure start, and the remaining points feed a single
        /// PolyBezierSegment that consumes them in triples (control, control, end), which matches
        /// the layout MakeCurvePoints produces.
        /// </summary>
        private PathGeometry MakeBezierPath(Point[] points)
        {
            var pathGeometry = new PathGeometry();
            PathFigure figure = new()
            {
                StartPoint = points[0],
                IsClosed = false
            };

            pathGeometry.Figures.Add(figure);

            PathSegmentCollection psc = new PathSegmentCollection();
            figure.Segments = psc;

            var pts = new PointCollection(points.Length - 1);
            for (int i = 1; i < points.Length; i++)
            {
                pts.Add(points[i]);
            }

            PolyBezierSegment pbs = new PolyBezierSegment { Points = pts, IsSmoothJoin = true };
            psc.Add(pbs);

            return pathGeometry;
        }
    }
}
