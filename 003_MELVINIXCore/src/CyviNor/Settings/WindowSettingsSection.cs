/*
 * Persists the main window's position, size, state and current-window index, along with the
 * home-screen expander layout. The position and size values are nullable, so an unsaved value
 * stays distinct from zero.
 */
using System.Windows;
using CyviNor.Common.Utils;
using CyviNor.Enums;

namespace CyviNor.Settings
{
    public class WindowSettingsSection : JsonBase
    {
        private double? _windowTop;
        private double? _windowLeft;
        private double? _windowWidth;
        private double? _windowHeight;
        private int? _currentWindow;
        /// <summary>
        /// The window starts in the Normal state and the expander has no direction until settings
        /// give other values.
        /// </summary>
        private WindowState _windowState = WindowState.Normal;
        private GridExpanderDirection _homeScreenExpanderDirection = GridExpanderDirection.None;

        public double? WindowTop { get => _windowTop; set => SetProperty(ref _windowTop, value); }
        public double? WindowLeft { get => _windowLeft; set => SetProperty(ref _windowLeft, value); }
        public double? WindowWidth { get => _windowWidth; set => SetProperty(ref _windowWidth, value); }
        public double? WindowHeight { get => _windowHeight; set => SetProperty(ref _windowHeight, value); }
        public int? CurrentWindow { get => _currentWindow; set => SetProperty(ref _currentWindow, value); }

        public WindowState WindowState { get => _windowState; set => SetProperty(ref _windowState, value); }
        public GridExpanderDirection HomeScreenExpanderDirection { get => _homeScreenExpanderDirection; set => SetProperty(ref _homeScreenExpanderDirection, value); }
        /// <summary>
        /// Unlike the other members, this is a plain auto-property and does not go through
        /// SetProperty.
        /// </summary>
        public double HomeScreenExpanderThumbPosition { get; set; }
    }
}
