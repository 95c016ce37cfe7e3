using MELVINIX.Common.Bindings;
using MELVINIX.Services.Dialogs.Dtos;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CyviNor.Model
{
    public class Spotlight : BindableProperty
    {
        /// <summary>
        /// Gets or sets the description text key.
        /// </summary>
        public string DescriptionTextKey
        {
            get => Get<string>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the name of the target element.
        /// </summary>
        /// <value>
        /// The name of the target element.
        /// </value>
        public string TargetElementName
        {
            get => Get<string>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the placement.
        /// </summary>
        /// <value>
        /// The placement.
        /// </value>
        public PlacementMode Placement
        {
            get => Get<PlacementMode>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the maximum width.
        /// </summary>
        /// <value>
        /// The maximum width.
        /// </value>
        public double MaxWidth
        {
            get => Get(defaultValue: double.PositiveInfinity);
            set => Set(value);
        }
        private double? _initialTailOffset;
        private bool _initialTailvalueSet;
        /// <summary>
        /// Gets or sets the information tail offset.
        /// </summary>
        /// <value>
        /// The information tail offset.
        /// </value>
        public double? TailOffset
        {
            get => Get<double?>();
            set
            {
                if (!_initialTailvalueSet)
                {
                    _initialTailvalueSet = true;
                    _initialTailOffset = value;
                }
                Set(value);
            }
        }
        /// <summary>
        /// Gets or sets the height of the target.
        /// </summary>
        /// <value>
        /// The height of the target.
        /// </value>
        public double? TargetHeight
        {
            get => Get<double?>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the width of the target.
        /// </summary>
        /// <value>
        /// The width of the target.
        /// </value>
        public double? TargetWidth
        {
            get => Get<double?>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the callout margin.
        /// </summary>
        /// <value>
        /// The callout margin.
        /// </value>
        public double? CalloutMargin
        {
            get => Get<double?>(defaultValue: 8);
            set => Set(value);
        }

        /// <summary>
        /// Gets or sets the action list for the callout.
        /// </summary>
        public List<DialogActionEx> ActionList
        {
            get => Get<List<DialogActionEx>>();
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>
        /// The position.
        /// </value>
        public Point Position 
        {
            get => Get(defaultValue: new Point());
            set => Set(value);
        }
        /// <summary>
        /// Gets or sets the target control rect.
        /// </summary>
        /// <value>
        /// The target control rect.
        /// </value>
        public Rect TargetControlRect
        {
            get => Get(defaultValue: new Rect());
            set => Set(value);
        }
        private const int CalloutPadding = 10;
        private const int CalloutTailWidth = 30;
        /// <summary>
        /// Updates the specified target element bounds.
        /// </summary>
        /// <param name="targetElementBounds">The target element bounds.</param>
        /// <param name="calloutBounds">The callout tooltip rect.</param>
        /// <param name="overlayBounds"></param>
        public void Update(Rect targetElementBounds, Rect calloutBounds, Rect overlayBounds)
        {
            _initialTailvalueSet = true;
            double targetHeight = targetElementBounds.Height;
            double targetWidth = targetElementBounds.Width;
            double targetLeft = targetElementBounds.X;
            double targetTop = targetElementBounds.Y;
            if (TargetHeight != null)
            {
                targetHeight = TargetHeight.Value;
                targetTop = targetElementBounds.Top + ((targetElementBounds.Height - TargetHeight.Value) / 2);
            }
            if (TargetWidth != null)
            {
                targetWidth = TargetWidth.Value;
                targetLeft = targetElementBounds.Left + ((targetElementBounds.Width - TargetWidth.Value)/2);
            }
            TargetControlRect = new Rect(targetLeft, targetTop, targetWidth, targetHeight);

            double y = TargetControlRect.Y;
            double x = TargetControlRect.X;
            double tailOffset;

            switch (Placement)
            {
                case PlacementMode.Bottom:
                    y = TargetControlRect.Bottom + CalloutMargin.Value;
                    x = TargetControlRect.Left - CalloutPadding;
                    tailOffset = GetTailOffset(calloutBounds.Width);
                    break;
                case PlacementMode.Right:
                    y = TargetControlRect.Top - ((calloutBounds.Height - TargetControlRect.Height) / 2);
                    x = TargetControlRect.Right + CalloutMargin.Value;
                    tailOffset = GetTailOffset(calloutBounds.Height);
                    break;
                case PlacementMode.Top:
                    y = TargetControlRect.Top - calloutBounds.Height - CalloutMargin.Value;
                    x = TargetControlRect.Left - CalloutMargin.Value;
                    tailOffset = GetTailOffset(calloutBounds.Width);
                    break;
                case PlacementMode.Left:
                default:
                    y = TargetControlRect.Top - ((calloutBounds.Height - TargetControlRect.Height) / 2);
                    x = TargetControlRect.Left - calloutBounds.Width - CalloutMargin.Value;
                    tailOffset = GetTailOffset(calloutBounds.Height);
                    break;
            }

            if (y + calloutBounds.Height > overlayBounds.Height)
            {
                // extends off the bottom screen
                y = TargetControlRect.Bottom - calloutBounds.Height + 10;
                if (!_initialTailOffset.HasValue) // callout needs to be updated
                {
                    tailOffset = calloutBounds.Height - TargetControlRect.Height + 15 - (TargetControlRect.Height / 2);
                }
            }

            TailOffset = tailOffset;
            Position = new Point(x, y);
        }

        private double GetTailOffset(double calloutLength)
        {
            if (_initialTailOffset.HasValue)
            {
                return _initialTailOffset.Value;
            }
            return (calloutLength / 2) - 20;
        }
    }
}
