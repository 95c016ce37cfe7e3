/*
 * Drives the tutorial overlay: an intro panel that offers to begin or skip, then slides stepped
 * through in enum order. It hides itself by publishing ShowTutorialEvent(false), which
 * MainViewModel handles, and saves ShowStartupTutorial as false when skipped or finished. While
 * stepping it asks the main view to switch screens through SelectedModuleEvent. It goes back to
 * the Home slide when TutorialSetFirstSlideEvent arrives.
 */
using CyviNor.Enums;
using CyviNor.Events;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System.Windows;
using UILib.Utils;

namespace CyviNor.Modules.Main.ViewModels
{
    public class TutorialViewModel : BindableBase
    {
        private IEventAggregator _aggregator;
        private AppSettingsManager _appSettings;

        private DelegateCommand? _beginTutorialCommand;
        private DelegateCommand? _skipCommand;
        private DelegateCommand? _nextCommand;
        private DelegateCommand? _continueCommand;
        private bool _isVisibleBeginTutorial;
        private bool _isVisibleSlides;
        private TutorialSlides _currentSlide = TutorialSlides.Home;
        private SubscriptionToken? _setFirstSlideToken;
        private bool _isBeginTutorialPressed;
        private List<TutorialSlides> _slides = [];

        public TutorialSlides CurrentSlide
        {
            get => _currentSlide;
            set => SetProperty(ref _currentSlide, value);
        }
        
        public DelegateCommand BeginTutorialCommand
        {
            get
            {
                // Commands are created on first read and reused afterwards. Begin records
                // _isBeginTutorialPressed so ContinueCommand knows the slides were reached from
                // the intro panel.
                return _beginTutorialCommand ??= new DelegateCommand(() =>
                {
                    IsVisibleBeginTutorial = false;
                    IsVisibleSlides = true;
                    CurrentSlide = TutorialSlides.Home;
                    _isBeginTutorialPressed = true;
                });
            }
        }

        public DelegateCommand SkipTutorialCommand
        {
            get
            {
                return _skipCommand ??= new DelegateCommand(() =>
                {
                    // Hides the overlay and turns off the tutorial for the next authentication,
                    // then moves this view model from the intro panel to the slides.
                    _aggregator.GetEvent<ShowTutorialEvent>().Publish(false);
                    _appSettings.Settings.User.ShowStartupTutorial = false;
                    _appSettings.Save(saveNow: false);
                    IsVisibleBeginTutorial = false;
                    IsVisibleSlides = true;
                });
            }
        }

        public DelegateCommand NextCommand
        {
            get
            {
                return _nextCommand ??= new DelegateCommand(() =>
                {
                    // Moves to the next slide in _slides; past the last slide, ElementAtOrDefault
                    // yields the enum's zero value. Reaching the Location slide also switches the
                    // main view to the Servers screen.
                    CurrentSlide = _slides.ElementAtOrDefault(_slides.IndexOf(CurrentSlide) + 1);

                    if (CurrentSlide == TutorialSlides.Location)
                    {
                        _aggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.Servers);
                    }
                });
            }
        }

        public DelegateCommand ContinueCommand
        {
            get
            {
                return _continueCommand ??= new DelegateCommand(() =>
                {
                    // Does to the setting what skip does, then navigates to Home when the tour
                    // began from BeginTutorialCommand, otherwise to Information. The flag is reset
                    // afterwards so a later showing starts clean.
                    _aggregator.GetEvent<ShowTutorialEvent>().Publish(false);
                    _appSettings.Settings.User.ShowStartupTutorial = false;
                    _appSettings.Save(saveNow: false);
                    _logger.LogInformation("Hiding Tutorial.");

                    if (_isBeginTutorialPressed)
                        _aggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.Home);
                    else
                        _aggregator?.GetEvent<SelectedModuleEvent>().Publish(ScreenType.Information);
                    _isBeginTutorialPressed = false;
                });
            }
        }

        public bool IsVisibleBeginTutorial
        {
            get => _isVisibleBeginTutorial;
            set => SetProperty(ref _isVisibleBeginTutorial, value);
        }

        public bool IsVisibleSlides
        {
            get => _isVisibleSlides;
            set => SetProperty(ref _isVisibleSlides, value);
        }

        private ILogger _logger;

        public TutorialViewModel(IEventAggregator aggregator, AppSettingsManager appSettings, ILoggerProvider loggerProvider)
        {
            // In design mode the constructor returns with nothing set.
            if (UIHelper.IsInDesignMode(Application.Current.MainWindow))
                return;

            _logger = loggerProvider.CreateLogger("TutorialViewModel");

            // Enum.GetValues lists members by ascending underlying value, which fixes the order
            // NextCommand steps through.
            _slides = Enum.GetValues(typeof(TutorialSlides)).Cast<TutorialSlides>().ToList();
            
            _aggregator = aggregator;
            _appSettings = appSettings;
            // With the startup setting on, the intro panel shows first; with it off, the slides
            // show straight away.
            IsVisibleBeginTutorial = _appSettings.Settings.User.ShowStartupTutorial;
            IsVisibleSlides = !_appSettings.Settings.User.ShowStartupTutorial;

            // Delivered on the UI thread with a kept-alive reference; MainViewModel publishes this
            // whenever it shows or hides the tutorial.
            _setFirstSlideToken = _aggregator?.GetEvent<TutorialSetFirstSlideEvent>().Subscribe(() => 
                CurrentSlide = TutorialSlides.Home, ThreadOption.UIThread, true);
        }
    }
}
