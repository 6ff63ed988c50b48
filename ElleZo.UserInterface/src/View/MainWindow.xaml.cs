/*
 * Hosts the app's root frame inside a window whose brand-colored custom title bar replaces the
 * system caption. The constructor validates dependencies, styles the AppWindow title bar, and
 * queues the first navigation to a connect view model. The title bar drag rectangle is recomputed
 * when the bar loads, when it resizes, and after every frame navigation, because button visibility
 * changes the column widths. On each activation the window icon is set. Only the first activation
 * resizes the window to 380×590 effective pixels, centred on its prior bounds. Closing the window
 * exits the application.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics;
using WinRT.Interop;
using ElleZo.UserInterface.Resources;
using ElleZo.UserInterface.Config;
using ElleZo.UserInterface.Extensions;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.ViewModel;
using Microsoft.UI.Xaml.Navigation;
using ElleZo.UserInterface.Helpers;
using NLog;

namespace ElleZo.UserInterface.View
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The logger is named after the type's full name and is used to record icon failures.
        /// </summary>
        private static readonly Logger AnotarLogger = LogManager.GetLogger(typeof(MainWindow).FullName);

        public MainViewModel MainViewModel { get; }

        private readonly INavigationService navigationService;
        private readonly SynchronizationContext synchronizationContext;
        private readonly Func<ConnectViewModel> funcConnectViewModel;
        private readonly IEnvironmentConfiguration environmentConfiguration;
        /// <summary>
        /// Captured once in the constructor. Later code dereferences it with the null-forgiving
        /// operator.
        /// </summary>
        private readonly AppWindow? appWindow;
        /// <summary>
        /// Guards SetInitialSize so that repeated Activated events resize the window only once.
        /// </summary>
        private bool hasSetInitialSize;

        public MainWindow(MainViewModel mainViewModel, INavigationService navigationService, SynchronizationContext synchronizationContext, 
            Func<ConnectViewModel> funcConnectViewModel, IEnvironmentConfiguration environmentConfiguration)
        {
            this.navigationService      = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this.synchronizationContext = synchronizationContext ?? throw new ArgumentNullException(nameof(synchronizationContext));
            this.funcConnectViewModel   = funcConnectViewModel ?? throw new ArgumentNullException(nameof(funcConnectViewModel));
            this.environmentConfiguration = environmentConfiguration ?? throw new ArgumentNullException(nameof(environmentConfiguration));
            MainViewModel               = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));

            InitializeComponent();

            BackgroundImage.ImageOpened += HandleBackgroundImageImageOpened;

            appWindow = GetAppWindow();
            // Resources are cast with as, so a missing or non-solid brush gives null. The ?.Color
            // calls then set a null color, which leaves that title bar element at its system
            // default.
            var foregroundAccent = Application.Current.Resources["BrandForegroundAlternative"] as SolidColorBrush;
            var background = Application.Current.Resources["BackgroundAlternative"] as SolidColorBrush;
            var backgroundPressed = Application.Current.Resources["BackgroundAlternativePressed"] as SolidColorBrush;
            var backgroundHover = Application.Current.Resources["BackgroundAlternativeHover"] as SolidColorBrush;

            var titleBar = appWindow!.TitleBar;
            titleBar.IconShowOptions = IconShowOptions.HideIconAndSystemMenu;
            // With content extended into the caption area, the XAML AppTitleBar draws there, and
            // drag areas must be declared via SetDragRectangles.
            titleBar.ExtendsContentIntoTitleBar = true;
            titleBar.ButtonForegroundColor = foregroundAccent?.Color;
            titleBar.ButtonBackgroundColor = background?.Color;
            titleBar.ButtonHoverForegroundColor = foregroundAccent?.Color;
            titleBar.ButtonHoverBackgroundColor = backgroundHover?.Color;
            titleBar.ButtonPressedForegroundColor = foregroundAccent?.Color;
            titleBar.ButtonPressedBackgroundColor = backgroundPressed?.Color;
            titleBar.InactiveForegroundColor = foregroundAccent?.Color;
            titleBar.InactiveBackgroundColor = background?.Color;
            titleBar.ButtonInactiveForegroundColor = foregroundAccent?.Color;
            titleBar.ButtonInactiveBackgroundColor = background?.Color;

            AppTitleBar.Loaded += AppTitleBar_Loaded;
            AppTitleBar.SizeChanged += AppTitleBar_SizeChanged;

            Title = StringResources.MainWindow_WindowTitle();

            // Post queues the navigation on the context so it runs after the constructor returns
            // rather than during it.
            synchronizationContext.Post(_ => navigationService.Navigate(funcConnectViewModel()), null);
            Closed += HandleClosed;
            Activated += HandleActivated;
        }

        private void AppTitleBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetDragRegionForCustomTitleBar();
        }

        private void AppTitleBar_Loaded(object sender, RoutedEventArgs e)
        {
            SetDragRegionForCustomTitleBar();
        }

        private void SetDragRegionForCustomTitleBar()
        {
            // Title bar insets are in physical pixels and are divided by the scale to size the
            // XAML columns. XAML ActualWidth values are multiplied back up for SetDragRectangles.
            // At 144 DPI (factor 1.5), a 138-pixel right inset yields a 92-pixel column.
            double scalingFactor = GetScalingFactorForThisWindow();

            RightPaddingColumn.Width = new GridLength(appWindow!.TitleBar.RightInset / scalingFactor);
            LeftPaddingColumn.Width = new GridLength(appWindow.TitleBar.LeftInset / scalingFactor);

            List<RectInt32> dragRectsList = new();

            RectInt32 dragRectL;
            // The single rectangle begins after the padding, back-button and left-button columns,
            // covers the title and left drag columns, and spans the full bar height. Areas outside
            // it stay clickable.
            dragRectL.X = (int)((LeftPaddingColumn.ActualWidth + BackButtonColumn.ActualWidth + LeftButtonColumn.ActualWidth) * scalingFactor);
            dragRectL.Y = 0;
            dragRectL.Height = (int)(AppTitleBar.ActualHeight * scalingFactor);
            dragRectL.Width = (int)((TitleColumn.ActualWidth + LeftDragColumn.ActualWidth) * scalingFactor);
            dragRectsList.Add(dragRectL);

            RectInt32[] dragRects = dragRectsList.ToArray();
            appWindow.TitleBar.SetDragRectangles(dragRects);
        }

        /// <summary>
        /// GetDpiForWindow returns the DPI of the monitor the window is on.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Physical pixels per effective pixel for the monitor the window is on (96 DPI is 1.0).
        /// </summary>
        private double GetScalingFactorForThisWindow()
        {
            return GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        }

        /// <summary>
        /// Activated fires on every focus change, so the icon is reapplied each time while the size
        /// is applied only once.
        /// </summary>
        private void HandleActivated(object sender, WindowActivatedEventArgs args)
        {
            SetIcon();
            SetInitialSize();
        }

        private void SetInitialSize()
        {
            if (hasSetInitialSize)
            {
                return;
            }

            if (appWindow != null)
            {
                double scalingFactor = GetScalingFactorForThisWindow();
                // Somehow without setting this flag if clicking between multiple apps it will cause the window to be the size of the
                // last app that sets its initial size.
                hasSetInitialSize = true;

                // The size is scaled to physical pixels, and the origin shifts by half the size
                // difference to keep the centre. For example, a 1000×800 window at (100,100) with
                // factor 1.0 becomes 380×590 at (410,205).
                SizeInt32 initialSize = new((int)(380 * scalingFactor), (int)(590 * scalingFactor));
                PointInt32 position = appWindow.Position;
                SizeInt32 existingSize = appWindow.Size;
                PointInt32 newLocation = new(position.X + ((existingSize.Width - initialSize.Width) / 2), position.Y + ((existingSize.Height - initialSize.Height) / 2));

                appWindow.MoveAndResize(new RectInt32(newLocation.X, newLocation.Y, initialSize.Width, initialSize.Height));
            }
        }

        private void SetIcon()
        {
            try
            {
                // The icon path is built from the package root. GetAppWindow returns null when no
                // handle exists yet, which skips the call. Exceptions are logged rather than
                // rethrown so activation continues.
                GetAppWindow()?.SetIcon(Path.Combine(environmentConfiguration.PackageRootDirectory, "Resources", "Icons", "app.ico"));
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorException("Failed to set window icon", ex);
            }
        }
        /// <summary>
        /// Returns null when the window has no native handle or no AppWindow matches its id.
        /// </summary>
        private AppWindow? GetAppWindow()
        {
            IntPtr hwnd = WindowNative.GetWindowHandle(this);
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            if (appWindow == null)
            {
                return null;
            }

            return appWindow;
        }

        private void HandleClosed(object sender, WindowEventArgs args)
        {
            // Fix due to https://github.com/microsoft/microsoft-ui-xaml/issues/6255
            args.Handled = true;

            Application.Current.ExitProperly();
        }

        private void HandleBackgroundImageImageOpened(object sender, RoutedEventArgs e)
        {
            // The ShowBackground storyboard starts only once the background image has loaded.
            ShowBackground.Begin();
        }

        public Frame GetRootFrame()
        {
            return rootFrame;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            rootFrame.GoBack();
        }

        private void rootFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Back is shown only when history exists, while profile and settings appear only when
            // it doesn't. UpdateLayout refreshes ActualWidth values after the visibility change so
            // the drag rectangle is computed from the new column widths.
            BackButton.Visibility = rootFrame.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
            ProfileButton.Visibility = SettingButton.Visibility = !rootFrame.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
            AppTitleBar.UpdateLayout();
            SetDragRegionForCustomTitleBar();
        }
    }
}
