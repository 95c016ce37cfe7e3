/*
 * Draws a speech-bubble shape: a rounded rectangle joined with a triangular tail, rebuilt from
 * ActualWidth and ActualHeight each time DefiningGeometry is read. The rectangle is inset 10 from
 * the left and top and shrunk 20 in each dimension, leaving a 10-unit margin on every side for the
 * tail. Placement chooses the edge the tail sits on, and any property change redraws the shape.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;


namespace CyviNor.Controls
{
    public class Callout : Shape
    {
        # region Statics
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register
            (
                nameof(Placement),
                typeof(PlacementMode),
                typeof(Callout),
                new PropertyMetadata(PlacementMode.Top, OnPropertyChanged)
            );

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register
            (
                nameof(CornerRadius),
                typeof(double),
                typeof(Callout),
                new PropertyMetadata(0.0, OnPropertyChanged)
            );

        /// <summary>
        /// Distance along the chosen edge from the rectangle's corner to where the tail starts; the
        /// tail base is 20 wide, running from TailOffset to TailOffset + 20.
        /// </summary>
        public static readonly DependencyProperty TailOffsetProperty = DependencyProperty.Register
            (
                nameof(TailOffset),
                typeof(double),
                typeof(Callout),
                new PropertyMetadata(LineEndOffset, OnPropertyChanged)
            );
        # endregion

        # region Consts
        private const double LineStartOffset = 10;
        private const double LineEndOffset = 20;
        # endregion

        # region Properties
        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);    
        }

        public double TailOffset
        {
            get => (double)GetValue(TailOffsetProperty);
            set => SetValue(TailOffsetProperty, value);
        }

        public PlacementMode Placement
        {
            get => (PlacementMode)GetValue(PlacementProperty);
            set => SetValue(PlacementProperty, value);
        }
        # endregion

        # region Overrides
        /// <summary>
        /// Takes all of a finite constraint and reports 0 for an unbounded dimension, so the shape
        /// fills the space it is given.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            var width = Double.IsInfinity(constraint.Width) ? 0 : constraint.Width;
            var height = Double.IsInfinity(constraint.Height) ? 0 : constraint.Height;

            return new Size(width, height);
        }

        protected override Geometry DefiningGeometry => GetGeometry();
        # endregion

        # region Privates
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var callout = d as Callout;
            callout?.InvalidateVisual();
        }

        private CombinedGeometry GetGeometry()
        {
            // Example: at 200 by 100, the rectangle is (10, 10, 180, 80), so its right edge is at
            // 190 and its bottom at 90. Math.Max keeps sizes below 20 from giving a negative width
            // or height.
            var rect = new Rect(LineStartOffset, LineStartOffset, Math.Max(0, Math.Round(ActualWidth - LineEndOffset)), Math.Max(0, Math.Round(ActualHeight - LineEndOffset)));
            var combined = new CombinedGeometry
            {
                Geometry1 = new RectangleGeometry(rect) { RadiusX = CornerRadius, RadiusY = CornerRadius },
                Geometry2 = GetGeometry(rect),
                GeometryCombineMode = GeometryCombineMode.Union
            };

            return combined;
        }

        private Geometry GetGeometry(Rect rect)
        {
            var offset = TailOffset + LineStartOffset;
            var endoffset = TailOffset + LineEndOffset;

            // With the default TailOffset of 20 and Top placement on that 200 by 100 example, the
            // path is M 30,90 L 40,100 50,90: a tail pointing down from the bottom edge to the
            // control's bottom. Right places the tail on the left edge, pointing to x 0, and Left
            // places it on the right edge. Invariant formatting keeps the decimal point that
            // Geometry.Parse expects under any culture, and any other PlacementMode gives a single
            // point with no tail.
            string data = Placement switch
            {
                PlacementMode.Right => FormattableString.Invariant($"M {rect.Left},{rect.Top + TailOffset} L 0,{rect.Top + offset} {rect.Left},{rect.Top + endoffset}"),
                PlacementMode.Left => FormattableString.Invariant($"M {rect.Right},{rect.Top + TailOffset} L {ActualWidth},{rect.Top + offset} {rect.Right},{rect.Top + endoffset}"),
                PlacementMode.Bottom => FormattableString.Invariant($"M {rect.Left + TailOffset},{rect.Top} L {rect.Left + offset},0 {rect.Left + endoffset},{rect.Top}"),
                PlacementMode.Top => FormattableString.Invariant($"M {rect.Left + TailOffset},{rect.Bottom} L {rect.Left + offset},{ActualHeight} {rect.Left + endoffset},{rect.Bottom}"),
                _ => "M 0,0"
            };

            // If parsing fails, the tail is empty and only the rounded rectangle is drawn.
            Geometry geometry = Geometry.Empty;
            try
            {
                geometry = Geometry.Parse(data);
            }
            catch { }

            return geometry;
        }
        # endregion
    }
}
